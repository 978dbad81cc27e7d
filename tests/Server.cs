using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Flex.Tests;

/// <summary>
/// The real program, started as a process (dotnet FlexServer.dll &lt;data&gt;) on a free loopback
/// port with its own data folder, signed in as the owner from FlexSetup.txt.
/// </summary>
public sealed class Server : IDisposable {
    public static readonly string Repo = FindRepo();
    public readonly string Root = Path.Combine(Path.GetTempPath(), "flex-test-" + Guid.NewGuid().ToString("N")[..10]);
    public string Data => Path.Combine(Root, "data");
    public string Home => Path.Combine(Root, "home");
    public int Port;
    public string Owner = "";
    public string OwnerPassword = "";
    public Process? Proc;
    private readonly StringBuilder output = new();
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <param name="config">settings written into config.json before the start</param>
    public Server(Action<JsonObject>? config = null, bool start = true, params string[] args) {
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Home);
        Port = FreePort();
        var cfg = new JsonObject {
            ["Port"] = Port, ["FfmpegPath"] = "/usr/bin/ffmpeg", ["FfprobePath"] = "/usr/bin/ffprobe",
            ["WebDir"] = Path.Combine(Repo, "web"), ["MetadataMirror"] = Stub.Url,
        };
        config?.Invoke(cfg);
        File.WriteAllText(Path.Combine(Data, "config.json"), cfg.ToJsonString());
        if (start) Start(args);
    }

    public string Url => "http://127.0.0.1:" + Port;
    public string Output { get { lock (output) return output.ToString(); } }

    public void Start(params string[] args) {
        var dll = Path.Combine(AppContext.BaseDirectory, "FlexServer.dll");
        var psi = new ProcessStartInfo("dotnet") {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, WorkingDirectory = Root,
        };
        psi.ArgumentList.Add(dll);
        foreach (var a in args.Length > 0 ? args : new[] { Data }) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = Home;
        Proc = Process.Start(psi)!;
        Proc.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        Proc.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        Proc.BeginOutputReadLine();
        Proc.BeginErrorReadLine();
        try { Until(() => Get("/system/info").Status == 200, 30, "server did not start"); }
        catch (TimeoutException) { throw new TimeoutException("server did not start:\n" + Output); }
        var setup = File.ReadAllLines(Path.Combine(Data, "FlexSetup.txt"));
        OwnerPassword = setup.First(l => l.StartsWith("password: "))["password: ".Length..];
        Owner = Login("owner", OwnerPassword);
    }

    /// <summary>POST /api/stop as the owner and wait for the process to end.</summary>
    public void Stop() {
        if (Proc == null || Proc.HasExited) return;
        try { Post("/api/stop", "{}", Owner); } catch (Exception) { }
        if (!Proc.WaitForExit(15000)) Proc.Kill(true);
        Proc.WaitForExit();
    }

    public void Restart() { Stop(); Start(); }

    public void Dispose() {
        try { Stop(); } catch (Exception) { try { Proc?.Kill(true); } catch (Exception) { } }
        try { Directory.Delete(Root, true); } catch (Exception) { }
    }

    public string Login(string user, string password) {
        var r = Post("/auth/login", new JsonObject { ["user"] = user, ["password"] = password }.ToJsonString());
        return r.Json["token"]?.GetValue<string>() ?? throw new Exception("login failed: " + r.Body);
    }

    public record Reply(int Status, string Body, byte[] Bytes, HttpResponseMessage Raw) {
        public JsonNode Json => JsonNode.Parse(Body)!;
    }

    public Reply Send(HttpMethod method, string path, string? body = null, string? token = null, Action<HttpRequestMessage>? edit = null) {
        var req = new HttpRequestMessage(method, Url + path);
        if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (!string.IsNullOrEmpty(token)) req.Headers.Add("Authorization", "Bearer " + token);
        edit?.Invoke(req);
        try {
            var resp = Http.Send(req);
            var bytes = resp.Content.ReadAsByteArrayAsync().Result;
            return new Reply((int)resp.StatusCode, Encoding.UTF8.GetString(bytes), bytes, resp);
        } catch (HttpRequestException) { return new Reply(0, "", Array.Empty<byte>(), new HttpResponseMessage()); }
    }

    public Reply Get(string path, string? token = null) => Send(HttpMethod.Get, path, null, token);
    public Reply Post(string path, string body, string? token = null) => Send(HttpMethod.Post, path, body, token);
    public Reply Post(string path, JsonObject body, string? token = null) => Post(path, body.ToJsonString(), token);

    /// <summary>The store file as the program last saved it.</summary>
    public JsonNode Db => JsonNode.Parse(File.ReadAllText(Path.Combine(Data, "db.json")))!;

    /// <summary>GET as the owner, parsed.</summary>
    public JsonNode Api(string path) => Get(path, Owner).Json;

    /// <summary>Adds a library as the owner and waits until its scan has stamped it.</summary>
    public long AddLibrary(string path, int type) {
        Assert.Equal(200, Post("/api/libraries/add", new JsonObject { ["path"] = path, ["type"] = type }, Owner).Status);
        JsonNode? lib = null;
        Until(() => (lib = Api("/api/libraries").AsArray().FirstOrDefault(l => l!["path"]!.GetValue<string>() == path)) != null
            && lib["lastScan"]!.GetValue<long>() > 0, 120, "library was not scanned");
        return lib!["id"]!.GetValue<long>();
    }

    public static void Until(Func<bool> cond, int seconds, string what) {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end) {
            try { if (cond()) return; } catch (Exception) { }
            Thread.Sleep(200);
        }
        throw new TimeoutException(what);
    }

    public static int FreePort() {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    private static string FindRepo() {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !Directory.Exists(Path.Combine(d.FullName, "src"))) d = d.Parent;
        return d?.FullName ?? ".";
    }
}

/// <summary>The stand-in for the outside servers (stubs/), one process for the whole run.</summary>
public static class Stub {
    private static readonly Lazy<string> url = new(() => {
        int port = Server.FreePort();
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FlexStubs.dll"));
        psi.ArgumentList.Add(port.ToString());
        var p = Process.Start(psi)!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { p.Kill(true); } catch (Exception) { } };
        var u = "http://127.0.0.1:" + port;
        using var c = new HttpClient();
        Server.Until(() => c.GetAsync(u + "/relay").Result.StatusCode == HttpStatusCode.NotFound, 30, "stub did not start");
        return u;
    });
    public static string Url => url.Value;
}

/// <summary>Media made by the machine's ffmpeg for the tests.</summary>
public static class Media {
    /// <summary>A test-pattern clip with a sine tone; extra audio and a subtitle track on request.</summary>
    public static string Clip(string path, int seconds = 4, int height = 360, bool tracks = false) {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        int width = height * 16 / 9 / 2 * 2;
        var args = new List<string> { "-v", "error", "-y",
            "-f", "lavfi", "-i", $"testsrc=size={width}x{height}:rate=25:duration={seconds}",
            "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}" };
        if (tracks) {
            string srt = path + ".srt";
            File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:02,000\nHello\n\n");
            args.AddRange(new[] { "-f", "lavfi", "-i", $"sine=frequency=880:duration={seconds}", "-i", srt,
                "-map", "0:v", "-map", "1:a", "-map", "2:a", "-map", "3:s", "-c:s", "srt",
                "-metadata:s:a:0", "language=eng", "-metadata:s:a:1", "language=fra" });
        }
        args.AddRange(new[] { "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "128k", path });
        Run("/usr/bin/ffmpeg", args);
        if (tracks) File.Delete(path + ".srt");
        return path;
    }

    public static string Run(string exe, IEnumerable<string> args) {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var errTask = p.StandardError.ReadToEndAsync();
        string stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new Exception(exe + " failed: " + errTask.Result);
        return stdout;
    }
}

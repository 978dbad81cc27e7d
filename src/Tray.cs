namespace Flex;

using System.Diagnostics;

internal class Tray
{
    /// <summary>
    /// --tray, or no non-empty argument at all, means the icon. Any other
    /// argument means console mode.
    /// </summary>
    public static bool IsTrayMode(string[] args)
    {
        bool hasServerArg = false;
        foreach (string a in args)
        {
            string v = a.Trim().ToLower();
            if (v == "--tray") return true;
            if (v != "") hasServerArg = true;
        }
        return !hasServerArg;
    }

    /// <summary>The web UI's root address on this machine.</summary>
    public static string WebUrl(int port) => "http://127.0.0.1:" + port + "/";

    /// <summary>Menu item labels, top to bottom.</summary>
    public static string[] Menu() => new[] {
        "Start", "Stop", "Update libraries",
        "-",
        "Open web UI", "Open logs", "Open data folder",
        "-",
        "Quit",
    };

    public string Url = "";

    public Tray(string url)
    {
        Url = url;
    }

    public string Get(string path)
    {
        // Any failure, including the 3 s timeout, returns "". Callers treat that as "not running".
        try
        {
            using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            // Url ends with "/" and path starts with "/", so the request path has a double slash.
            return client.GetStringAsync(Url + path).Result;
        }
        catch (Exception)
        {
            return "";
        }
    }

    public string Post(string path)
    {
        try
        {
            using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, Url + path);
            req.Content = new System.Net.Http.StringContent("");
            // Blocks on .Result. Calls made from the UI thread freeze the menu for up to 5 s.
            var resp = client.SendAsync(req).Result;
            string body = resp.Content.ReadAsStringAsync().Result;
            resp.Dispose();
            return body;
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>True when something is answering on the configured port.</summary>
    public bool Running() => Get("/system/info") != "";

    /// <summary>Asks the server for an immediate library scan.</summary>
    public bool Scan() => Post("/api/scan").Contains("\"scanning\"");

    /// <summary>Asks the server to stop.</summary>
    public bool Stop() => Post("/api/stop").Contains("\"stopping\"");

    /// <summary>
    /// Starts the server unless something already answers at the URL, then
    /// waits up to ten seconds for it to come up.
    /// </summary>
    public string Start(string exePath, string dataDir, string url)
    {
        // An empty url falls back to this instance's Url.
        string probe = url == "" ? Url : url;
        if (new Tray(probe).Running())
        {
            return "running on " + new Uri(probe).Port;
        }

        try
        {
            // The data directory is the only argument and is quoted with the same Windows escaping
            // rule.
            var ps = new ProcessStartInfo(exePath, Transcoder.Quote(dataDir))
            {
                UseShellExecute = true,
            };

            using var p = Process.Start(ps);
            // Polls 40 times at 250 ms, which is about ten seconds. It returns early if the child
            // exits.
            for (int i = 0; i < 40; i++)
            {
                if (new Tray(probe).Running()) return "started " + p.Id;
                if (p.HasExited) return "failed exit " + p.ExitCode;
                Thread.Sleep(250);
            }
            return "failed";
        }
        catch (Exception ex)
        {
            return "failed " + ex.Message;
        }
    }

    public static int ServerCount()
    {
        int n = 0;
        // Counts processes by this fixed name only. Servers started under another executable name
        // are not counted.
        foreach (Process p in Process.GetProcessesByName("FlexServer"))
        {
            n++;
        }
        return n;
    }
}

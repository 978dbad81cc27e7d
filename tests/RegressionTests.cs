using System.Text.Json.Nodes;

namespace Flex.Tests;

/// <summary>Faults once found (parts left unconnected, wrong results), through the running program.</summary>
public class RegressionTests : IClassFixture<RegressionTests.Shared> {
    /// <summary>
    /// Bad Rating's nfo has a rating that does not parse. Poster Pick has both poster.jpg and
    /// show.jpg, so the choice between them shows in the stored record.
    /// </summary>
    public class Shared : IDisposable {
        public readonly Server S = new();
        public readonly string Movies;
        public Shared() {
            Movies = Path.Combine(S.Root, "movies");
            Media.Clip(Path.Combine(Movies, "Clip One (2020).mp4"));
            var bad = Path.Combine(Movies, "Bad Rating (2001)");
            Media.Clip(Path.Combine(bad, "Bad Rating (2001).mp4"), 2);
            File.WriteAllText(Path.Combine(bad, "Bad Rating (2001).nfo"), "<movie><title>Nfo Title</title><rating>1.2.3</rating></movie>");
            var art = Path.Combine(Movies, "Poster Pick (2002)");
            Media.Clip(Path.Combine(art, "Poster Pick (2002).mp4"), 2);
            File.WriteAllBytes(Path.Combine(art, "poster.jpg"), AccountTests.Jpeg());
            File.WriteAllBytes(Path.Combine(art, "show.jpg"), AccountTests.Jpeg());
            S.AddLibrary(Movies, 0);
        }
        public void Dispose() => S.Dispose();
    }

    private readonly Server s;
    public RegressionTests(Shared f) { s = f.S; }

    private JsonNode Movie(string title) =>
        s.Api("/api/movies").AsArray().First(m => m!["title"]!.GetValue<string>() == title)!;

    private JsonNode StoredMovie(string title) =>
        s.Db["Movies"]!.AsArray().First(m => m!["Title"]!.GetValue<string>() == title)!;

    /// <summary>
    /// ffprobe reads a path, so the bytes go to a temp file first. csv=p=0 prints the width bare so
    /// it parses as a long. The file is deleted even when ffprobe or the parse throws.
    /// </summary>
    private static long Width(byte[] image) {
        var f = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
        File.WriteAllBytes(f, image);
        try { return long.Parse(Media.Run("/usr/bin/ffprobe", new[] { "-v", "error", "-show_entries", "stream=width", "-of", "csv=p=0", f }).Trim()); }
        finally { File.Delete(f); }
    }

    [Fact]
    public void TrayModeServesUntilStopped() {
        using var tray = new Server(start: false);
        tray.Start("--tray", tray.Data);
        // Nothing here waits for the listener, so 1.5 s is given for it to bind before the first
        // request.
        Thread.Sleep(1500);
        Assert.Equal(200, tray.Get("/system/info").Status);
        Assert.Equal(200, tray.Post("/api/stop", "{}", tray.Owner).Status);
        // WaitForExit returns false if the process is still running after 15 s, which fails the
        // test.
        Assert.True(tray.Proc!.WaitForExit(15000));
    }

    [Fact]
    public void StartsWhileClientsKeepConnecting() {
        // Clients knock until the listener's first attempt has failed or succeeded; a failed one
        // must not keep the retries from binding. Three rounds, since the moment is a race.
        for (int round = 0; round < 3; round++) {
            using var own = new Server(start: false);
            bool settled = false;
            // Eight threads connect in a loop while a ninth reads the logs. All are background
            // threads, so a hung one does not keep the test run alive.
            var knockers = Enumerable.Range(0, 8).Select(_ => new Thread(() => {
                while (!settled)
                    try { using var c = new System.Net.Sockets.TcpClient(); c.Connect(System.Net.IPAddress.Loopback, own.Port); } catch (Exception) { }
            }) { IsBackground = true }).Append(new Thread(() => {
                while (!settled)
                    try { settled = Directory.GetFiles(Path.Combine(own.Data, "logs")).Any(f => File.ReadAllText(f) is var t && (t.Contains("HTTP start failed") || t.Contains("listening on"))); } catch (Exception) { }
            }) { IsBackground = true }).ToList();
            knockers.ForEach(t => t.Start());
            own.Start();
            // Join returns once the log shows either outcome. The server is disposed at the end of
            // each round.
            knockers.ForEach(t => t.Join());
        }
    }

    [Fact]
    public void LibraryAddedWhileRunningIsWatched() {
        using var own = new Server();
        var dir = Path.Combine(own.Root, "watched");
        Directory.CreateDirectory(dir);
        own.AddLibrary(dir, 0);
        // The clip is written outside the library and then moved in, so the watcher sees one
        // finished file appear.
        var clip = Media.Clip(Path.Combine(own.Root, "Dropped In (2019).mp4"), 2);
        File.Move(clip, Path.Combine(dir, "Dropped In (2019).mp4"));
        Server.Until(() => own.Api("/api/movies").AsArray().Any(m => m!["title"]!.GetValue<string>() == "Dropped In"), 60, "dropped file was not picked up");
    }

    [Fact]
    public void LibrariesAddedWhileTheFirstIsWatchedKeepTheServerUp() {
        // Once the first library is scanned its add starts watching the libraries; more adds land meanwhile.
        using var own = new Server();
        var dirs = Enumerable.Range(0, 20).Select(i => Directory.CreateDirectory(Path.Combine(own.Root, "lib" + i)).FullName).ToList();
        Media.Clip(Path.Combine(dirs[0], "First In (2001).mp4"), 1, 240);
        // Many folders make watching the first library take a while.
        for (int i = 0; i < 5000; i++) Directory.CreateDirectory(Path.Combine(dirs[0], "f" + i));
        JsonNode Add(string dir) => own.Post("/api/libraries/add", new JsonObject { ["path"] = dir, ["type"] = 0 }, own.Owner).Json;
        Add(dirs[0]);
        var end = DateTime.UtcNow.AddSeconds(60);
        // Spins until the first library has a lastScan. Only the 60 s deadline ends it otherwise.
        while (own.Api("/api/libraries")[0]!["lastScan"]!.GetValue<long>() == 0 && DateTime.UtcNow < end) { }
        // The 20 ms gaps spread the adds over the time the first library's 5000 folders take to
        // watch.
        foreach (var dir in dirs.Skip(1)) { Assert.Equal(1, Add(dir)["ok"]!.GetValue<int>()); Thread.Sleep(20); }
        Server.Until(() => own.Api("/api/libraries").AsArray().All(l => l!["lastScan"]!.GetValue<long>() > 0), 60, "libraries were not scanned");
    }

    [Fact]
    public void OwnerCreatesLoginsThroughAuthCreate() {
        var made = s.Post("/auth/create", new JsonObject { ["name"] = "carl", ["password"] = "pw-carl" }, s.Owner).Json;
        Assert.Equal("carl", made["name"]!.GetValue<string>());
        string carl = s.Login("carl", "pw-carl");
        var refused = s.Post("/auth/create", new JsonObject { ["name"] = "dora", ["pin"] = "1111" }, carl).Json;
        Assert.Equal("admin only", refused["error"]!.GetValue<string>());
        // No token at all gets 401. A non-admin token instead gets the "admin only" body.
        Assert.Equal(401, s.Post("/auth/create", new JsonObject { ["name"] = "eve", ["pin"] = "1111" }).Status);
    }

    [Fact]
    public void SeekThumbnailIsAFrameAtThatSecond() {
        var id = Movie("Clip One")["id"]!.GetValue<long>();
        // The time in the path is in milliseconds, so 2000 asks for second 2.
        var r = s.Get("/thumb/" + id + "/2000", s.Owner);
        Assert.Equal(200, r.Status);
        Assert.Equal("image/jpeg", r.Raw.Content.Headers.ContentType!.MediaType);
        // A seek thumbnail comes back 320 px wide whatever the source size.
        Assert.Equal(320, Width(r.Bytes));
        Assert.Equal(404, s.Get("/thumb/" + id + "/60000", s.Owner).Status);
    }

    [Fact]
    public async Task StalledFfmpegIsKilledAtItsTimeouts() {
        // An ffmpeg that never ends, but for two encoders it refuses at once: the encoder test, the
        // seek frame and the episode frame each give up at their own timeout.
        using var own = new Server(c => c["TMDBKey"] = "stub-key", start: false);
        var fake = Path.Combine(own.Root, "ffmpeg");
        // The script exits 1 at once when its arguments name h264_qsv or h264_amf. Any other call
        // sleeps 600 s, so it stalls.
        File.WriteAllText(fake, "#!/bin/sh\ncase \"$*\" in *h264_qsv*|*h264_amf*) exit 1;; esac\nexec sleep 600\n");
        Media.Run("/bin/chmod", new[] { "+x", fake });
        // The config is edited before Start so the server picks up the script as its ffmpeg.
        var config = Path.Combine(own.Data, "config.json");
        var cfg = JsonNode.Parse(File.ReadAllText(config))!;
        cfg["FfmpegPath"] = fake;
        File.WriteAllText(config, cfg.ToJsonString());
        var tv = Path.Combine(own.Root, "tv");
        Media.Clip(Path.Combine(tv, "Lantern Street", "Season 1", "Lantern Street S01E02.mp4"), 2, 240); // no still: a frame is grabbed
        own.Start();
        own.AddLibrary(tv, 1);
        Server.Until(() => own.Output.Contains("] new="), 30, "scan printed nothing");
        // The number of passes before the rescan, for the wait below.
        int passes = own.Output.Split("] new=").Length;
        var ep = own.Api("/api/show/" + own.Api("/api/shows")[0]!["id"])["episodes"]![0]!["id"]!.GetValue<long>();
        // Both calls run in the background because each blocks until its own ffmpeg timeout.
        var encoders = Task.Run(() => own.Api("/api/transcoder?probe=1"));
        var frame = Task.Run(() => own.Get("/thumb/" + ep + "/1000", own.Owner).Status);
        own.Post("/api/scan", "{}", own.Owner); // waits for the matching pass and its frame grab
        Server.Until(() => own.Output.Split("] new=").Length > passes, 60, "matching never let the next scan run");
        Assert.Equal(404, await frame);
        // The first option stalls and times out. The two encoders named in the script fail at
        // once.
        Assert.Equal(new[] { "timed out", "encoder failed", "encoder failed" }, (await encoders)["options"]!.AsArray().Select(o => o!["note"]!.GetValue<string>()));
    }

    [Fact]
    public void ArtInATypedFolderIsResized() {
        Directory.CreateDirectory(Path.Combine(s.Data, "art", "posters"));
        // The file sits in the typed folder art/posters. w=100 asks for a 100 px wide copy.
        File.WriteAllBytes(Path.Combine(s.Data, "art", "posters", "9191_poster.jpg"), AccountTests.Jpeg());
        var r = s.Get("/art/posters/9191_poster.jpg?w=100", s.Owner);
        Assert.Equal(200, r.Status);
        Assert.Equal(100, Width(r.Bytes));
    }

    [Fact]
    public void TranscodesRunSideBySide() {
        using var own = new Server();
        var dir = Path.Combine(own.Root, "long");
        // A longer clip keeps transcoding going long enough for jobs to overlap.
        Media.Clip(Path.Combine(dir, "Long Clip (2018).mp4"), 20, 480);
        own.AddLibrary(dir, 0);
        var id = own.Api("/api/movies")[0]!["id"]!.GetValue<long>();
        Assert.Equal(200, own.Get("/video/" + id + "/master.m3u8", own.Owner).Status);
        long most = 0;
        // most keeps the highest activeJobs seen, since the count can drop between polls.
        Server.Until(() => (most = Math.Max(most, own.Api("/api/status")["activeJobs"]!.GetValue<long>())) >= 2, 60, "never two jobs at once");
        foreach (var rung in new[] { "240p", "360p" })
            Server.Until(() => own.Get("/video/" + id + "/" + rung + "/index.m3u8", own.Owner).Body.Contains("#EXTINF"), 120, rung + " playlist missing");
    }

    [Fact]
    public void BadNfoRatingDoesNotStopTheScan() {
        var m = Movie("Nfo Title");
        // The rating that does not parse is stored as 0. The nfo title replaces the one from the
        // file name.
        Assert.Equal("0", m["rating"]!.ToString());
        Assert.Contains(s.Api("/api/movies").AsArray(), x => x!["title"]!.GetValue<string>() == "Poster Pick");
    }

    [Fact]
    public void FolderPosterBeatsShowImage() {
        Assert.EndsWith(Path.Combine("Poster Pick (2002)", "poster.jpg"), StoredMovie("Poster Pick")["PosterPath"]!.GetValue<string>());
    }

    [Fact]
    public void AudioTrackBitrateIsRead() {
        var kbps = StoredMovie("Clip One")["AudioTracks"]![0]!["BitrateKbps"]!.GetValue<long>();
        Assert.InRange(kbps, 100, 160);
    }
}

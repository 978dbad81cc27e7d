namespace Flex;

internal class Program {
    static int Main(string[] args) {
        string dataDir = "";
        foreach (var a in args) {
            // The first argument that is not --tray is taken as the data folder.
            if (a.Trim().ToLower() != "--tray") { dataDir = a; break; } // --tray is consumed below by Tray.IsTrayMode
        }
        bool isTray = Tray.IsTrayMode(args);
        ConsoleHost.Ensure(!isTray); // tray has no console
        if (dataDir == "") dataDir = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? ".", "Flex", "Server");
        Directory.CreateDirectory(dataDir);
        System.Threading.Mutex? singleInstance = null;
        if (isTray) {
            // Only tray mode is single-instance. "Local\" limits the name to the current login
            // session.
            singleInstance = new System.Threading.Mutex(true, @"Local\FlexServerTray", out bool first);
            if (!first) {
                Console.WriteLine("Flex Server is already running (tray icon in the notification area).");
                // The log is opened here only because the normal Log.Init below is never reached
                // on this path.
                Log.Init(dataDir);
                Log.Info("second instance refused: another Flex Server owns the tray");
                return 0;
            }
        }
        var cfg = Config.Load(dataDir);
        // Set after Load so the folder actually in use always wins.
        cfg.DataDir = dataDir;
        if (cfg.WebDir == "") cfg.WebDir = FindWebDir();

        // One-time pass over artwork saved by older builds, which put every image
        // flat in ART/ and had to guess its kind from the size suffix.
        long moved = Art.Migrate(dataDir);
        if (moved > 0) Console.WriteLine("Moved " + moved + " artwork file(s) into typed folders.");

        var store = new Store(dataDir);
        var auth = new Auth(cfg, store);
        var tx = new Transcoder(cfg, store);
        var meta = new Metadata(cfg, store);
        if (auth.Bootstrap()) Console.WriteLine("First run: owner created. See FlexSetup.txt in " + dataDir);
        // At a glance, say the one thing that decides whether anything will ever play - no ffmpeg
        // means the transcode ladder is dead. Buried in a log it does not get noticed.
        if (Probe.FindTool(cfg, "ffmpeg") == "") Console.WriteLine("WARNING: ffmpeg not found; transcode will be unavailable until configured.");

        var api = new Api(cfg, store, auth, tx, meta);
        var http = new HttpApi(cfg, store, api, auth);
        http.AttachTx(tx);
        // Identity before the relay client - the relay client takes the fingerprint.
        var identity = new ServerIdentity(dataDir);
        http.Identity = identity;
        var relay = new RelayClient(cfg, identity.Fingerprint);
        http.RelayState = () => relay.State;
        http.ScanAction = () => ScanAll(cfg, store, meta, tx);
        api.onScan = http.ScanAction;
        bool exiting = false;
        http.ShutdownAction = () => { exiting = true; };
        // Called after the console messages above, so those messages never go to the log file.
        Log.Init(dataDir);
        Log.Info("Flex Server starting on " + cfg.Bind + ":" + cfg.Port);
        http.Start();
        relay.Start();
        Console.WriteLine("Flex Server on http://" + cfg.Bind + ":" + cfg.Port + "  (data: " + dataDir + ")");


        // background: probe any items still pending (slow ffprobe work off the request path)
        new Thread(() => Maintain(cfg, store, meta, tx)) { IsBackground = true }.Start();

        // Real-time library monitoring.
        if (cfg.Scanner) Scanner.WatchLibraries(store, lib => ScanAll(cfg, store, meta, tx));

        // CLI menu
        bool quit = false;
        var cli = new Thread(() => {
            while (true) {
                string? line = Console.ReadLine();
                // A null means stdin is closed; the loop sleeps instead of spinning and keeps
                // waiting for input that will not come.
                if (line == null) { Thread.Sleep(1000); continue; }
                line = line.ToLower().Trim();
                if (line == "quit" || line == "exit") { quit = true; break; }
                if (line == "scan") ScanAll(cfg, store, meta, tx);
                if (line == "status") Console.WriteLine("movies=" + store.Movies.Count + " shows=" + store.Shows.Count + " episodes=" + store.Episodes.Count + " jobs=" + tx.ActiveCount());
            }
        }) { IsBackground = true };
        if (!isTray) cli.Start();  // tray mode: no Console.ReadLine on a hidden console - quit from the tray instead

        if (isTray) {
#if WINDOWS
            TrayWindow.Show("http://127.0.0.1:" + cfg.Port, dataDir,
                () => { if (!http.Start()) throw new InvalidOperationException(http.LastStartError); tx.Resume(); },
                () => { tx.Stop(); http.Stop(); },
                () => { exiting = true; });
#else
            Console.WriteLine("tray icon unavailable: the notification-area icon needs Windows");
#endif
        }
        // Both modes wait here: the console's quit, the tray's Quit or /api/stop ends the wait.
        while (!exiting && !quit) Thread.Sleep(250);
        // Shutdown runs relay, HTTP and transcoder first, then saves, so no request changes the
        // store after the final save.
        relay.Stop();

        http.Stop();
        tx.Stop();
        store.Save();
        try { singleInstance?.ReleaseMutex(); singleInstance?.Dispose(); } catch (Exception) { }
        return 0;
    }

    private static string FindWebDir() {
        System.Diagnostics.ProcessModule? main = null;
        try { main = System.Diagnostics.Process.GetCurrentProcess().MainModule; } catch (Exception) { }
        string? up = main != null && main.FileName != "" ? Path.GetDirectoryName(main.FileName) : Directory.GetCurrentDirectory();
        // Walks up until the root, where GetDirectoryName returns null or the same path.
        while (up != null && up != "" && up != Path.GetDirectoryName(up)) {
            string cand = Path.Combine(up, "web");
            if (File.Exists(Path.Combine(cand, "index.html"))) return cand;
            up = Path.GetDirectoryName(up);
        }
        return "";
    }

    private static readonly object _scanGate = new();

    public static void ScanAll(Config cfg, Store store, Metadata meta, Transcoder tx) {
        // Scans can be started from several places at once. Two running against one store would
        // each do duplicate TMDB lookups, so the second caller just waits for the first.
        lock (_scanGate) ScanAllLocked(cfg, store, meta, tx);
    }

    private static void ScanAllLocked(Config cfg, Store store, Metadata meta, Transcoder tx) {
        // ToList takes a copy, so libraries added while a scan runs do not break the loop.
        foreach (var lib in store.Libraries.ToList()) {
            var counts = Scanner.Scan(store, cfg, lib);
            Console.WriteLine("[" + (lib.Name != "" ? lib.Name : lib.Path) + "] new=" + counts.New + " updated=" + counts.Updated + " removed=" + counts.Removed);
            // Matching runs only on items this scan touched, then the store is saved after each
            // library so a crash loses at most one library's work.
            if (counts.Touched.Count > 0) meta.MatchLibrary(lib, counts.Touched);
            store.Save();
        }
    }

    private static void Maintain(Config cfg, Store store, Metadata meta, Transcoder tx) {
        long lastCleanupMs = 0;
        while (true) {
            Thread.Sleep(5000);
            // Idle transcodes are expired at most once every 30 minutes; the first pass runs at
            // once because lastCleanupMs starts at 0.
            if (store.NowMs() - lastCleanupMs > 30 * 60 * 1000) { lastCleanupMs = store.NowMs(); tx.ExpireIdle(); }
            MediaBase? next = null;
            // Probes one item every five seconds, movies before episodes. DurationMs 0 marks an
            // item as not yet probed.
            foreach (var m in store.Movies) if (!m.Deleted && m.DurationMs == 0 && m.FilePath != "") { next = m; break; }
            if (next == null) foreach (var e in store.Episodes) if (!e.Deleted && e.DurationMs == 0 && e.FilePath != "") { next = e; break; }
            if (next != null) {
                Probe.Run(cfg, next);
                // Marking 1 ms keeps a file that always fails from blocking the queue; such a file
                // is never retried on its own.
                if (next.DurationMs == 0) next.DurationMs = 1; // probe failed; avoid retry
                store.Save();
            }
        }
    }
}

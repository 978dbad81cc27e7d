/*
 * Keeps a saved queue of HLS encode jobs per item and runs ffmpeg for them on background threads.
 * Ensure turns an item's ladder rungs, audio tracks and subtitle tracks into jobs keyed by item id
 * and quality name. Loop claims idle jobs up to the configured concurrency and hands each to Run,
 * which branches to video, audio or subtitle encoding under DataDir/transcode/<item>/<quality>. A
 * quality counts as ready once its index.m3u8 exists, and the query methods read those folders.
 * store.Jobs is shared across threads and guarded by gate, while live ffmpeg processes sit in a
 * static map so Stop can kill them. Prune, Touch and ExpireIdle keep the disk cache bounded.
 */
namespace Flex;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;

class Transcoder
{
    // Every concurrent job owns a live ffmpeg. Tracking them lets Stop() find
    // and kill them all - otherwise stopping the server alone leaves ffmpeg
    // running for the rest of the encode.
    static readonly ConcurrentDictionary<int, Process> _procs = new();

    private Store store;
    private Config cfg;
    /// <summary>
    /// The thread currently running Loop. Null means there is none, and Kick starts a loop only in
    /// that case.
    /// </summary>
    private Thread? worker;
    /// <summary>
    /// Set by Stop and cleared by Resume. Loop checks it at the top of each pass.
    /// </summary>
    private bool stop;
    private string ffmpeg = "";
    /// <summary>
    /// Guards reads and changes of store.Jobs made by Ensure, Loop, the job threads, Prune,
    /// ExpireIdle and the query methods.
    /// </summary>
    private readonly object gate = new();

    public Transcoder(Config cfg, Store store)
    {
        this.cfg = cfg;
        this.store = store;
        // When this path is empty, Ensure returns before queueing anything.
        ffmpeg = Probe.FindTool(cfg, "ffmpeg");

        // The queue outlives the process, so jobs from a previous session
        // would come back and launch the same ffmpeg again. They are only
        // half-written caches: discard rather than resume.
        int stale = store.Jobs.Count;
        if (stale > 0)
        {
            store.Jobs.Clear();
            store.Save();
            Log.Info("transcode: discarded " + stale + " stale queued job(s) from a previous session");
        }

        // The loop starts even with an empty queue and idles until Ensure adds work.
        Kick();
    }

    private string ItemDir(long itemId) => Path.Combine(cfg.DataDir, "transcode", itemId.ToString());
    private string RungDir(long itemId, string rung) => Path.Combine(ItemDir(itemId), rung);

    /// <summary>
    /// A quality is ready when its folder holds index.m3u8. The encodes use an HLS event playlist,
    /// which ffmpeg writes while it is still producing segments, so ready can also mean partly
    /// encoded.
    /// </summary>
    private bool Has(long itemId, string rung)
    {
        return File.Exists(Path.Combine(RungDir(itemId, rung), "index.m3u8"));
    }

    /// <summary>
    /// Reconciles the queue with what the item currently offers: the rungs Ladder.For picks from
    /// the item and capKbps, plus one job per audio and subtitle track. Quality names double as
    /// folder names: a rung name, "audio-N" or "subtitle-N", where N is the track's stream index.
    /// Calling it again for an item whose playlists all exist queues nothing new.
    /// </summary>
    public void Ensure(long itemId, MediaBase i, long capKbps)
    {
        if (ffmpeg == "")
        {
            return;
        }

        Ladder.RungList rungs = Ladder.For(i, capKbps);

        HashSet<string> valid = new HashSet<string>();
        foreach (var r in rungs.Rungs) { valid.Add(r.Name); }
        foreach (var at in i.AudioTracks) { valid.Add("audio-" + at.Index); }
        foreach (var st in i.SubtitleTracks) { valid.Add("subtitle-" + st.Index); }

        lock (gate)
        {
            // Drop idle jobs for rungs and tracks this item no longer offers.
            store.Jobs.RemoveAll(j => j.ItemId == itemId && !j.Active && !valid.Contains(j.Quality));

            foreach (var r in rungs)
            {
                if (!Has(itemId, r.Name))
                {
                    // A failed job for a quality that is still missing is dropped, so the check
                    // below queues a fresh one. This is how errors get retried on a later Ensure.
                    store.Jobs.RemoveAll(j => j.ItemId == itemId && j.Quality == r.Name && j.Error != 0);
                    // Never queue the same rung twice.
                    if (!store.Jobs.Any(j => j.ItemId == itemId && j.Quality == r.Name))
                    {
                        var job = new QueueJob
                        {
                            JobId = store.NewId(),
                            ItemId = itemId,
                            Quality = r.Name,
                            Transcode = !r.Copy,
                            Active = false,
                            StartedMs = 0,
                            ProgressPct = 0,
                            Error = 0,
                        };
                        store.Jobs.Add(job);
                    }
                }
            }

            // Audio and subtitle jobs carry the stream index that the -map in RunAudio and
            // RunSubtitle uses, and set IsAudio or IsSubtitle so Run takes the right branch.
            foreach (var at in i.AudioTracks)
            {
                string aq = "audio-" + at.Index;
                if (!Has(itemId, aq))
                {
                    store.Jobs.RemoveAll(j => j.ItemId == itemId && j.Quality == aq && j.Error != 0);
                    if (!store.Jobs.Any(j => j.ItemId == itemId && j.Quality == aq))
                    {
                        var job = new QueueJob
                        {
                            JobId = store.NewId(),
                            ItemId = itemId,
                            Quality = aq,
                            Transcode = true,
                            Active = false,
                            StartedMs = 0,
                            ProgressPct = 0,
                            Error = 0,
                            TrackIndex = at.Index,
                            TrackLanguage = at.Language,
                            TrackTitle = at.Title,
                            IsAudio = true,
                        };
                        store.Jobs.Add(job);
                    }
                }
            }

            foreach (var st in i.SubtitleTracks)
            {
                string sq = "subtitle-" + st.Index;
                if (!Has(itemId, sq))
                {
                    store.Jobs.RemoveAll(j => j.ItemId == itemId && j.Quality == sq && j.Error != 0);
                    if (!store.Jobs.Any(j => j.ItemId == itemId && j.Quality == sq))
                    {
                        var job = new QueueJob
                        {
                            JobId = store.NewId(),
                            ItemId = itemId,
                            Quality = sq,
                            Transcode = true,
                            Active = false,
                            StartedMs = 0,
                            ProgressPct = 0,
                            Error = 0,
                            TrackIndex = st.Index,
                            TrackLanguage = st.Language,
                            TrackTitle = st.Title,
                            IsSubtitle = true,
                        };
                        store.Jobs.Add(job);
                    }
                }
            }

            // Saved once, inside the lock, after all changes.
            store.Save();
        }

        // Does nothing if a loop is already running.
        Kick();
    }

    /// <summary>
    /// Starts Loop on a background thread unless worker already holds one, so repeated calls share
    /// one loop.
    /// </summary>
    public void Kick()
    {
        if (worker != null) return;

        worker = new Thread(Loop) { IsBackground = true };
        worker.Start();
    }

    /// <summary>
    /// Each pass claims at most one job, starts it on a thread of its own and then sleeps 300 ms,
    /// so reaching N concurrent jobs takes N passes.
    /// </summary>
    private void Loop()
    {
        // A loop that Stop or Resume has replaced ends at its next pass.
        while (!stop && worker == Thread.CurrentThread)
        {
            QueueJob? next = null;

            lock (gate)
            {
                // Running jobs are counted under the lock. With MaxConcurrentTranscodes at 2 and
                // two jobs active, this pass claims nothing.
                int active = 0;
                foreach (QueueJob j in store.Jobs) { if (j.Active) active++; }
                if (active < cfg.MaxConcurrentTranscodes)
                {
                    foreach (QueueJob j in store.Jobs)
                    {
                        // An eligible job is idle, error-free and not yet ready. The first one in
                        // list order wins, so jobs run in the order Ensure queued them.
                        if (!j.Active && j.Error == 0 && !Has(j.ItemId, j.Quality))
                        {
                            next = j;
                            break;
                        }
                    }
                }
                // Marking the job Active inside the lock keeps the next pass from claiming it
                // again.
                if (next != null) next.Active = true;
            }

            if (next != null)
            {
                // Each claimed job runs on its own thread, so up to the limit encode side by side.
                new Thread(() =>
                {
                    try
                    {
                        // The job holds only an id, so the item is looked up as a movie first and
                        // then as an episode.
                        MediaBase? item = store.FindMovie(next.ItemId);
                        if (item == null)
                        {
                            item = store.FindEpisode(next.ItemId);
                        }
                        if (item == null)
                        {
                            // -2 is recorded when neither lookup finds the item. Loop skips jobs
                            // with an error set, so this one is not claimed again.
                            next.Error = -2;
                            next.Active = false;
                            store.Save();
                            return;
                        }

                        // An item that was never probed has no height to pick rungs by.
                        if (item.Height == 0)
                        {
                            Probe.Run(cfg, item);
                        }

                        // Drop rungs that would only upscale.
                        var rung = Ladder.Named(next.Quality);
                        // For example, a 1080 rung on a 720-line item is removed outright rather
                        // than failed, so it leaves no folder and no error entry. Copy rungs and
                        // items of unknown height pass through.
                        if (rung != null && !rung.Copy && item.Height > 0 && rung.Height > item.Height)
                        {
                            lock (gate)
                            {
                                store.Jobs.RemoveAll(j => j.ItemId == next.ItemId && j.Quality == next.Quality);
                            }
                            store.Save();
                            return;
                        }

                        Run(next, item);
                    }
                    catch (Exception ex)
                    {
                        // One bad job must never take the queue down with it.
                        Console.WriteLine("transcode job " + next.JobId + " failed: " + ex.GetType().Name + " - " + ex.Message);
                        // -1 marks an exception. Loop will not claim the job again until an Ensure
                        // clears it.
                        next.Error = -1;
                        next.Active = false;
                        // The save is wrapped as well, because an exception escaping this thread
                        // would end the process.
                        try { store.Save(); } catch (Exception) { }
                    }
                }) { IsBackground = true }.Start();
            }

            Thread.Sleep(300);
        }
    }

    /// <summary>
    /// Encodes one video quality into an HLS folder, or hands audio and subtitle jobs to their own
    /// methods. Failures are recorded in job.Error: -3 when the folder can't be created, -1 on any
    /// exception, 1 after an "[error]" line, and otherwise ffmpeg's non-zero exit code.
    /// </summary>
    private void Run(QueueJob job, MediaBase i)
    {
        string dir = RungDir(job.ItemId, job.Quality);
        try { Directory.CreateDirectory(dir); }
        catch (Exception)
        {
            job.Error = -3;
            job.Active = false;
            store.Save();
            return;
        }

        // The %04d pattern yields seg_0000.ts, seg_0001.ts and so on, the same names Segment
        // builds.
        string segPat = Path.Combine(dir, "seg_%04d.ts");
        string index = Path.Combine(dir, "index.m3u8");

        if (job.IsSubtitle)
        {
            RunSubtitle(job, i, dir, segPat, index);
            return;
        }

        if (job.IsAudio)
        {
            RunAudio(job, i, dir, segPat, index);
            return;
        }

        var ladderRung = Ladder.Named(job.Quality);
        // "orig" is treated as copy even when the ladder has no rung by that name.
        bool copy = job.Quality == "orig" || (ladderRung != null && ladderRung.Copy);

        string vf = "";
        if (!copy && ladderRung != null)
        {
            long scale = ladderRung.Height;
            // Scales to the rung height, or to the source height rounded down to an even number
            // when the source is shorter. A 719-line source on a 720 rung gives scale=-2:718. The
            // -2 width keeps the aspect ratio with an even width.
            if (i.Height > 0 && i.Height < scale)
            {
                scale = (i.Height / 2) * 2;
            }
            vf = " -vf scale=-2:" + scale;
        }

        // Audio is copied only when the video is re-encoded and the source audio is already AAC.
        // Copy jobs and other codecs get AAC at 128 kb/s.
        string abr = i.AudioCodec == "aac" && !copy ? " -c:a copy" : " -c:a aac -b:a 128k";

        string vencode;
        if (copy)
        {
            vencode = " -c:v copy";
        }
        else
        {
            // The bitrate is in bits per second: a 3000 kb/s rung gives 3,000,000, and an unknown
            // rung falls back to 4,500,000.
            long bitrate = ladderRung != null ? ladderRung.BitrateKbps * 1000 : 4500 * 1000;
            vencode = Hardware.VideoArgs(cfg, bitrate);
            Log.Info("transcode item=" + job.ItemId + " rung=" + job.Quality + " encoder=" + Hardware.Resolve(cfg));
        }

        // Only the first video stream is mapped, plus the first audio stream if there is one; the
        // trailing ? lets files without audio succeed. Segments are about six seconds long.
        string args = "-v warning -i " + Quote(i.FilePath) + " -map 0:v:0 -map 0:a:0?" + vf + vencode + abr +
            " -f hls -hls_time 6 -hls_playlist_type event -hls_segment_filename " + Quote(segPat) + " " + Quote(index);

        var ps = new ProcessStartInfo
        {
            FileName = ffmpeg,
            Arguments = args,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // StartedMs is saved before launch so that Prune's recency ordering sees this job.
        job.StartedMs = store.NowMs();
        store.Save();

        try
        {
            using var p = Process.Start(ps);
            // Registering the process lets KillAllOrphans stop it.
            TrackProcess(p);

            StreamReader err = p.StandardError;
            // Stderr is read to the end, which also keeps ffmpeg from blocking on a full pipe.
            while (true)
            {
                string? line = err.ReadLine();
                if (line == null) break;

                Match m = Regex.Match(line, @"time=(\d+):(\d+):(\d+)");
                if (m.Success && i.DurationMs > 0)
                {
                    long secs = long.Parse(m.Groups[1].Value) * 3600 + long.Parse(m.Groups[2].Value) * 60 + long.Parse(m.Groups[3].Value);
                    // For example, time=00:30:00 on a 3,600,000 ms item gives 1800 s, and
                    // 1800*1000*100/3600000 = 50%. Min caps the value at 100, and an item with no
                    // duration stays at 0.
                    job.ProgressPct = Math.Min(100, (secs * 1000 * 100) / (long)i.DurationMs);
                }
                // ffmpeg can exit 0 even after "[error]" lines, so ExitCode
                // alone misses those.
                if (line.Contains("[error]")) job.Error = 1;
            }
            // ReadLine returns null once ffmpeg closes stderr, so this wait is normally short. If
            // the process is still alive after ten minutes, reading ExitCode throws and the catch
            // records -1.
            p.WaitForExit(600000);

            // A job already flagged by an "[error]" line keeps the value 1 rather than taking the
            // exit code.
            if (p.ExitCode != 0 && job.Error == 0) job.Error = p.ExitCode;

            job.Active = false;
            // Pruning runs after every finished job, whether it succeeded or not.
            Prune(job.ItemId);
            store.Save();
        }
        catch (Exception)
        {
            job.Error = -1;
            job.Active = false;
            store.Save();
        }
    }

    // Audio tracks are always re-encoded to stereo AAC.
    private void RunAudio(QueueJob job, MediaBase i, string dir, string segPat, string index)
    {
        // -map 0:N selects input stream index N across all streams, and -ac 2 downmixes to stereo.
        string args = "-v warning -i " + Quote(i.FilePath) + " -map 0:" + job.TrackIndex +
            " -c:a aac -b:a 128k -ac 2 -f hls -hls_time 6 -hls_playlist_type event -hls_segment_filename " + Quote(segPat) + " " + Quote(index);

        var ps = new ProcessStartInfo
        {
            FileName = ffmpeg,
            Arguments = args,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        job.StartedMs = store.NowMs();
        store.Save();

        try
        {
            using var p = Process.Start(ps);
            TrackProcess(p);

            StreamReader err = p.StandardError;
            while (true)
            {
                string? line = err.ReadLine();
                if (line == null) break;
                if (line.Contains("[error]")) job.Error = 1;
            }
            // The wait here is two minutes. As in Run, a process still alive after it makes
            // ExitCode throw, and the job gets -1.
            p.WaitForExit(120000);

            if (p.ExitCode != 0 && job.Error == 0) job.Error = p.ExitCode;

            job.Active = false;
            Prune(job.ItemId);
            store.Save();
        }
        catch (Exception)
        {
            job.Error = -1;
            job.Active = false;
            store.Save();
        }
    }

    // Subtitle tracks are extracted to WebVTT and served through a playlist
    // with a single entry covering the whole item.
    private void RunSubtitle(QueueJob job, MediaBase i, string dir, string segPat, string index)
    {
        string vtt = Path.Combine(dir, "sub.vtt");

        // -y lets a rerun overwrite an earlier sub.vtt.
        string args = "-v error -i " + Quote(i.FilePath) + " -map 0:" + job.TrackIndex +
            " -c:s webvtt -y " + Quote(vtt);

        var ps = new ProcessStartInfo
        {
            FileName = ffmpeg,
            Arguments = args,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        job.StartedMs = store.NowMs();
        store.Save();

        try
        {
            using var p = Process.Start(ps);
            TrackProcess(p);

            StreamReader err = p.StandardError;
            while (true)
            {
                string? line = err.ReadLine();
                if (line == null) break;
                if (line.Contains("[error]")) job.Error = 1;
            }
            p.WaitForExit(120000);

            if (p.ExitCode != 0 && job.Error == 0) job.Error = p.ExitCode;

            // Only a non-trivial WebVTT file gets a playlist; anything else
            // is marked as failed.
            if (p.ExitCode == 0 && File.Exists(vtt) && new FileInfo(vtt).Length > 8)
            {
                // For example, 5,400,500 ms gives an EXTINF of 5400.500 and a target duration of
                // 5401, while an item without a duration gets 1 second. InvariantCulture keeps the
                // decimal separator a dot.
                double segSec = Math.Max(1.0, i.DurationMs > 0 ? i.DurationMs / 1000.0 : 0);
                string m3u8 =
                    "#EXTM3U\n" +
                    "#EXT-X-VERSION:3\n" +
                    "#EXT-X-TARGETDURATION:" + Math.Ceiling(segSec).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                    "#EXTINF:" + segSec.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + ",\n" +
                    "sub.vtt\n" +
                    "#EXT-X-ENDLIST\n";
                File.WriteAllText(index, m3u8);
                job.Error = 0;
            }
            else if (job.Error == 0)
            {
                // -22 covers a clean exit that left a missing or tiny file.
                job.Error = -22;
            }

            job.Active = false;
            Prune(job.ItemId);
            store.Save();
        }
        catch (Exception)
        {
            job.Error = -1;
            job.Active = false;
            store.Save();
        }
    }

    private void Prune(long itemId)
    {
        // Keep the rungs of the six most recently started successful jobs for
        // this item and delete every other rung folder.
        string dir = ItemDir(itemId);
        if (!Directory.Exists(dir)) return;

        List<string> keepRungs;
        lock (gate)
        {
            // Jobs that are still queued have StartedMs 0 and sort after started ones. Failed jobs
            // are excluded, so their folders get deleted.
            keepRungs = store.Jobs
                .Where(j => j.ItemId == itemId && j.Error == 0)
                .OrderByDescending(j => j.StartedMs)
                .Take(6)
                .Select(j => j.Quality)
                .ToList();
        }

        foreach (string rungDir in Directory.GetDirectories(dir))
        {
            string name = Path.GetFileName(rungDir);
            if (keepRungs.Contains(name)) continue;
            try
            {
                // Files are deleted first because Directory.Delete without recursion needs an
                // empty folder. Any failure leaves that folder in place and moves on.
                foreach (string f in Directory.GetFiles(rungDir))
                {
                    File.Delete(f);
                }
                Directory.Delete(rungDir);
            }
            catch (Exception) { }
        }
    }

    /// <summary>Marks an item as recently watched so its cache survives.</summary>
    public void Touch(long itemId)
    {
        try
        {
            string dir = ItemDir(itemId);
            // Bumps the item folder's write time, which is the value ExpireIdle compares with its
            // cutoff. Errors are ignored.
            if (Directory.Exists(dir)) Directory.SetLastWriteTimeUtc(dir, DateTime.UtcNow);
        }
        catch { }
    }

    /// <summary>
    /// Deletes transcode caches that nothing has touched within the retention
    /// period. Whole items are removed at a time.
    /// </summary>
    public int ExpireIdle()
    {
        int hours = cfg.TranscodeRetentionHours;
        // A retention of zero or less turns expiry off.
        if (hours <= 0) return 0;

        int removed = 0;
        string root = Path.Combine(cfg.DataDir, "transcode");
        if (!Directory.Exists(root)) return 0;

        // With 48 hours of retention, a folder last written more than 48 hours ago is deleted.
        DateTime cutoff = DateTime.UtcNow.AddHours(-hours);
        foreach (string dir in Directory.GetDirectories(root))
        {
            // Only folders named by a numeric item id are considered.
            if (!long.TryParse(Path.GetFileName(dir), out long id)) continue;

            lock (gate)
            {
                // An item with a running job is skipped; continue leaves the lock and moves on to
                // the next folder.
                if (store.Jobs.Any(j => j.ItemId == id && j.Active)) continue;
            }

            try
            {
                if (Directory.GetLastWriteTimeUtc(dir) > cutoff) continue;
                Directory.Delete(dir, true);
                // The item's jobs are removed too. Otherwise finished entries would keep Pending
                // true and stop Ensure from queueing those qualities again.
                lock (gate) { store.Jobs.RemoveAll(j => j.ItemId == id); }
                removed++;
            }
            catch { }
        }

        if (removed > 0)
        {
            store.Save();
            Log.Info("transcode: expired " + removed + " idle item cache(s)");
        }
        return removed;
    }

    // --- Queries ---

    public bool Ready(long itemId, string rung) => Has(itemId, rung);

    /// <summary>
    /// Queued, running and finished jobs count alike, since successful jobs stay in the list with
    /// Error 0. A failed job makes this false.
    /// </summary>
    public bool Pending(long itemId, string rung)
    {
        lock (gate)
        {
            return store.Jobs.Any(j => j.ItemId == itemId && j.Quality == rung && j.Error == 0);
        }
    }

    /// <summary>
    /// Returns the path whether or not the file exists, so check Ready first.
    /// </summary>
    public string Playlist(long itemId, string rung) => Path.Combine(RungDir(itemId, rung), "index.m3u8");

    public string Segment(long itemId, string rung, long idx)
    {
        // Index 7 maps to seg_0007.ts, and a missing file returns an empty string. Indexes above
        // 9999 get more digits, the same way %04d widens.
        string f = Path.Combine(RungDir(itemId, rung), "seg_" + idx.ToString("D4") + ".ts");
        return File.Exists(f) ? f : "";
    }

    // --- Status ---

    public long ActiveCount()
    {
        lock (gate)
        {
            long n = 0;
            foreach (QueueJob j in store.Jobs)
            { if (j.Active) n++; }
            return n;
        }
    }

    /// <summary>Quotes one command-line argument so it is read back unchanged.</summary>
    internal static string Quote(string s)
    {
        var sb = new System.Text.StringBuilder("\"");
        // Backslashes are held back until the next character shows how to write them. Before a
        // quote they are doubled plus one to escape it, elsewhere they are copied as is, and at
        // the end they are doubled so they don't escape the closing quote. For example, a\"b
        // becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\". A null input gives an empty quoted
        // string.
        int slashes = 0;
        foreach (char ch in s ?? "")
        {
            if (ch == '\\') { slashes++; continue; }
            if (ch == '"') sb.Append('\\', slashes * 2 + 1);
            else sb.Append('\\', slashes);
            sb.Append(ch);
            slashes = 0;
        }
        sb.Append('\\', slashes * 2).Append('"');
        return sb.ToString();
    }

    private static void TrackProcess(Process? p)
    {
        // Entries are keyed by process id and removed by the Exited handler, which needs
        // EnableRaisingEvents. A null process from Start is ignored.
        if (p == null) return;
        _procs[p.Id] = p;
        p.EnableRaisingEvents = true;
        p.Exited += (_, __) => _procs.TryRemove(p.Id, out var _);
    }

    /// <summary>Kills every live transcode.</summary>
    public static void KillAllOrphans()
    {
        foreach (var kv in _procs)
        {
            // Processes that have already exited are only disposed. Errors are swallowed so one
            // process can't halt the sweep.
            try { if (!kv.Value.HasExited) kv.Value.Kill(entireProcessTree: true); }
            catch { }
            try { kv.Value.Dispose(); } catch { }
        }
        _procs.Clear();
    }

    public void Stop()
    {
        // Setting the flag first makes the loop exit at its next check instead of claiming another
        // job.
        stop = true;
        KillAllOrphans();
        // The old loop ends at its next pass; running jobs were killed above.
        worker = null;
    }

    public void Resume()
    {
        stop = false;
        // Clearing worker is what lets Kick start a new loop. An old loop that is still sleeping
        // exits once it sees it is no longer the recorded thread.
        worker = null;
        Kick();
    }
}

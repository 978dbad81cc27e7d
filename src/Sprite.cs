/*
 * Uses ffmpeg to pull one 320-pixel-wide JPEG frame from a video and caches it in the data
 * directory's cache/frames folder, keyed by item id and a five-second bucket. Every failure
 * returns an empty string instead of throwing. Clear empties the same folder.
 */
namespace Flex;

internal static class Sprite {
    private static readonly object _gate = new object();

    public static string FrameAt(Config cfg, string dataDir, string filePath, long itemId, long seconds) {
        if (seconds < 0) seconds = 0;
        if (filePath == "" || !File.Exists(filePath)) return "";
        string dir = Path.Combine(dataDir, "cache", "frames");
        try { Directory.CreateDirectory(dir); } catch (Exception) { return ""; }
        // Rounds down to a multiple of five so nearby seek positions share one file: 73 seconds
        // becomes 70, giving itemId_70.jpg.
        long bucket = (seconds / 5) * 5;
        string outPath = Path.Combine(dir, itemId + "_" + bucket + ".jpg");
        if (File.Exists(outPath)) return outPath;
        string ffmpeg = Probe.FindTool(cfg, "ffmpeg");
        if (ffmpeg == "") return "";
        // One lock covers every call, so only one extraction runs at a time. The second existence
        // check catches a frame that another call wrote while this one waited.
        lock (_gate) {
            if (File.Exists(outPath)) return outPath;
            try {
                var psi = new System.Diagnostics.ProcessStartInfo {
                    FileName = ffmpeg,
                    ArgumentList = {
                        "-v", "error",
                        "-ss", bucket.ToString(),
                        "-i", filePath,
                        "-frames:v", "1",
                        "-vf", "scale=320:-2",
                        "-q:v", "5",
                        "-y", outPath + ".tmp.jpg",
                    },
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var p = System.Diagnostics.Process.Start(psi)!;
                // stderr is drained in the background so a chatty ffmpeg cannot block on a full pipe,
                // and a stalled one is still killed at the 20-second timeout.
                p.StandardError.ReadToEndAsync();
                p.WaitForExit(20000);
                if (!p.HasExited) { try { p.Kill(true); } catch {} return ""; }
                string tmp = outPath + ".tmp.jpg";
                // A frame is accepted only on exit code 0 with a temporary file larger than 256
                // bytes. It is then moved into place, so a partly written file never appears under
                // the cached name.
                if (p.ExitCode == 0 && File.Exists(tmp) && new FileInfo(tmp).Length > 256) {
                    File.Move(tmp, outPath, true);
                    return outPath;
                }
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch {}
                return "";
            } catch (Exception) { return ""; }
        }
    }

    /// <summary>
    /// Returns the number of files deleted. Files that fail to delete are skipped and not counted,
    /// and a directory error returns the count reached so far.
    /// </summary>
    public static long Clear(string dataDir) {
        long removed = 0;
        try {
            string dir = Path.Combine(dataDir, "cache", "frames");
            if (!Directory.Exists(dir)) return 0;
            foreach (string f in Directory.GetFiles(dir)) {
                try { File.Delete(f); removed++; } catch {}
            }
        } catch (Exception) {}
        return removed;
    }
}

using System;
using System.IO;
using System.Text;

namespace Flex;

// File-backed diagnostics log so in-app issues are debuggable after the fact
internal static class Log
{
    private static string _dir = "";
    private static readonly object _gate = new object();
    private const int MAX_BYTES = 5 * 1024 * 1024; // per-file size cap
    private const int KEEP_DAYS = 14;

    /// <summary>
    /// Creates the logs folder and prunes old files once at startup; writes before this call are
    /// dropped.
    /// </summary>
    public static void Init(string dataDir)
    {
        lock (_gate)
        {
            _dir = Path.Combine(dataDir, "logs");
            Directory.CreateDirectory(_dir);
            Rotate();
        }
    }

    /// <summary>
    /// One file per local calendar day, for example flex-20250131.log.
    /// </summary>
    static string Today() { return Path.Combine(_dir, "flex-" + DateTime.Now.ToString("yyyyMMdd") + ".log"); }

    static void Rotate()
    {
        if (_dir == "") return;
        try
        {
            string[] files = Directory.GetFiles(_dir, "flex-*.log");
            // The yyyyMMdd names sort lexically in date order, so the first entries are the
            // oldest.
            Array.Sort(files); // date-named, oldest first
            if (files.Length > KEEP_DAYS)
                for (int i = 0; i < files.Length - KEEP_DAYS; i++) { try { File.Delete(files[i]); } catch { } }
            // A day's rolled-over ".log.1" part goes with that day's log.
            foreach (string f in Directory.GetFiles(_dir, "flex-*.log.1")) if (!File.Exists(f[..^2])) { try { File.Delete(f); } catch { } }
        }
        catch { }
    }

    public static void Write(string level, string msg)
    {
        if (_dir == "") return;
        lock (_gate)
        {
            try
            {
                string path = Today();
                // Also roll over mid-day if the file grew past the cap
                if (File.Exists(path) && new FileInfo(path).Length > MAX_BYTES) File.Move(path, path + ".1", true);
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + msg + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }

    public static void Info(string msg) { Write("INFO", msg); }
    public static void Warn(string msg) { Write("WARN", msg); }
    public static void Error(string msg) { Write("ERROR", msg); }
}

using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Linq;
namespace Flex
{
    /// <summary>
    /// Finds which hardware video encoders actually work on this machine. ffmpeg can
    /// list encoders it was built with, but "built with" is not "will run": the encoder
    /// needs a driver and a present GPU, and the listing is the same either way. The
    /// only honest test is to point the encoder at nothing and see whether it starts.
    ///
    /// Every candidate is reported with whether it works; one the machine cannot run
    /// carries the reason instead of being shown as usable.
    /// </summary>
    internal static class Hardware
    {
        static readonly object _gate = new object();
        static List<Option> _detected = null;
        static long _detectedAt = 0;

        // The order is also how "auto" picks.
        static readonly (string id, string label, string encoder)[] Candidates = new[] {
            ("nvenc", "NVIDIA NVENC", "h264_nvenc"),
            ("qsv", "Intel Quick Sync", "h264_qsv"),
            ("amf", "AMD AMF", "h264_amf"),
        };

        public class Option { public string Id, Label, Encoder, Note = ""; public bool Works; }

        public static List<Option> Detect(Config cfg, bool force = false)
        {
            // Detection runs under the lock, so concurrent callers wait for one probe pass instead
            // of each launching ffmpeg three times.
            lock (_gate)
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Results live for 600000 ms (ten minutes); force skips the cache. Callers share
                // the returned list, so they must not change it.
                if (!force && _detected != null && now - _detectedAt < 600000) return _detected;

                string ffmpeg = Probe.FindTool(cfg, "ffmpeg");
                var list = new List<Option>();
                // With no ffmpeg found, an empty list is still cached, so every setting resolves
                // to libx264 until the ten minutes pass or a forced detect runs.
                if (ffmpeg == "") { _detected = list; _detectedAt = now; return list; }

                foreach (var c in Candidates)
                {
                    var o = new Option { Id = c.id, Label = c.label, Encoder = c.encoder };
                    string err = TestEncode(ffmpeg, c.encoder);
                    // An empty string means the test encode succeeded; any text is the reason it
                    // did not.
                    o.Works = err == "";
                    o.Note = err;
                    list.Add(o);
                }
                _detected = list; _detectedAt = now;
                return list;
            }
        }

        // Run the encoder against a tiny synthetic source. Returns "" on success, or
        // the first non-empty line ffmpeg said if it refused.
        static string TestEncode(string ffmpeg, string encoder)
        {
            try
            {
                var psi = new ProcessStartInfo(ffmpeg,
                    "-v error -f lavfi -i color=c=black:s=256x144:d=0.2 -frames:v 2 -c:v " +
                    encoder + " -f null -")
                {
                    RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi);
                // Stderr is drained in the background so a chatty encoder cannot fill the pipe and
                // stall, and a stalled one is still met by the 15-second wait.
                var errRead = p.StandardError.ReadToEndAsync();
                p.WaitForExit(15000);
                // Kill takes the whole process tree; a kill failure is ignored because the result
                // is reported as a timeout either way.
                if (!p.HasExited) { try { p.Kill(true); } catch { } return "timed out"; }
                string err = errRead.Result;
                if (p.ExitCode == 0) return "";
                // A failing exit with blank stderr still yields a non-empty note, so Works and
                // Note never disagree.
                string line = (err.Split('\n').FirstOrDefault(l => l.Trim() != "")) ?? "encoder failed";
                return line.Trim();
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// The encoder to use under the current setting. Anything that is not a working
        /// hardware choice is plain CPU x264.
        /// </summary>
        public static string Resolve(Config cfg)
        {
            string setting = (cfg.HwAccel ?? "auto").Trim().ToLowerInvariant();
            if (setting == "none" || setting == "off" || setting == "libx264") return "libx264";

            var list = Detect(cfg);
            if (setting == "auto" || setting == "")
            {
                // Auto takes the first working entry in Candidates order.
                foreach (var o in list) if (o.Works) return o.Encoder;
                return "libx264";
            }
            foreach (var o in list)
                if (o.Id == setting) return o.Works ? o.Encoder : "libx264";
            return "libx264";
        }

        /// <summary>
        /// The encoder argument block for a video track, given a target video bitrate.
        /// </summary>
        public static string VideoArgs(Config cfg, long bps)
        {
            string enc = Resolve(cfg);
            // Peak is 1.5x and the buffer 4x the target; for 2000000 bps that gives -maxrate
            // 3000000 and -bufsize 8000000.
            string rate = " -b:v " + bps + " -maxrate " + (bps * 3 / 2) + " -bufsize " + (bps * 4);
            switch (enc)
            {
                case "h264_nvenc":
                    return " -c:v h264_nvenc -preset p4 -tune hq" + rate + " -pix_fmt yuv420p";
                case "h264_qsv":
                    // Quick Sync is given nv12 where the other encoders get yuv420p.
                    return " -c:v h264_qsv -preset veryfast" + rate + " -pix_fmt nv12";
                case "h264_amf":
                    return " -c:v h264_amf -quality balanced" + rate + " -pix_fmt yuv420p";
                default:
                    return " -c:v libx264 -preset veryfast" + rate + " -pix_fmt yuv420p";
            }
        }

        static string JsonEscape(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            var sb = new StringBuilder();
            foreach (char c in v)
            {
                if (c == '"' || c == '\\') { sb.Append('\\').Append(c); continue; }
                if (c == '\n' || c == '\r' || c == '\t') { sb.Append(' '); continue; }
                // Other control characters are dropped, and the loop stops once the text passes
                // 240 characters.
                if (c >= 32) sb.Append(c);
                if (sb.Length > 240) break;
            }
            return sb.ToString();
        }

        public static string Json(Config cfg, bool force)
        {
            var list = Detect(cfg, force);
            var sb = new StringBuilder("{\"chosen\":");
            // Resolve runs after Detect, so with force it reads the fresh results rather than
            // repeating the probes.
            string chosen = Resolve(cfg);
            sb.Append('"').Append(chosen).Append("\",\"setting\":");
            sb.Append('"').Append(cfg.HwAccel ?? "auto").Append("\",\"options\":[");
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"id\":\"").Append(list[i].Id).Append("\",\"label\":\"").Append(list[i].Label)
                  .Append("\",\"encoder\":\"").Append(list[i].Encoder).Append("\",\"works\":")
                  .Append(list[i].Works ? "1" : "0").Append(",\"note\":\"")
                  .Append(JsonEscape(list[i].Note)).Append("\"}");
            }
            return sb.Append("]}").ToString();
        }
    }
}

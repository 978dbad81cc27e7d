/*
 * Locates the ffmpeg tools and uses ffprobe to fill a media item's technical details. FindTool
 * returns an empty string when no copy is found, which Run treats as failure. Run starts ffprobe
 * with JSON output, waits up to 30 seconds, and hands the text to Parse, which resets and refills
 * codecs, tracks, size, duration and bitrate. Decide then reads those fields to set
 * DirectPlayable. The Num, NumD and Str helpers turn a missing key or an unreadable value into 0
 * or an empty string.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Flex;

internal class Probe {
    // ---------------- tool discovery ----------------
    public static string FindTool(Config cfg, string tool) {
        // The search order is the configured path, the executable's folder, each PATH entry, the
        // WinGet package folders, then Tools\ffmpeg\bin under up to four parent folders, and the
        // first file that exists wins. Any tool name other than ffmpeg uses FfprobePath.
        string custom = tool == "ffmpeg" ? cfg.FfmpegPath : cfg.FfprobePath;
        if (custom != "" && File.Exists(custom)) return custom;
        string exeDir = Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]) ?? ".";
        string local = Path.Combine(exeDir, tool + ".exe");
        if (File.Exists(local)) return local;
        // Scan PATH
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';')) {
            // An empty PATH entry combines to the bare file name, which File.Exists resolves
            // against the current directory.
            string p = Path.Combine(dir.Trim(), tool + ".exe");
            if (File.Exists(p)) return p;
        }
        // Scan common install locations: %LOCALAPPDATA%\Microsoft\WinGet\Packages\*\, etc.
        string wingetPkgs = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "", "Microsoft\\WinGet\\Packages");
        if (Directory.Exists(wingetPkgs)) {
            foreach (string pkgDir in Directory.GetDirectories(wingetPkgs)) {
                // WinGet packages have a flat bin/ subdirectory
                string flat = Path.Combine(pkgDir, "bin", tool + ".exe");
                if (File.Exists(flat)) return flat;
                // Or versioned subdirectory (e.g., ffmpeg-8.1-full_build/bin/)
                string[] versions = Directory.GetDirectories(pkgDir);
                foreach (string v in versions) {
                    string vp = Path.Combine(v, "bin", tool + ".exe");
                    if (File.Exists(vp)) return vp;
                }
            }
        }
        // Scan a few parent directories up from the exe (for repo checkouts)
        string? up = Path.GetDirectoryName(exeDir);
        // The walk starts at the parent of the executable's folder. For an executable in
        // <root>\a\b it checks <root>\a\Tools\ffmpeg\bin, then <root>\Tools\ffmpeg\bin, and it
        // stops after four levels or at the root.
        for (int i = 0; i < 4 && up != null; i++) {
            string[] names = { up, "Tools", "ffmpeg", "bin", tool + ".exe" };
            string cand = Path.Combine(names);
            if (File.Exists(cand)) return cand;
            up = Path.GetDirectoryName(up);
        }
        return "";
    }

    // ---------------- probe a file ----------------
    public static bool Run(Config cfg, MediaBase item) {
        // Returns false when ffprobe is missing, exits badly or times out, and in those cases the
        // item is left untouched. An exception thrown partway through Parse also ends in the catch
        // below.
        string ffprobe = FindTool(cfg, "ffprobe");
        if (ffprobe == "") return false;
        var psi = new ProcessStartInfo {
            FileName = ffprobe,
            ArgumentList = { "-v", "quiet", "-print_format", "json", "-show_format", "-show_streams", item.FilePath },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        try {
            using var p = Process.Start(psi)!;
            // Both pipes are drained in the background, so an ffprobe that stalls on a slow or
            // broken file is killed at the 30-second wait and the probe fails.
            var jsonRead = p.StandardOutput.ReadToEndAsync();
            var errRead = p.StandardError.ReadToEndAsync();
            // Kill(true) also ends child processes. Ending the process closes its pipes, so the
            // reads below can finish.
            if (!p.WaitForExit(30000)) { try { p.Kill(true); } catch { } }
            string json = jsonRead.Result, stderr = errRead.Result;
            // Output without "streams" counts as a failure even when the exit code is 0.
            if (!p.HasExited || p.ExitCode != 0 || json.Trim().Length < 2 || !json.Contains("\"streams\"")) {
                Log.Info("ffprobe failed for " + item.FilePath + " (exit=" + p.ExitCode + ", err=" + stderr + ", output=" + json.Substring(0, Math.Min(120, json.Length)) + ")");
                return false;
            }
            Parse(item, json);
            // Decide runs only after a successful parse, so a failed probe leaves DirectPlayable
            // as it was.
            item.DirectPlayable = Decide(item);
            return true;
        } catch (Exception) { return false; }
    }

    /// <summary>
    /// A null dictionary, a missing key or a value JsonX cannot read as a long all give 0. Width,
    /// height, channels and index therefore default to 0 instead of failing the parse.
    /// </summary>
    private static long Num(Dictionary<string, JsonElement>? o, string k) {
        if (o == null || !o.ContainsKey(k)) return 0;
        try { return JsonX.GetLong(o[k]); } catch (Exception) { return 0; }
    }

    private static double NumD(Dictionary<string, JsonElement>? o, string k) {
        if (o == null || !o.ContainsKey(k)) return 0;
        // bit_rate arrives from ffprobe as a JSON string, which GetNum parses.
        try { return JsonX.GetNum(o[k]); } catch (Exception) { return 0; }
    }

    private static string Str(Dictionary<string, JsonElement>? o, string k) {
        if (o == null || !o.ContainsKey(k)) return "";
        try { return JsonX.AsString(o[k]); } catch (Exception) { return ""; }
    }

    /// <summary>
    /// There is no try here, so an exception from JsonX propagates out of Parse to Run's catch and
    /// fails the whole probe.
    /// </summary>
    private static string NestedStr(Dictionary<string, JsonElement>? o, string parent, string child) {
        if (o == null || !o.ContainsKey(parent)) return "";
        var p = JsonX.AsObject(o[parent]);
        if (!p.ContainsKey(child)) return "";
        return JsonX.AsString(p[child]);
    }

    /// <summary>
    /// Track lists and codecs are reset first. Width, Height and Container keep their old values
    /// when the new output lacks them.
    /// </summary>
    private static void Parse(MediaBase item, string json) {
        item.AudioTracks.Clear();
        item.SubtitleTracks.Clear();
        // The codecs are cleared too, so a replaced file does not keep the old ones.
        item.VideoCodec = ""; item.AudioCodec = "";
        using var doc = JsonDocument.Parse(json);
        var root = JsonX.AsObject(JsonX.RootOf(doc));
        double duration = 0;
        long bitrate = 0;
        if (root.ContainsKey("streams")) {
            foreach (var s in JsonX.AsArray(root["streams"])) {
                var o = JsonX.AsObject(s);
                string ct = Str(o, "codec_type");
                // This is ffprobe's index across all stream kinds. In a file ordered video, audio,
                // subtitle, the audio track gets Index 1 and the subtitle Index 2.
                long idx = Num(o, "index");
                string lang = NestedStr(o, "tags", "language");
                string trackTitle = NestedStr(o, "tags", "title");
                string dispStr = Str(o, "disposition");
                // Only the first video stream is used.
                if (ct == "video" && item.VideoCodec == "") {
                    item.VideoCodec = Str(o, "codec_name");
                    long w = Num(o, "width"), h = Num(o, "height");
                    if (w > 0) item.Width = w;
                    if (h > 0) item.Height = h;
                } else if (ct == "audio") {
                    // BitrateKbps truncates, so a bit_rate of "192000" becomes 192, and a stream
                    // without bit_rate gets 0.
                    var track = new AudioTrack {
                        Index = (int)idx,
                        Codec = Str(o, "codec_name"),
                        Language = lang,
                        Title = trackTitle,
                        Channels = (int)Num(o, "channels"),
                        BitrateKbps = (long)(NumD(o, "bit_rate") / 1000),
                        Default = NestedStr(o, "disposition", "default") == "1",
                        Forced = NestedStr(o, "disposition", "forced") == "1"
                    };
                    item.AudioTracks.Add(track);
                    // Backward compat: item.AudioCodec = first audio track's codec
                    if (item.AudioCodec == "") item.AudioCodec = track.Codec;
                } else if (ct == "subtitle") {
                    var track = new SubtitleTrack {
                        Index = (int)idx,
                        Codec = Str(o, "codec_name"),
                        Language = lang,
                        Title = trackTitle,
                        Default = NestedStr(o, "disposition", "default") == "1",
                        Forced = NestedStr(o, "disposition", "forced") == "1"
                    };
                    item.SubtitleTracks.Add(track);
                }
            }
        }
        if (root.ContainsKey("format")) {
            var f = JsonX.AsObject(root["format"]);
            // format_name lists aliases separated by commas, such as "mov,mp4,m4a,3gp,3g2,mj2".
            // Only the first, "mov", is kept, and that is the name Decide checks.
            item.Container = Str(f, "format_name").Split(',')[0];
            // The invariant culture keeps the decimal point valid on comma locales. A duration of
            // "5423.456" becomes 5423456 ms below, and an absent or unparsable value becomes 0.
            duration = double.TryParse(Str(f, "duration"), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var dd) ? dd : 0;
            bitrate = Num(f, "bit_rate");
        }
        // Maintain treats a DurationMs of 0 as not yet probed. A file that reports no duration
        // stays at 0 here, and Maintain then marks it 1.
        item.DurationMs = (long)(duration * 1000);
        item.BitrateKbps = bitrate / 1000.0;
    }

    /// <summary>
    /// Direct play needs all four of these: H.264 video, a listed container, AAC, MP3 or no audio
    /// in the first audio track, and a width from 1 to 3840. For example, H.264 in matroska whose
    /// first track is AC3 returns false, while the same file with AAC first at 1920 wide returns
    /// true.
    /// </summary>
    private static bool Decide(MediaBase i) {
        bool vc = i.VideoCodec == "h264" || i.VideoCodec == "hevc";
        bool ac = i.AudioCodec == "aac" || i.AudioCodec == "mp3" || i.AudioCodec == "";
        bool ctr = i.Container.StartsWith("mp4") || i.Container == "mov" || i.Container == "matroska" || i.Container == "webm";
        if (!vc) return false;
        if (!ctr) return false;
        // HEVC: the browser has to decode it, and most browsers cannot outside Safari - transcode.
        if (i.VideoCodec == "hevc") return false;
        return ac && i.Width > 0 && i.Width <= 3840;
    }
}

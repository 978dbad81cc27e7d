using System.Text.RegularExpressions;

namespace Flex;

/// <summary>
/// Where artwork lives under &lt;data&gt;/art: one folder per kind. Older builds saved every image
/// flat in art/, and Scanner.CacheLocalArt still writes flat copies.
/// </summary>
internal static class Art {
    private static readonly string[] KNOWN = { "posters", "backdrops", "fanart", "cast", "seasons", "episodes" };

    public static string Root(string data) => Path.Combine(data, "art");

    public static string DirFor(string kind) => kind switch {
        "poster" => "posters",
        "backdrop" => "backdrops",
        "fanart" => "fanart",
        "cast" => "cast",
        "season" => "seasons",
        _ => kind,
    };

    public static void Ensure(string data, string kind) => Directory.CreateDirectory(Path.Combine(Root(data), DirFor(kind)));

    public static string PathFor(string data, string kind, string file) => Path.Combine(Root(data), DirFor(kind), file);

    public static bool IsKnownDir(string dir) => KNOWN.Contains(dir);

    /// <summary>Only the lower-case hex characters of the ids Auth hands out.</summary>
    public static bool IsSafeUserId(string id) => id != "" && id.All(ch => (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'));

    /// <summary>
    /// The file in the kind's folder, else in flat art/, else in another known folder; "" when
    /// none holds it.
    /// </summary>
    public static string Resolve(string data, string kind, string file) {
        var candidates = new List<string> { PathFor(data, kind, file), Path.Combine(Root(data), file) };
        foreach (var d in KNOWN) candidates.Add(Path.Combine(Root(data), d, file));
        return candidates.FirstOrDefault(File.Exists) ?? "";
    }

    /// <summary>
    /// Moves flat art/ files named *_poster, *_backdrop, *_fanart and *_castN into their kind's
    /// folder, replacing an older copy there. Returns how many moved.
    /// </summary>
    public static long Migrate(string data) {
        string root = Root(data);
        if (!Directory.Exists(root)) return 0;
        long moved = 0;
        foreach (var f in Directory.GetFiles(root)) {
            var m = Regex.Match(Path.GetFileNameWithoutExtension(f), @"_(?:(poster|backdrop|fanart)|cast\d+)$");
            if (!m.Success) continue;
            string kind = m.Groups[1].Success ? m.Groups[1].Value : "cast";
            string dst = PathFor(data, kind, Path.GetFileName(f));
            if (File.Exists(dst) && File.GetLastWriteTimeUtc(dst) > File.GetLastWriteTimeUtc(f)) continue;
            try {
                Ensure(data, kind);
                File.Move(f, dst, true);
                moved++;
            } catch (Exception) { }
        }
        return moved;
    }
}

using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flex;

/// <summary>
/// Server settings, kept as indented JSON in &lt;data&gt;/config.json.
/// </summary>
public class Config {
    public string DataDir = "", WebDir = "";
    public string Name = "Flex Server";
    public string Bind = "local";
    public int Port = 53000;
    public bool AllowUnauthLAN;
    public string PublicURL = "";
    public string TMDBKey = "", TVDBKey = "", OMDbKey = "";
    public string ProviderTermsAccepted = "";
    public long RemoteCapKbps;
    public int MaxConcurrentTranscodes = 2;
    public int TranscodeRetentionHours = 48;
    public bool Scanner = true;
    public string HwAccel = "auto";
    public string AllowedOrigins = "";
    public string MovieAgents = "", ShowAgents = "";
    public string RelayUrl = "", RelayAccount = "", RelaySecret = "";
    public string FfmpegPath = "", FfprobePath = "";
    /// <summary>When set, provider requests for https://host/path go to &lt;MetadataMirror&gt;/host/path.</summary>
    public string MetadataMirror = "";

    // A shipped build bundles a developer key here; these sources carry none.
    private const string BundledTmdbKey = "";

    [JsonIgnore] public string EffectiveTmdbKey => TMDBKey != "" ? TMDBKey : BundledTmdbKey;
    [JsonIgnore] public bool UsingBundledTmdb => TMDBKey == "" && BundledTmdbKey != "";

    private static readonly JsonSerializerOptions OPT = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

    private static string PathIn(string dataDir) => Path.Combine(dataDir, "config.json");

    /// <summary>
    /// The saved settings, or the defaults when the file is missing (written at once so the keys
    /// are there to edit) or unreadable.
    /// </summary>
    public static Config Load(string dataDir) {
        string path = PathIn(dataDir);
        if (!File.Exists(path)) {
            var fresh = new Config { DataDir = dataDir };
            fresh.Save();
            return fresh;
        }
        try {
            var c = JsonSerializer.Deserialize<Config>(File.ReadAllText(path), OPT) ?? new Config();
            c.DataDir = dataDir;
            return c;
        } catch (Exception) {
            return new Config { DataDir = dataDir };
        }
    }

    public void Save() {
        try { File.WriteAllText(PathIn(DataDir), JsonSerializer.Serialize(this, OPT)); } catch (Exception) { }
    }

    /// <summary>
    /// Loopback, private and link-local addresses. Takes a bare address or one with a port
    /// ("127.0.0.1:53000", "[::1]:53000").
    /// </summary>
    public static bool IsLAN(string ip) {
        string s = (ip ?? "").Trim();
        if (s.StartsWith("[")) { int end = s.IndexOf(']'); s = end > 0 ? s.Substring(1, end - 1) : s; }
        else if (!IPAddress.TryParse(s, out _) && s.Count(ch => ch == ':') == 1) s = s.Substring(0, s.IndexOf(':'));
        if (!IPAddress.TryParse(s, out var a)) return false;
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        if (IPAddress.IsLoopback(a)) return true;
        var b = a.GetAddressBytes();
        if (a.AddressFamily == AddressFamily.InterNetwork)
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        return (b[0] & 0xFE) == 0xFC || (b[0] == 0xFE && (b[1] & 0xC0) == 0x80);
    }
}

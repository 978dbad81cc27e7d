using System.Net.Http;
using System.Text;

namespace Flex;

/// <summary>
/// Keeps this server listed with a client relay, so the app can find it. Registers on
/// start, then heartbeats every <see cref="HeartbeatMs"/>.
///
/// Reports the configured PublicURL as our endpoint. If none is configured we still
/// register (so we are at least visible), and publish the address the relay saw us from.
/// </summary>
internal class RelayClient
{
    /// <summary>
    /// A failed heartbeat is retried only on the next tick, so the relay listing can lag a relay
    /// outage by up to a minute.
    /// </summary>
    public const int HeartbeatMs = 60_000;   // ~1 min
    private static readonly HttpClient Http = Make();

    private static HttpClient Make()
    {
        var h = new HttpClient();
        try { h.Timeout = TimeSpan.FromSeconds(5); } catch { }   // never stall shutdown
        return h;
    }

    /// <summary>
    /// Only lastState is guarded here; remembered is read and written on the worker thread alone.
    /// </summary>
    private readonly object _gate = new();   // last* are written by the worker thread and read by the UI thread
    private Config cfg;
    private readonly string pubkey;                 // fingerprint of our signing key, published with each registration
    private Thread? worker;
    private volatile bool stop;
    private string lastState = "";   // "registered" | "rejected <code>" | "unreachable"
    private string remembered = "";

    /// <summary>
    /// A null fingerprint is stored as empty, so the pubkey field is always a JSON string and never
    /// null.
    /// </summary>
    public RelayClient(Config c, string identityFingerprint = "")
    {
        cfg = c;
        pubkey = identityFingerprint ?? "";
    }

    /// <summary>True when the three fields the relay needs are present.</summary>
    public bool Configured =>
        !string.IsNullOrWhiteSpace(cfg.RelayUrl) &&
        !string.IsNullOrWhiteSpace(cfg.RelayAccount) &&
        !string.IsNullOrWhiteSpace(cfg.RelaySecret);

    public void Start()
    {
        // With no relay settings no thread is made, and Stop then finds a null worker and just
        // sets the flag.
        if (!Configured) return;
        worker = new Thread(Loop) { IsBackground = true, Name = "relay" };
        worker.Start();
    }

    public void Stop()
    {
        stop = true;
        // Join waits at most 2 seconds, but the worker can be inside a 60-second sleep, so it is
        // often left running; IsBackground keeps it from holding the process open.
        try { worker?.Join(2000); } catch { }
    }

    private void Loop()
    {
        // Registers at once on start rather than after the first sleep, so the server is listed
        // without a one-minute delay.
        Push();
        while (!stop)
        {
            Thread.Sleep(HeartbeatMs);
            // Checked again after waking so a Stop during the sleep does not send one more
            // registration.
            if (stop) break;
            Push();
        }
    }

    private string Base() => (cfg.RelayUrl ?? "").Trim().TrimEnd('/') is var u && u != ""
        ? (u.StartsWith("http://") || u.StartsWith("https://") ? u : "http://" + u)
        : "";

    /// <summary>POST /register. Also doubles as the heartbeat — re-registering a known account refreshes it.</summary>
    public bool Push()
    {
        // Push is public and can be called from outside the loop, so the configuration is checked
        // here too.
        if (!Configured) return false;
        string baseUrl = Base();
        if (baseUrl == "") return false;
        try
        {
            var endpoint = (cfg.PublicURL ?? "").Trim().TrimEnd('/');
            // The endpoint sent here is the configured PublicURL, or empty when none is set; the
            // relay-observed address is sent separately by RememberEndpoint.
            var body = "{\"accountId\":" + J(cfg.RelayAccount) +
                       ",\"secret\":" + J(cfg.RelaySecret) +
                       ",\"endpoint\":" + J(endpoint) +
                       ",\"pubkey\":" + J(pubkey) + "}";

            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/register");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            // Blocks this thread until the response arrives; the 5-second client timeout bounds
            // the wait and surfaces as an exception handled below.
            using var resp = Http.SendAsync(req).Result;
            string s;
            if (resp.IsSuccessStatusCode)
            {
                // The relay tells us what it sees us as. With no PublicURL set, connecting apps
                // need an address: hand them the observed IP with our port. It may be
                // unreachable from outside — but better than advertising nothing at all.
                var txt = resp.Content.ReadAsStringAsync().Result;
                s = "registered";
                var hint = Extract(txt, "endpointHint");
                // Runs only after a successful registration, so a rejected or failed call never
                // publishes a guessed endpoint.
                RememberEndpoint(hint);
                Log.Info("relay: " + s + " at " + baseUrl + " as " + cfg.RelayAccount);
            }
            else { s = "rejected " + (int)resp.StatusCode; Log.Warn("relay: " + s + " (" + baseUrl + ")"); }
            Note(s);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // The old state is read before it is overwritten so the warning is logged only on the
            // change into unreachable, not on every failed heartbeat.
            var was = State;
            Note("unreachable");
            if (was != "unreachable") Log.Warn("relay: unreachable - " + ex.Message);
            return false;
        }
    }

    /// <summary>With no PublicURL configured, publish the relay-seen IP with our port — once
    /// per distinct value, since the IP is stable and there's no need to repeat it.</summary>
    private void RememberEndpoint(string hint)
    {
        // The relay hint is ignored whenever PublicURL is set, and it is not remembered either, so
        // clearing PublicURL later publishes on the next success.
        if (!string.IsNullOrWhiteSpace(cfg.PublicURL)) return;   // an explicit URL always wins
        var ip = (hint ?? "").Trim();
        if (ip == "") return;
        // A port of zero or below falls back to 53000.
        var port = cfg.Port > 0 ? cfg.Port : 53000;
        var endpoint = (ip.Contains(':') ? ip[..ip.LastIndexOf(':')] : ip) + ":" + port;
        // The endpoint is remembered before the heartbeat is sent, so a failed send is not retried
        // until the hint changes.
        if (endpoint == remembered) return;
        remembered = endpoint;
        Log.Info("relay: endpoint is " + endpoint);
        try
        {
            var baseUrl = Base();
            var hb = "{\"accountId\":" + J(cfg.RelayAccount) +
                     ",\"secret\":" + J(cfg.RelaySecret) +
                     ",\"endpoint\":" + J(endpoint) +
                     ",\"pubkey\":" + J(pubkey) + "}";
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/heartbeat");
            req.Content = new StringContent(hb, Encoding.UTF8, "application/json");
            using var resp = Http.SendAsync(req).Result;
            if (resp.IsSuccessStatusCode) Log.Info("relay: endpoint published");
        }
        catch { /* the next registration will try again */ }
    }

    private void Note(string state) { lock (_gate) lastState = state; }

    /// <summary>Last relay outcome — what the UI reports instead of optimistically claiming connected.</summary>
    public string State { get { lock (_gate) return lastState; } }

    // ---- Minimal JSON by hand. ----

    private static string J(string? s)
    {
        // Null and empty both encode as "".
        if (s == null) s = "";
        var b = new StringBuilder("\"");
        foreach (char c in s)
        {
            // Quote and backslash are escaped, newline becomes \n, and carriage returns and other
            // control characters below 32 are dropped rather than escaped.
            if (c == '"' || c == '\\') { b.Append('\\').Append(c); }
            else if (c == '\n') b.Append("\\n");
            else if (c != '\r' && (c >= 32)) b.Append(c);
        }
        return b.Append('"').ToString();
    }

    /// <summary>Quick string-field pull for the relay's flat responses. Not a general parser.</summary>
    private static string Extract(string json, string key)
    {
        // Matches only "key":"value" with no space after the colon; any other spacing, or a
        // non-string value, gives "".
        var pat = "\"" + key + "\":\"";
        int i = json.IndexOf(pat, StringComparison.Ordinal);
        if (i < 0) return "";
        // The value ends at the next quote, so an escaped quote inside it cuts the value short.
        int s = i + pat.Length, e = json.IndexOf('"', s);
        return e < 0 ? "" : json.Substring(s, e - s);
    }
}

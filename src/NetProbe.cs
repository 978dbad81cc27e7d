using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

namespace Flex;

// Diagnostic self-check: can this server reach out (internet) and be reached (LAN / its own public URL)?
// Run on demand, never at startup - these probes are timed and a dead network should not slow boot.
internal static class NetProbe {
    /// <summary>
    /// One line of the diagnostic report; Error is empty exactly when Ok is true.
    /// </summary>
    public class Row {
        public string Label = "", Detail = "", Error = "";
        public bool Ok;
        public long Ms;
    }

    // The machine's primary LAN IPv4 - the address other devices would use to reach this server.
    private static string LocalIpv4() {
        // Returns an empty string when no usable IPv4 address exists or lookup throws; callers
        // treat that as "no LAN address".
        try {
            string fallback = "";
            foreach (var ip in Dns.GetHostAddresses(Dns.GetHostName())) {
                if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
                string s = ip.ToString();
                if (s.StartsWith("127.")) continue;
                if (Config.IsLAN(s)) return s; // prefer a genuine private address
                // The first non-loopback address that is not private is kept only in case no
                // private address turns up.
                if (fallback == "") fallback = s;
            }
            return fallback;
        } catch (Exception) { return ""; }
    }

    // Time a probe and capture its failure mode. Returns how long it took either way.
    private static Row Timed(string label, string detail, Func<string> probe) {
        var r = new Row { Label = label, Detail = detail };
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try {
            string err = probe();
            r.Ok = err == "";
            r.Error = err;
        } catch (Exception ex) {
            r.Ok = false;
            r.Error = ex.Message;
        }
        sw.Stop();
        r.Ms = sw.ElapsedMilliseconds;
        return r;
    }

    public static string Json(Config cfg) {
        var rows = new List<Row>();

        // Internet (outbound) - can this PC reach TMDB, the metadata + artwork source?
        rows.Add(Timed("Internet (outbound)", "api.themoviedb.org", () => {
            try {
                using var c = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                HttpResponseMessage resp;
                // Without a key the request still runs, so an HTTP error status still proves the
                // host is reachable even though it counts as a failure here.
                if (cfg.EffectiveTmdbKey != "") {
                    var req = new HttpRequestMessage(HttpMethod.Get, "https://api.themoviedb.org/3/configuration");
                    // A JWT key goes in a Bearer header; any other key is passed as the api_key
                    // query parameter.
                    if (Metadata.IsJwt(cfg.EffectiveTmdbKey)) { req.Headers.Add("Authorization", "Bearer " + cfg.EffectiveTmdbKey); req.Headers.Add("accept", "application/json"); }
                    else req.RequestUri = new Uri(req.RequestUri + "?api_key=" + cfg.EffectiveTmdbKey);
                    // Blocking on .Result is acceptable here because the report is built on demand
                    // and each client has its own timeout.
                    resp = c.SendAsync(req).Result;
                } else resp = c.GetAsync("https://api.themoviedb.org/3/configuration").Result;
                return resp.IsSuccessStatusCode ? "" : "HTTP " + (int)resp.StatusCode;
            } catch (Exception ex) { return ex.Message; }
        }));

        // LAN (inbound) - loop back over this machine's LAN address: proves the listener is
        // bound beyond localhost and that the OS firewall is not blocking that port.
        string ip = LocalIpv4();
        // With no LAN address it falls back to loopback, which only shows that the listener
        // answers locally.
        string lanUrl = "http://" + (ip == "" ? "127.0.0.1" : ip) + ":" + cfg.Port + "/";
        rows.Add(Timed("LAN (inbound)", ip == "" ? "no LAN address found" : lanUrl, () => {
            try {
                using var c = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var resp = c.GetAsync(lanUrl).Result;
                return resp.IsSuccessStatusCode ? "" : "HTTP " + (int)resp.StatusCode;
            } catch (Exception ex) { return ex.Message; }
        }));

        // Internet (inbound) - the configured public URL, tested from the outside.
        string pub = (cfg.PublicURL ?? "").Trim();
        // Reported as a failed row, not skipped, so the report always shows all three checks.
        if (pub == "") rows.Add(new Row { Label = "Internet (inbound)", Detail = "no public URL configured", Ok = false, Error = "set a public URL to test outside access" });
        else {
            // A bare host name is assumed to be HTTPS.
            string pubUrl = pub.StartsWith("http") ? pub : "https://" + pub;
            pubUrl = pubUrl.TrimEnd('/') + "/system/info";
            rows.Add(Timed("Internet (inbound)", pubUrl, () => {
                try {
                    using var c = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                    var resp = c.GetAsync(pubUrl).Result;
                    if (!resp.IsSuccessStatusCode) return "HTTP " + (int)resp.StatusCode;
                    // Not just "something answered" - did it answer as a Flex server?
                    return resp.Content.ReadAsStringAsync().Result.Contains("Flex") ? "" : "answered, but not with Flex";
                } catch (Exception ex) { return ex.Message; }
            }));
        }

        // Hand-built JSON; every string goes through Quote, and ok is written as 1 or 0, not as a
        // boolean.
        var sb = new StringBuilder("{\"rows\":[");
        for (int i = 0; i < rows.Count; i++) {
            if (i > 0) sb.Append(',');
            var r = rows[i];
            sb.Append("{\"label\":").Append(Quote(r.Label)).Append(",\"detail\":").Append(Quote(r.Detail))
              .Append(",\"ok\":").Append(r.Ok ? 1 : 0).Append(",\"ms\":").Append(r.Ms)
              .Append(",\"error\":").Append(Quote(r.Error)).Append("}");
        }
        // The LAN IP is empty when none was found.
        sb.Append("],\"lanIp\":").Append(Quote(ip)).Append(",\"port\":").Append(cfg.Port)
          .Append(",\"publicUrl\":").Append(Quote(pub)).Append(",\"bind\":").Append(Quote(cfg.Bind)).Append('}');
        return sb.ToString();
    }

    // Probe strings are often server-generated English sentences (the inbound failure detail),
    // so they must survive as valid JSON; escape quote and backslash, drop stray control bytes.
    private static string Quote(string? s) {
        // A null value becomes "" so the field is always a JSON string.
        s ??= "";
        var sb = new StringBuilder("\"");
        foreach (char ch in s) {
            if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
            else if (ch == '\n') sb.Append("\\n");
            else if (ch >= 32) sb.Append(ch);
        }
        return sb.Append('"').ToString();
    }
}

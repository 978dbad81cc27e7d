using System.Net;
using System.Text;
using System.Text.Json;

namespace Flex;

// Flex's own HTTP API.
internal class HttpApi
{
    private Config cfg; private Store store; private Api api; private Auth auth; private Transcoder? tx;
    private HttpListener? listener; private bool running;
    private System.Threading.Thread? worker;

    public Action? ScanAction;      // Program kicks an async library scan from here
    public Func<string>? RelayState; // Program's relay tunnel state, for /api/relay
    public Action? ShutdownAction;  // Program's graceful stop, backs /api/stop + the Admin page's Stop button
    public string LastStartError = ""; // why Start() last failed, for the status display
    public ServerIdentity? Identity; // Program's key, for /api/identity

    public HttpApi(Config c, Store s, Api a, Auth au)
    { cfg = c; store = s; api = a; auth = au; }
    public void AttachTx(Transcoder t) { tx = t; }

    // How to map the configured Bind to a listen prefix. "local" is the only secure mode
    // and needs no admin rights; anything else attempts LAN access, which only works if an
    // "allow users to bind" urlacl was granted to this account (update.cmd grants it).
    private string BindHost()
    {
        var b = cfg.Bind.Trim().ToLower();
        if (b == "local" || b == "loopback" || b == "localhost") return "127.0.0.1";
        if (b == "*" || b == "all" || b == "0.0.0.0") return "+";   // wildcard
        return b;          // a specific bind address
    }

    public bool Start()
    {
        LastStartError = "";
        // Build the prefixes to try, loopback last as a guaranteed fallback.
        var prefixes = new List<string>();
        var host = BindHost();
        if (host == "+") { prefixes.Add($"http://+:{cfg.Port}/"); prefixes.Add($"http://127.0.0.1:{cfg.Port}/"); }
        else prefixes.Add($"http://{host}:{cfg.Port}/");

        for (int pi = 0; pi < prefixes.Count; pi++) {
            var pref = prefixes[pi];
            // HttpListener on Windows has a habit of failing transiently right after a
            // previous listener was disposed (the old binding hasn't released) and then
            // working on a retry - fresh instance each attempt, few short retries.
            for (int attempt = 1; attempt <= 3; attempt++) {
                listener = new HttpListener();
                listener.Prefixes.Add(pref);
                try {
                    listener.Start(); running = true;
                    worker = new System.Threading.Thread(Process) { IsBackground = true }; worker.Start();
                    Log.Info($"listening on {pref}");
                    if (pref.StartsWith("http://127.0.0.1:") && host == "+")
                        Log.Warn($"LAN bind denied (no URL reservation for this account) - serving loopback only. Run update.cmd as admin or add: netsh http add urlacl url=http://+:{cfg.Port}/ user=<your account>");
                    return true;
                } catch (Exception e) {
                    LastStartError = e.Message;
                    Log.Error($"HTTP start failed on {pref} (attempt {attempt}) - {e.Message}");
                    // A start that fails part-way (a client connecting at that moment) leaves its
                    // socket bound until it is finalized; collect it so the retry can bind.
                    GC.Collect(); GC.WaitForPendingFinalizers();
                    if (attempt < 3) System.Threading.Thread.Sleep(700);
                }
            }
        }
        if (LastStartError.Contains("conflicts with an existing registration"))
            LastStartError += " - another program (or an earlier Flex Server that did not exit) is using port " + cfg.Port;
        return false;
    }
    public void Stop()
    {
        running = false;
        try { listener?.Stop(); } catch (Exception) { }
    }

    private void Process()
    {
        while (running) {
            HttpListenerContext ctx;
            try { ctx = listener!.GetContext(); } catch (Exception) { break; }
            new System.Threading.Thread(() => { string rawUrl = "";
                try { rawUrl = ctx.Request.RawUrl; } catch (Exception) { }
                try { Handle(ctx); }
                catch (Exception e) {
                    Log.Error($"HTTP {rawUrl} failed: {e.GetType().Name} - {e.Message}");
                    try { ctx.Response.StatusCode = 500;
                          var ebytes = Encoding.UTF8.GetBytes("{\"error\":\"server error\"}");
                          ctx.Response.OutputStream.Write(ebytes, 0, ebytes.Length);
                          ctx.Response.OutputStream.Close(); }
                    catch (Exception) {}
                } }) { IsBackground = true }.Start();
        }
    }

    private string ReqPath(HttpListenerRequest req)
    {
        var raw = req.RawUrl; var q = raw.IndexOf('?');
        var p = q >= 0 ? raw.Substring(0, q) : raw;
        return p.ToLower();
    }
    // Pull a query parameter out of the RAW url. HttpListener's Url.Query gets re-encoded
    // (spaces become '+', which nobody percent-decodes back), so search terms came through
    // mangled. RawUrl is the client's real bytes; decode this ourselves.
    private string Q(HttpListenerRequest req, string key)
    {
        var raw = req.RawUrl; var q = raw.IndexOf('?');
        var query = q >= 0 ? raw.Substring(q + 1) : (req.Url?.Query.TrimStart('?') ?? "");
        foreach (var part in query.Split('&')) {
            var eq = part.IndexOf('='); if (eq < 0) continue;
            if (part.Substring(0, eq).ToLower() == key.ToLower())
                return Uri.UnescapeDataString(part.Substring(eq + 1));
        }
        return "";
    }
    private long NumQ(HttpListenerRequest req, string key)
    { try { return long.Parse(Q(req, key)); } catch (Exception) { return 0; } }
    private string ReqIp(HttpListenerRequest req)
    { try { return req.UserHostAddress; } catch (Exception) { return ""; } }

    private string ReadBody(HttpListenerRequest req)
    { try { using var sr = new System.IO.StreamReader(req.InputStream); return sr.ReadToEnd(); } catch (Exception) { return ""; } }
    private JsonDocument? ParseBody(string body) { if (body == "") return null; try { return JsonDocument.Parse(body); } catch (Exception) { return null; } }
    private string Str(JsonDocument? d, string k)
    {
        if (d is null) return "";
        try { var o = JsonX.AsObject(JsonX.RootOf(d)); return o.ContainsKey(k) ? JsonX.AsString(o[k]) : ""; } catch (Exception) { return ""; }
    }
    // Same decode-the-raw-url reasoning as Q(), but for a decimal number
    // (a 0..10 rating filter).
    private double NumQD(HttpListenerRequest req, string key)
    { if (!double.TryParse(Q(req, key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)) return 0; return v; }
    private long NumJ(JsonDocument? d, string k)
    {
        if (d is null) return 0;
        try { var o = JsonX.AsObject(JsonX.RootOf(d)); return o.ContainsKey(k) ? JsonX.GetLong(o[k]) : 0; } catch (Exception) { return 0; }
    }
    private bool HasJ(JsonDocument? d, string k)
    { if (d is null) return false; try { return JsonX.AsObject(JsonX.RootOf(d)).ContainsKey(k); } catch (Exception) { return false; } }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request; var path = ReqPath(req); var ip = ReqIp(req);

        // The marketing site shares the public domain, so the Host header decides
        // whether a request gets the site files.
        var host = (req.Headers["Host"] ?? "").Split(':')[0].Trim().ToLowerInvariant();
        if (host == "media.example" || host == "www.media.example")
            if (ServeSite(ctx, req, path)) return;

        // Token may arrive as ?token= too - FlexApp's <video> and image requests can't set headers
        string token = path.StartsWith("/video/") || path.StartsWith("/thumb/") ? Q(req, "token") : "";
        var authH = req.Headers["Authorization"];
        if (token == "" && authH != null && authH.StartsWith("Bearer ")) token = authH.Substring(7);
        var user = auth.Authenticate(token);
        bool lanOpen = cfg.AllowUnauthLAN && Config.IsLAN(ip);

        if (path == "/") path = "/index.html";

        if (req.HttpMethod == "OPTIONS") {
            if (!string.IsNullOrEmpty(req.Headers["Origin"])) {
                // A browser preflight: only answer it for origins ApplyCors grants -
                // anything else gets the unknown-origin rejection.
                var before = ctx.Response.Headers.Count;
                ApplyCors(ctx);
                if (ctx.Response.Headers.Count == before) { ctx.Response.StatusCode = 403; ctx.Response.OutputStream.Close(); return; }
            }
            ctx.Response.StatusCode = 204; Harden(ctx); ctx.Response.OutputStream.Close(); return;
        }

        if (path == "/auth/login" && req.HttpMethod == "POST") {
            var remoteIp = req.RemoteEndPoint != null ? req.RemoteEndPoint.Address.ToString() : "?";
            if (auth.LoginLocked(remoteIp)) { WriteJson(ctx, "{\"error\":\"too many failures, try again later\"}", 429); return; }
            var b = ParseBody(ReadBody(req));
            var lr = api.Login(Str(b, "user"), Str(b, "password"));
            if (lr.Contains("bad credentials")) auth.LoginFailed(remoteIp); else auth.LoginSucceeded(remoteIp);
            WriteJson(ctx, lr); return;
        }

        // Connection test: served before auth so the app can probe with no token,
        // the same reason /system/info allows that.
        if (path == "/system/bandwidth") {
            // 512 KB of incompressible (already-random) bytes so the app can measure the
            // download path; a proxy that compresses can't shrink them and skew the reading.
            var probeBytes = new byte[512 * 1024];
            new Random(1).NextBytes(probeBytes);   // fixed seed - always the same bytes
            ctx.Response.Headers.Add("Cache-Control", "no-store");
            ctx.Response.OutputStream.Write(probeBytes, 0, probeBytes.Length);
            ctx.Response.OutputStream.Close();
            return;
        }
        if (path == "/system/info") {
            WriteJson(ctx, "{\"server\":\"Flex\",\"api\":1}"); return;
        }

        // Everything below requires a user (or the LAN trust level)
        if (path.StartsWith("/api/") && path != "/api/identity" || path.StartsWith("/video/") || path.StartsWith("/thumb/")
            || (path.StartsWith("/art/") && !path.StartsWith("/art/users/")) || path == "/auth/create") {
            if (user == null && !lanOpen) { WriteJson(ctx, "{\"error\":\"auth required\"}", 401); return; }
        }

        if (path == "/auth/create" && req.HttpMethod == "POST") {
            var b = ParseBody(ReadBody(req));
            WriteJson(ctx, api.CreateLogin(token, Str(b, "name"), Str(b, "password"), Str(b, "pin"))); return;
        }
        if (path == "/api/user") { WriteJson(ctx, api.UserJson(user)); return; }
        if (path == "/api/libraries") { WriteJson(ctx, api.LibrariesJson()); return; }
        if (path == "/api/libraries/add" && req.HttpMethod == "POST") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            var b = ParseBody(ReadBody(req));
            api.AddLibrary(Str(b, "path"), NumJ(b, "type")); // add now, scan async, then watch it
            if (ScanAction != null) new System.Threading.Thread(() => {
                ScanAction();
                if (cfg.Scanner) Scanner.WatchLibraries(store, lib => ScanAction());
            }) { IsBackground = true }.Start();
            WriteJson(ctx, "{\"ok\":1}"); return;
        }
        if (path == "/api/libraries/remove" && req.HttpMethod == "POST") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            var b = ParseBody(ReadBody(req)); api.RemoveLibrary(NumJ(b, "id")); WriteJson(ctx, "{\"ok\":1}"); return;
        }
        if (path == "/api/dialog/folder" && req.HttpMethod == "POST") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            var p = OpenFolderDialog(); // built-in native dialog - blocks until the user picks or cancels
            WriteJson(ctx, p == "" ? "{\"path\":\"\"}" : $"{{\"path\":\"{p.Replace("\\", "\\\\")}\"}}"); return;
        }
        if (path.StartsWith("/api/browse")) {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            WriteJson(ctx, api.BrowseJson(Q(req, "path"))); return;
        }
        if (path.StartsWith("/api/movies")) { WriteJson(ctx, api.MoviesJson(user, Q(req, "q"), NumQ(req, "limit"), NumQ(req, "offset"), Q(req, "watch"), Q(req, "genre"), NumQ(req, "year"), NumQ(req, "minHeight"), NumQD(req, "minRating"))); return; }
        if (path.StartsWith("/api/shows")) { WriteJson(ctx, api.ShowsJson(user, Q(req, "q"), NumQ(req, "limit"), NumQ(req, "offset"), Q(req, "watch"), Q(req, "genre"), NumQ(req, "year"), NumQ(req, "minHeight"), NumQD(req, "minRating"))); return; }
        if (path == "/api/facets") { WriteJson(ctx, api.FacetsJson(user, Q(req, "kind"))); return; }
        if (path.StartsWith("/api/show/")) { WriteJson(ctx, api.ShowJson(user, NumPath(path, 10))); return; }
        if (path.StartsWith("/api/search")) { WriteJson(ctx, api.SearchJson(user, Q(req, "q"))); return; }
        if (path == "/api/continue") { WriteJson(ctx, api.ContinueJson(user)); return; }
        if (path == "/api/play" && req.HttpMethod == "POST") {
            var b = ParseBody(ReadBody(req));
            api.SetPlay(NumJ(b, "id"), NumJ(b, "pos"), NumJ(b, "watched") == 1);
            WriteJson(ctx, "{\"ok\":1}"); return;
        }
        if (path == "/api/scan" && req.HttpMethod == "POST") {
            if (ScanAction != null) new System.Threading.Thread(() => ScanAction()) { IsBackground = true }.Start();
            WriteJson(ctx, "{\"scanning\":1}"); return;
        }
        if (path == "/api/status") { WriteJson(ctx, api.StatusJson()); return; }
        if (path == "/api/identity" && req.HttpMethod == "GET") {
            // Deliberately unauthenticated: a share code must be able to verify this
            // server speaks for its key before the person ever signs in here. The
            // nonce has to be fresh per request, so a recorded reply cannot be replayed
            // later as proof - that freshness is all the challenge is for.
            var nonce = Q(req, "nonce");
            if (Identity is null || nonce.Length < 8 || nonce.Length > 128) { WriteJson(ctx, "{\"error\":\"bad nonce\"}", 400); return; }
            WriteJson(ctx, $"{{\"pub\":\"{Identity.PublicKeyB64}\",\"fingerprint\":\"{Identity.Fingerprint}\",\"sig\":\"{Identity.Sign(nonce)}\"}}");
            return;
        }
        if (path == "/api/match/search") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            WriteJson(ctx, api.MatchSearch(user, Q(req, "q"), NumQ(req, "year"), Q(req, "kind"))); return;
        }
        // Collections, listed per kind for the signed-in user.
        if (path == "/api/collections" && req.HttpMethod == "GET") { WriteJson(ctx, api.CollectionsJson(Q(req, "kind"), user)); return; }
        if (path == "/api/collections" && req.HttpMethod == "POST") {
            var b = ParseBody(ReadBody(req));
            var id = api.CollectionCreate(Str(b, "name"), Str(b, "kind"), user);
            WriteJson(ctx, id > 0 ? $"{{\"id\":{id}}}" : "{\"error\":\"bad input\"}", id > 0 ? 200 : 400); return;
        }
        if (path == "/api/collections/item" && req.HttpMethod == "POST") {
            var b = ParseBody(ReadBody(req));
            var ok = api.CollectionAddItem(NumJ(b, "collectionId"), NumJ(b, "itemId"), user);
            WriteJson(ctx, ok ? "{\"ok\":1}" : "{\"error\":\"not found\"}", ok ? 200 : 404); return;
        }
        if (path == "/api/collections/item" && req.HttpMethod == "DELETE") {
            var b = ParseBody(ReadBody(req));
            var ok = api.CollectionRemoveItem(NumJ(b, "collectionId"), NumJ(b, "itemId"), user);
            WriteJson(ctx, ok ? "{\"ok\":1}" : "{\"error\":\"not found\"}", ok ? 200 : 404); return;
        }
        if (path == "/api/collections/delete" && req.HttpMethod == "POST") {
            var b = ParseBody(ReadBody(req)); api.CollectionDelete(NumJ(b, "id"), user); WriteJson(ctx, "{\"ok\":1}"); return;
        }
        if (path.StartsWith("/api/collections/") && req.HttpMethod == "GET") {
            if (!long.TryParse(path.Substring("/api/collections/".Length), out long cid)) { WriteJson(ctx, "[]"); return; }
            WriteJson(ctx, api.CollectionItemsJson(cid, user)); return;
        }
        // Per-user "play next" queue.
        if (path == "/api/upnext" && req.HttpMethod == "GET") { WriteJson(ctx, api.UpNextJson(user)); return; }
        if (path == "/api/upnext" && req.HttpMethod == "POST") {
            var b = ParseBody(ReadBody(req)); api.UpNextAdd(user, NumJ(b, "id")); WriteJson(ctx, "{\"ok\":1}"); return;
        }
        if (path == "/api/upnext" && req.HttpMethod == "DELETE") {
            var b = ParseBody(ReadBody(req)); api.UpNextRemove(user, NumJ(b, "id")); WriteJson(ctx, "{\"ok\":1}"); return;
        }
        if (path == "/api/edit" && req.HttpMethod == "POST") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            var b = ParseBody(ReadBody(req));
            var ok = api.EditItem(user, NumJ(b, "id"), Str(b, "title"), NumJ(b, "year"), Str(b, "summary"));
            WriteJson(ctx, ok ? "{\"ok\":1}" : "{\"error\":\"not found\"}", ok ? 200 : 404); return;
        }
        if (path.StartsWith("/api/episode/") && path.EndsWith("/next") && req.HttpMethod == "GET") {
            var epid = path.Substring("/api/episode/".Length); epid = epid.Substring(0, epid.Length - "/next".Length);
            if (!long.TryParse(epid, out long id)) { WriteJson(ctx, "{}"); return; }
            WriteJson(ctx, api.NextEpisodeJson(id)); return;
        }
        if (path == "/api/transcoder" && req.HttpMethod == "GET") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            WriteJson(ctx, Hardware.Json(cfg, Q(req, "probe") == "1")); return;
        }
        if (path == "/api/avatar" && req.HttpMethod == "POST") {
            if (user == null) { WriteJson(ctx, "{\"error\":\"sign in required\"}", 401); return; }
            var b = ParseBody(ReadBody(req));
            WriteJson(ctx, api.SetAvatar(user, Str(b, "url"))); return;
        }
        if (path == "/api/relay" && req.HttpMethod == "GET") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            WriteJson(ctx, api.RelayJson(RelayState)); return;
        }
        if (path == "/api/net/probe") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            WriteJson(ctx, NetProbe.Json(cfg)); return;
        }
        if (path == "/api/remote/test" && req.HttpMethod == "POST") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            WriteJson(ctx, api.TestRemote()); return;
        }
        if (path == "/api/autostart" && req.HttpMethod == "GET") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            WriteJson(ctx, Autostart.Json()); return;
        }
        if (path == "/api/autostart" && req.HttpMethod == "POST") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            var b = ParseBody(ReadBody(req));
            var err = Autostart.Set(NumJ(b, "enabled") == 1);
            WriteJson(ctx, err == "" ? Autostart.Json() : "{\"error\":\"" + err.Replace("\"", "'") + "\"}"); return;
        }
        if (path == "/api/agents") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            WriteJson(ctx, api.AgentsJson()); return;
        }
        if (path == "/api/tasks" && req.HttpMethod == "GET") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            WriteJson(ctx, api.TaskListJson()); return;
        }
        if (path == "/api/tasks/run" && req.HttpMethod == "POST") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            var b = ParseBody(ReadBody(req));
            WriteJson(ctx, api.RunTask(user, Str(b, "id"))); return;
        }
        if (path == "/api/logs" && req.HttpMethod == "GET") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            var dir = System.IO.Path.Combine(store.DataDir, "logs");
            if (!System.IO.Directory.Exists(dir)) { WriteJson(ctx, "[]"); return; }
            var files = System.IO.Directory.GetFiles(dir, "flex-*.log");
            Array.Sort(files);
            var sb = new System.Text.StringBuilder("[");
            for (int i = Math.Max(0, files.Length - 7); i < files.Length; i++) {
                if (sb.Length > 1) sb.Append(',');
                sb.Append("{\"name\":" + System.Text.Json.JsonSerializer.Serialize(System.IO.Path.GetFileName(files[i])) + ",\"size\":" + new System.IO.FileInfo(files[i]).Length + "}");
            }
            WriteJson(ctx, sb.Append(']').ToString()); return;
        }
        if (path == "/api/logs/tail" && req.HttpMethod == "GET") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            var name = System.IO.Path.GetFileName(Q(req, "file")); // basename only - no traversal
            var file = System.IO.Path.Combine(store.DataDir, "logs", name);
            if (!System.IO.File.Exists(file)) { WriteJson(ctx, "{\"error\":\"not found\"}", 404); return; }
            var all = System.IO.File.ReadAllLines(file);
            var tail = string.Join("\n", all.Skip(Math.Max(0, all.Length - 200)));
            WriteJson(ctx, System.Text.Json.JsonSerializer.Serialize(tail)); return;
        }
        if (path == "/api/match" && req.HttpMethod == "POST") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            var b = ParseBody(ReadBody(req));
            WriteJson(ctx, api.ApplyMatch(user, NumJ(b, "id"), NumJ(b, "tmdbId"), Str(b, "kind"))); return;
        }
        if (path == "/api/delete" && req.HttpMethod == "POST") {
            if (user == null) { WriteJson(ctx, "{\"error\":\"sign in required\"}", 401); return; }
            var b = ParseBody(ReadBody(req));
            WriteJson(ctx, api.DeleteItem(user, NumJ(b, "id"))); return;
        }
        if (path == "/api/settings" && req.HttpMethod == "GET") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            WriteJson(ctx, api.SettingsJson()); return;
        }
        if (path == "/api/settings" && req.HttpMethod == "POST") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            var b = ParseBody(ReadBody(req));
            var ok = api.UpdateSettings(Str(b, "name"), NumJ(b, "port"), Str(b, "tmdbKey"), Str(b, "tvdbKey"), NumJ(b, "remoteCap"), NumJ(b, "maxTranscodes"), Str(b, "bind"), HasJ(b, "allowUnauth") ? NumJ(b, "allowUnauth") : -1, Str(b, "hwAccel"), Str(b, "allowedOrigins"), Str(b, "publicUrl"), Str(b, "omdbKey"), Str(b, "movieAgents"), Str(b, "showAgents"), Str(b, "relayUrl"), Str(b, "relayAccount"), Str(b, "relaySecret"), HasJ(b, "providerAccepted") ? NumJ(b, "providerAccepted") : -1);
            WriteJson(ctx, ok ? "{\"ok\":1}" : "{\"error\":\"accept the TVDB/OMDb terms before saving those keys\"}", ok ? 200 : 400); return;
        }
        if (path == "/api/users" && req.HttpMethod == "GET") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            WriteJson(ctx, api.UsersJson()); return;
        }
        if (path == "/api/users" && req.HttpMethod == "POST") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            var b = ParseBody(ReadBody(req));
            var u = auth.CreateUser(Str(b, "name"), Str(b, "password"), Str(b, "pin"), NumJ(b, "maxKbps"), NumJ(b, "allowDelete") == 1);
            var uid = u != null ? System.Text.Json.JsonSerializer.Serialize(u.Id) : "";
            WriteJson(ctx, u != null ? $"{{\"id\":{uid}}}" : "{\"error\":\"bad input\"}", u != null ? 200 : 400); return;
        }
        if (path.StartsWith("/api/users/") && req.HttpMethod == "DELETE") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            var uid = path.Substring("/api/users/".Length);
            var u = auth.FindUser(uid); if (u == null) { WriteJson(ctx, "{\"error\":\"not found\"}", 404); return; }
            auth.DeleteUser(u); WriteJson(ctx, "{\"ok\":1}"); return;
        }
        if (path.StartsWith("/api/users/") && req.HttpMethod == "PUT") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            var uid = path.Substring("/api/users/".Length);
            var u = auth.FindUser(uid); if (u == null) { WriteJson(ctx, "{\"error\":\"not found\"}", 404); return; }
            var b = ParseBody(ReadBody(req));
            var nm = Str(b, "name"); if (nm != "") u.Name = nm;
            var kb = HasJ(b, "maxKbps") ? NumJ(b, "maxKbps") : -1; if (kb >= 0) u.MaxBitrateKbps = kb;
            var ad = HasJ(b, "allowDelete") ? NumJ(b, "allowDelete") : -1; if (ad >= 0) u.AllowDelete = ad == 1;
            var pin = Str(b, "pin"); if (pin != "") auth.SetPin(u, pin);
            store.Save(); WriteJson(ctx, "{\"ok\":1}"); return;
        }
        if (path == "/api/stop" && req.HttpMethod == "POST") {
            if (user == null || user.Role != Role.Admin) { WriteJson(ctx, "{\"error\":\"admin only\"}", 403); return; }
            WriteJson(ctx, "{\"stopping\":1}");
            if (ShutdownAction != null) new System.Threading.Thread(() => ShutdownAction()) { IsBackground = true }.Start();
            return;
        }
        if (path.StartsWith("/video/")) {
            var parts = path.TrimStart('/').Split('/'); // video/{id}/master.m3u8 | video/{id}/{rung}/index.m3u8 | .../seg_N.ts
            if (parts.Length >= 3) {
                long.TryParse(parts[1], out long vid); // an unparsable id counts as 0
                if (parts.Length == 3 && parts[2] == "master.m3u8") {
                    var m = api.Master(user, vid); if (m == "") { WriteJson(ctx, "{\"error\":\"no variants\"}", 404); return; }
                    WriteText(ctx, m, "application/vnd.apple.mpegurl"); return;
                }
                if (parts.Length == 4 && tx != null) {
                    var file = TranscodeFile(vid, parts[2], parts[3]);
                    if (file != "") { WriteFile(ctx, file); return; }
                    WriteJson(ctx, "{\"error\":\"not ready\"}", 404); return;
                }
            }
            WriteJson(ctx, "{\"error\":\"bad video path\"}", 400); return;
        }
        if (path.StartsWith("/thumb/")) {
            // /thumb/{id}/{ms} - one jpg frame out of a title, for the player's seek preview
            var parts = path.TrimStart('/').Split('/');
            if (parts.Length == 3 && long.TryParse(parts[1], out long tid) && long.TryParse(parts[2], out long ms)) {
                var item = store.FindMovie(tid) as MediaBase ?? store.FindEpisode(tid);
                if (item != null) {
                    var jpg = Sprite.FrameAt(cfg, store.DataDir, item.FilePath, tid, ms / 1000);
                    if (jpg != "") { ctx.Response.Headers.Add("Cache-Control", "public, max-age=86400"); WriteFile(ctx, jpg); return; }
                }
            }
            WriteJson(ctx, "{\"error\":\"no frame\"}", 404); return;
        }
        if (path.StartsWith("/art/")) {
            var rest = path.Substring(5).Replace('\\', '/').Split('/');
            string dir, file;
            if (rest.Length == 1) { dir = ""; file = rest[0]; }
            else if (rest.Length == 2) { dir = rest[0]; file = rest[1]; }
            else if (rest.Length == 3 && rest[0] == "users") { dir = $"users/{rest[1]}"; file = rest[2]; }
            else { WriteJson(ctx, "{\"error\":\"bad\"}", 400); return; }
            if (file == "" || file.Contains("..") || dir.Contains("..")) { WriteJson(ctx, "{\"error\":\"bad\"}", 400); return; }
            // only allow known art subfolders and safe per-user folders
            var allowed = (dir == "" || Art.IsKnownDir(dir) || (dir.StartsWith("users/", StringComparison.OrdinalIgnoreCase) && Art.IsSafeUserId(dir.Substring(6))));
            if (dir != "" && !allowed) { WriteJson(ctx, "{\"error\":\"forbidden\"}", 403); return; }
            var parent = System.IO.Path.GetFullPath(Art.Root(store.DataDir)) + System.IO.Path.DirectorySeparatorChar;
            string full;
            if (dir != "") {
                full = System.IO.Path.GetFullPath(System.IO.Path.Combine(store.DataDir, "art", dir, file));
                // falls back to the same file name in the art folder itself
                if (!System.IO.File.Exists(full)) { var fb = System.IO.Path.GetFullPath(System.IO.Path.Combine(store.DataDir, "art", file)); if (System.IO.File.Exists(fb)) full = fb; }
            } else {
                full = System.IO.Path.GetFullPath(System.IO.Path.Combine(store.DataDir, "art", file));
            }
            if (!full.StartsWith(parent, StringComparison.OrdinalIgnoreCase)) { WriteJson(ctx, "{\"error\":\"forbidden\"}", 403); return; }
            // optional resize: /art/{file}?w=240
            var w = NumQ(req, "w");
            if (w > 0) {
                var th = Thumbs.Get(store.DataDir, System.IO.Path.GetRelativePath(parent, full), (int)w);
                if (th != "") { ctx.Response.Headers.Add("Cache-Control", "public, max-age=86400"); WriteFile(ctx, th); return; }
            }
            WriteFile(ctx, full); return;
        }
        // Static UI in the assets folder is served publicly
        var staticBody = StaticFile(path);
        if (staticBody != "") { WriteFile(ctx, staticBody); return; }
        // anything else: a real 404, not a 200 that just exists to say "missing"
        WriteJson(ctx, "{\"error\":\"not found\"}", 404);
    }

    private long NumPath(string s, int start) { try { return long.Parse(s.Substring(start)); } catch (Exception) { return 0; } }

    // "sub.vtt" is a subtitle track (extracted by Transcoder), not an .ts segment - routed here
    // separately so the .ts parse below only ever deals with real segment filenames.
    private string TranscodeFile(long id, string rung, string file)
    {
        if (file == "index.m3u8") { var pl = tx!.Playlist(id, rung); return System.IO.File.Exists(pl) ? pl : ""; }
        if (file == "sub.vtt") { var f = System.IO.Path.Combine(cfg.DataDir, "transcode", id.ToString(), rung, "sub.vtt"); return System.IO.File.Exists(f) ? f : ""; }
        if (!file.StartsWith("seg_") || !file.EndsWith(".ts")) return "";
        var num = file.Substring(4, file.Length - 7);
        if (num == "") return "";
        try { return tx!.Segment(id, rung, long.Parse(num)); } catch (Exception) { return ""; }
    }

    // Maps a request path to a file inside the web assets folder only (read-only,
    // can't touch the library). "" = not a static file we serve.
    private string StaticFile(string path)
    {
        var wd = cfg.WebDir;
        if (wd == "" || !System.IO.Directory.Exists(wd)) return "";
        if (path != "/index.html" && !path.StartsWith("/app/")) return "";
        var rel = path == "/index.html" ? "index.html" : path.Substring(5); // strip "/app/"
        var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(wd, rel));
        var root = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(wd)) + System.IO.Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.Ordinal) || !System.IO.File.Exists(full)) return "";
        return full;
    }

    // Echo back an allowlisted browser Origin - no wildcard, so an arbitrary page elsewhere on
    // the LAN can't drive this API with a stolen token. Native clients send no Origin header, so
    // nothing there needs a CORS grant.
    // "app://-" is what an Electron shell sends as its Origin (a custom privileged scheme with
    // no host); that and the "null" origin of a local page are granted as well.
    private void ApplyCors(HttpListenerContext ctx)
    {
        var origin = ctx.Request.Headers["Origin"];
        if (string.IsNullOrEmpty(origin)) return; // same-origin / native: no grant, browsers don't need one
        var allow = (cfg.AllowedOrigins ?? "").Split(',');
        bool trustedLocalWeb = origin == "null" || origin.StartsWith("app://", StringComparison.OrdinalIgnoreCase);
        foreach (var a in allow) {
            var o = a.Trim(); if (o == "") continue;
            if (string.Equals(o, origin, StringComparison.OrdinalIgnoreCase) || (trustedLocalWeb && o == "*")) {
                ctx.Response.Headers.Add("Access-Control-Allow-Origin", origin);
                ctx.Response.Headers.Add("Vary", "Origin");
                ctx.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Content-Type");
                ctx.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
                return;
            }
        }
        // An unallowlisted browser origin (arbitrary page on the LAN) gets no grant at all -
        // only the local app shell does - so the browser never lets that script read the response.
        if (trustedLocalWeb) {
            ctx.Response.Headers.Add("Access-Control-Allow-Origin", origin);
            ctx.Response.Headers.Add("Vary", "Origin");
            ctx.Response.Headers.Add("Access-Control-Allow-Headers", "Authorization, Content-Type");
            ctx.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
        }
    }

    // Tell browsers NOT to sniff content types, referrer policy, clickjacking. A media server
    // has no reason to be framed by other sites.
    private static void Harden(HttpListenerContext ctx)
    {
        var h = ctx.Response.Headers;
        h.Add("X-Content-Type-Options", "nosniff");
        h.Add("Referrer-Policy", "no-referrer");
        h.Add("X-Frame-Options", "SAMEORIGIN");
        h.Add("Permissions-Policy", "geolocation=(), microphone=(), camera=()");
    }

    // Public website slot. ONLY authored site files are served from disk, never
    // arbitrary server files: website/* and downloads/*. Everything else falls through so a bad
    // path can't read the library or data folder.
    private bool ServeSite(HttpListenerContext ctx, HttpListenerRequest req, string path)
    {
        if (req.HttpMethod != "GET" && req.HttpMethod != "HEAD") return false;
        var rel = (path ?? "").TrimStart('/');
        if (rel == "") rel = "index.html";
        if (rel.Contains("..") || rel.Contains('\\') || rel.Contains(':')) return false;
        string full;
        if (rel.StartsWith("downloads/", StringComparison.OrdinalIgnoreCase)) {
            full = System.IO.Path.Combine(store.DataDir, "downloads",
                rel.Substring("downloads/".Length).Replace('/', System.IO.Path.DirectorySeparatorChar));
        } else {
            full = System.IO.Path.Combine(store.DataDir, "website", rel.Replace('/', System.IO.Path.DirectorySeparatorChar));
        }
        if (!System.IO.File.Exists(full)) return false;
        WriteFile(ctx, full);
        return true;
    }

    private void WriteJson(HttpListenerContext ctx, string json, int code = 200)
    {
        ctx.Response.StatusCode = code; ctx.Response.ContentType = "application/json"; Harden(ctx); ApplyCors(ctx);
        var b = Encoding.UTF8.GetBytes(json);
        ctx.Response.OutputStream.Write(b, 0, b.Length);
        ctx.Response.OutputStream.Close();
    }
    private void WriteText(HttpListenerContext ctx, string txt, string mime)
    {
        ctx.Response.ContentType = mime; ctx.Response.Headers.Add("Cache-Control", "no-store"); Harden(ctx);
        var b = Encoding.UTF8.GetBytes(txt);
        ctx.Response.OutputStream.Write(b, 0, b.Length);
        ctx.Response.OutputStream.Close();
    }
    private void WriteFile(HttpListenerContext ctx, string file)
    {
        if (file == "" || !System.IO.File.Exists(file)) { WriteJson(ctx, "{\"error\":\"missing\"}", 404); return; }
        var ext = System.IO.Path.GetExtension(file).ToLower();
        string mime = ext == ".m3u8" ? "application/vnd.apple.mpegurl"
            : ext == ".ts" ? "video/mp2t" : ext == ".jpg" || ext == ".jpeg" ? "image/jpeg"
            : ext == ".png" ? "image/png" : ext == ".css" ? "text/css" : ext == ".js" ? "application/javascript"
            : ext == ".vtt" ? "text/vtt" : ext == ".html" ? "text/html; charset=utf-8" : "application/octet-stream";
        ctx.Response.ContentType = mime; Harden(ctx); if (ext == ".ts" || ext == ".m3u8") ctx.Response.Headers.Add("Cache-Control", "no-store");
        using (var f = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            try { f.CopyTo(ctx.Response.OutputStream); } catch (Exception) { }
        ctx.Response.OutputStream.Close();
    }

    // Real native Windows folder picker - runs on its own STA thread and waits up to
    // 30 seconds for the user to pick or cancel. Returns "" on cancel.
    private static string OpenFolderDialog()
    {
        string result = "";
#if WINDOWS
        var t = new System.Threading.Thread(() => {
            try {
                var dlg = new System.Windows.Forms.FolderBrowserDialog {
                    Description = "Select media library folder",
                    ShowNewFolderButton = true,
                    UseDescriptionForTitle = true,
                    AutoUpgradeEnabled = true   // visual styles for a familiar Windows look
                };
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) result = dlg.SelectedPath;
            } catch (Exception) { }
        });
        t.SetApartmentState(System.Threading.ApartmentState.STA);
        t.Start(); t.Join(30000);
#endif
        return result;
    }
}

// Stand-in for the outside servers Flex Server calls: TMDB's API and image host, OMDb, TheTVDB's
// API and artwork host, and the relay. One HttpListener on 127.0.0.1 answers for all of them, the
// host name being the first path segment (the program's MetadataMirror setting sends
// https://<host>/<path> to http://127.0.0.1:<port>/<host>/<path>). Answers come from catalog.json.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 8099;
var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")))!;
var movies = catalog["movies"]!.AsArray().Select(m => m!).ToList();
var shows = catalog["shows"]!.AsArray().Select(s => s!).ToList();
var tvdbTokens = new HashSet<string>();
var relayEndpoints = new Dictionary<string, (string endpoint, string pubkey)>();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"stubs listening on http://127.0.0.1:{port}/");
while (true) {
    var ctx = listener.GetContext();
    ThreadPool.QueueUserWorkItem(_ => {
        try { Handle(ctx); } catch (Exception e) { Reply(ctx, 500, new JsonObject { ["error"] = e.Message }); }
    });
}

void Handle(HttpListenerContext ctx) {
    var req = ctx.Request;
    var parts = req.Url!.AbsolutePath.Trim('/').Split('/');
    string host = parts[0];
    var rest = parts.Skip(1).ToArray();
    string body = new StreamReader(req.InputStream).ReadToEnd();
    switch (host) {
        case "api.themoviedb.org": Tmdb(ctx, rest.Skip(1).ToArray()); break;
        case "image.tmdb.org": Image(ctx, "/" + rest.Last(), ImagePaths()); break;
        case "artworks.thetvdb.com": Image(ctx, "/" + string.Join('/', rest), shows.SelectMany(s => s["tvdb_art"]!.AsArray().Select(a => (string)a!)).ToHashSet()); break;
        case "www.omdbapi.com": Omdb(ctx); break;
        case "api4.thetvdb.com": Tvdb(ctx, rest.Skip(1).ToArray(), body); break;
        case "relay": Relay(ctx, rest, body); break;
        default: Reply(ctx, 404, new JsonObject { ["error"] = "unknown host " + host }); break;
    }
}

// ---- TMDB v3: api_key in the query or a Bearer key ----
void Tmdb(HttpListenerContext ctx, string[] p) {
    var q = ctx.Request.QueryString;
    // Any non-empty api_key or any Bearer header passes here. Real TMDB checks the key and answers
    // 401 with status_code 7 for an invalid one.
    if (string.IsNullOrEmpty(q["api_key"]) && !(ctx.Request.Headers["Authorization"] ?? "").StartsWith("Bearer ")) {
        Reply(ctx, 401, new JsonObject { ["status_code"] = 7, ["status_message"] = "Invalid API key: You must be granted a valid key." });
        return;
    }
    JsonNode? res = null;
    if (p.Length == 2 && p[0] == "search" && p[1] == "movie")
        res = Results(movies.Where(m => SharesWord(m["title"]!, q["query"]) && (q["year"] == null || Str(m, "release_date").StartsWith(q["year"]!))).Select(MovieJson));
    else if (p.Length == 2 && p[0] == "search" && p[1] == "tv")
        res = Results(shows.Where(s => SharesWord(s["name"]!, q["query"])).Select(ShowJson));
    else if (p.Length >= 2 && p[0] == "movie" && Find(movies, p[1]) is JsonNode m)
        res = p.Length == 2 ? Detail(MovieJson(m), m) : p[2] == "credits" ? Credits(m) : null;
    else if (p.Length >= 2 && p[0] == "tv" && Find(shows, p[1]) is JsonNode s) {
        if (p.Length == 2) { res = Detail(ShowJson(s), s); res["networks"] = new JsonArray(s["networks"]!.AsArray().Select(n => (JsonNode)new JsonObject { ["name"] = (string)n! }).ToArray()); }
        else if (p[2] == "credits") res = Credits(s);
        else if (p.Length == 4 && p[2] == "season" && s["seasons"]!.AsArray().FirstOrDefault(x => x!["season_number"]!.ToString() == p[3]) is JsonNode season)
            res = season.DeepClone();
    }
    if (res == null) Reply(ctx, 404, new JsonObject { ["status_code"] = 34, ["status_message"] = "The resource you requested could not be found." });
    else Reply(ctx, 200, res);
}

JsonObject MovieJson(JsonNode m) => Pick(m, "id", "title", "release_date", "overview", "vote_average", "poster_path", "backdrop_path");
JsonObject ShowJson(JsonNode s) => Pick(s, "id", "name", "first_air_date", "overview", "vote_average", "poster_path", "backdrop_path");
JsonObject Results(IEnumerable<JsonObject> list) => new JsonObject { ["page"] = 1, ["results"] = new JsonArray(list.ToArray<JsonNode>()) };
JsonObject Credits(JsonNode item) => new JsonObject { ["id"] = item["id"]!.DeepClone(), ["cast"] = item["cast"]!.DeepClone() };

JsonObject Detail(JsonObject o, JsonNode item) {
    foreach (var k in new[] { "runtime", "tagline" }) if (item[k] != null) o[k] = item[k]!.DeepClone();
    // Genre ids here are positions in the catalog list (1, 2, …). Real TMDB gives each genre a
    // fixed id whatever its position.
    o["genres"] = new JsonArray(item["genres"]!.AsArray().Select((g, i) => (JsonNode)new JsonObject { ["id"] = i + 1, ["name"] = (string)g! }).ToArray());
    return o;
}

HashSet<string> ImagePaths() {
    var set = new HashSet<string>();
    void Walk(JsonNode? n) {
        if (n is JsonObject o) foreach (var kv in o) { if (kv.Key.EndsWith("_path") && kv.Value is JsonValue v && (string)v! != "") set.Add((string)v!); else Walk(kv.Value); }
        else if (n is JsonArray a) foreach (var x in a) Walk(x);
    }
    Walk(catalog);
    return set;
}

// A blank placeholder for every image the catalog names.
void Image(HttpListenerContext ctx, string file, HashSet<string> known) {
    if (!known.Contains(file)) { Reply(ctx, 404, new JsonObject { ["error"] = "no such image" }); return; }
    ctx.Response.ContentType = "image/bmp";
    var b = Bitmap(32, 48);
    ctx.Response.OutputStream.Write(b, 0, b.Length);
    ctx.Response.OutputStream.Close();
}

// ---- OMDb: apikey, t (title) and y (year) ----
void Omdb(HttpListenerContext ctx) {
    var q = ctx.Request.QueryString;
    // Any non-empty apikey is accepted. Real OMDb rejects an unknown key with an "Invalid API
    // key!" error.
    if (string.IsNullOrEmpty(q["apikey"])) { Reply(ctx, 401, new JsonObject { ["Response"] = "False", ["Error"] = "No API key provided." }); return; }
    var m = movies.FirstOrDefault(x => x["imdbRating"] != null && string.Equals(Str(x, "title"), q["t"], StringComparison.OrdinalIgnoreCase)
        && (q["y"] == null || Str(x, "release_date").StartsWith(q["y"]!)));
    if (m == null) { Reply(ctx, 200, new JsonObject { ["Response"] = "False", ["Error"] = "Movie not found!" }); return; }
    Reply(ctx, 200, new JsonObject {
        ["Title"] = Str(m, "title"), ["Year"] = Str(m, "release_date")[..4], ["Runtime"] = m["runtime"] + " min",
        ["Plot"] = Str(m, "plot"), ["imdbRating"] = Str(m, "imdbRating"), ["Response"] = "True" });
}

// ---- TheTVDB v4: login for a token, then Bearer ----
void Tvdb(HttpListenerContext ctx, string[] p, string body) {
    if (p.Length == 1 && p[0] == "login" && ctx.Request.HttpMethod == "POST") {
        // Any non-empty apiKey earns a token. Real TheTVDB login rejects a key it does not know.
        var key = JsonNode.Parse(body == "" ? "{}" : body)?["apiKey"]?.ToString() ?? "";
        if (key == "") { Reply(ctx, 401, new JsonObject { ["status"] = "failure", ["message"] = "apiKey required" }); return; }
        var token = Guid.NewGuid().ToString("N");
        lock (tvdbTokens) tvdbTokens.Add(token);
        Reply(ctx, 200, new JsonObject { ["status"] = "success", ["token"] = token });
        return;
    }
    var auth = ctx.Request.Headers["Authorization"] ?? "";
    bool ok; lock (tvdbTokens) ok = auth.StartsWith("Bearer ") && tvdbTokens.Contains(auth[7..]);
    if (!ok) { Reply(ctx, 401, new JsonObject { ["status"] = "failure", ["message"] = "Unauthorized" }); return; }
    var byTvdb = (string id) => shows.FirstOrDefault(s => Str(s, "tvdb_id") == id);
    if (p.Length == 1 && p[0] == "search") {
        var hits = shows.Where(s => SharesWord(s["name"]!, ctx.Request.QueryString["query"]))
            .Select(s => (JsonNode)new JsonObject { ["tvdb_id"] = Str(s, "tvdb_id"), ["id"] = "series-" + Str(s, "tvdb_id"), ["name"] = Str(s, "name"), ["year"] = Str(s, "first_air_date")[..4], ["type"] = "series" });
        Reply(ctx, 200, new JsonObject { ["status"] = "success", ["data"] = new JsonArray(hits.ToArray()) });
    } else if (p.Length == 2 && p[0] == "series" && byTvdb(p[1]) is JsonNode s) {
        Reply(ctx, 200, new JsonObject { ["id"] = long.Parse(p[1]), ["name"] = Str(s, "name"), ["overview"] = Str(s, "tvdb_overview"), ["year"] = Str(s, "first_air_date")[..4] });
    } else if (p.Length == 3 && p[0] == "series" && p[2] == "art" && byTvdb(p[1]) is JsonNode a) {
        var type = ctx.Request.QueryString["type"];
        var art = type == null || type == "10" ? a["tvdb_art"]!.AsArray().Select(x => (JsonNode)new JsonObject { ["image"] = (string)x!, ["type"] = 10 }).ToArray() : Array.Empty<JsonNode>();
        Reply(ctx, 200, new JsonObject { ["status"] = "success", ["data"] = new JsonArray(art) });
    } else Reply(ctx, 404, new JsonObject { ["status"] = "failure", ["message"] = "not found" });
}

// ---- The relay: register and heartbeat for the catalog's accounts ----
void Relay(HttpListenerContext ctx, string[] p, string body) {
    if (ctx.Request.HttpMethod != "POST" || p.Length != 1 || (p[0] != "register" && p[0] != "heartbeat")) { Reply(ctx, 404, new JsonObject { ["error"] = "not found" }); return; }
    var b = JsonNode.Parse(body == "" ? "{}" : body)!;
    string account = b["accountId"]?.ToString() ?? "", secret = b["secret"]?.ToString() ?? "";
    if (!catalog["relay"]!.AsArray().Any(a => Str(a!, "accountId") == account && Str(a!, "secret") == secret)) { Reply(ctx, 403, new JsonObject { ["error"] = "unknown account or secret" }); return; }
    lock (relayEndpoints) relayEndpoints[account] = (b["endpoint"]?.ToString() ?? "", b["pubkey"]?.ToString() ?? "");
    Reply(ctx, 200, new JsonObject { ["ok"] = 1, ["endpointHint"] = ctx.Request.RemoteEndPoint.Address.ToString() });
}

// ---- helpers ----
static string Str(JsonNode n, string k) => n[k]?.ToString() ?? "";

static JsonObject Pick(JsonNode n, params string[] keys) {
    var o = new JsonObject();
    foreach (var k in keys) o[k] = n[k]?.DeepClone();
    return o;
}

static JsonNode? Find(List<JsonNode> list, string id) => list.FirstOrDefault(x => x["id"]!.ToString() == id);

static HashSet<string> Words(string? s) =>
    new string((s ?? "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray()).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();

static bool SharesWord(JsonNode title, string? query) => Words(title.ToString()).Overlaps(Words(query));

static void Reply(HttpListenerContext ctx, int code, JsonNode body) {
    var b = Encoding.UTF8.GetBytes(body.ToJsonString());
    ctx.Response.StatusCode = code;
    ctx.Response.ContentType = "application/json";
    ctx.Response.OutputStream.Write(b, 0, b.Length);
    ctx.Response.OutputStream.Close();
}

// An uncompressed 24-bit grey BMP.
static byte[] Bitmap(int w, int h) {
    int row = (w * 3 + 3) / 4 * 4, size = 54 + row * h;
    var b = new byte[size];
    b[0] = (byte)'B'; b[1] = (byte)'M';
    BitConverter.GetBytes(size).CopyTo(b, 2);
    BitConverter.GetBytes(54).CopyTo(b, 10);
    BitConverter.GetBytes(40).CopyTo(b, 14);
    BitConverter.GetBytes(w).CopyTo(b, 18);
    BitConverter.GetBytes(h).CopyTo(b, 22);
    BitConverter.GetBytes((short)1).CopyTo(b, 26);
    BitConverter.GetBytes((short)24).CopyTo(b, 28);
    BitConverter.GetBytes(row * h).CopyTo(b, 34);
    for (int i = 54; i < size; i++) b[i] = 0x80;
    return b;
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Flex;

// Matches items against metadata REST APIs (TMDB, OMDb, TVDB) and local sidecar
// files. Uses the API keys from the current config.
internal sealed class Metadata
{
    private readonly Config cfg;
    private readonly Store store;
    private readonly HttpClient http;
    private string tvdbToken = "", tvdbTokenAt = "";   // TVDB v4 logs in per day
    public Metadata(Config cfg, Store store)
    {
        this.cfg = cfg; this.store = store;
        http = cfg.MetadataMirror != "" ? new HttpClient(new MirrorHandler(cfg.MetadataMirror)) : new HttpClient();
        try { http.Timeout = TimeSpan.FromSeconds(20); } catch { }
    }

    // Sends each https://<host>/<path> request to <mirror>/<host>/<path> instead, so the provider
    // URLs below stay as written.
    private sealed class MirrorHandler : DelegatingHandler
    {
        private readonly string mirror;
        public MirrorHandler(string mirror) : base(new HttpClientHandler()) { this.mirror = mirror.TrimEnd('/'); }
        protected override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, System.Threading.CancellationToken ct)
        {
            var u = req.RequestUri!;
            if (u.Scheme == "https") req.RequestUri = new Uri(mirror + "/" + u.Host + u.PathAndQuery);
            return base.SendAsync(req, ct);
        }
    }

    // A rescan usually adds a few files to a huge library. Matching the whole
    // library every time that ran made Rescan slower and slower. When the scan
    // tells us which items it touched, only those are matched; a full pass runs
    // at startup and from the admin Refresh button, which is the right time for it.
    public long MatchLibrary(Library lib, HashSet<long> onlyIds = null)
    {
        bool Wants(long id) => onlyIds == null || onlyIds.Contains(id);
        long n = 0;
        Log.Info("match: START library " + lib.Id + " (" + lib.Name + ")"
            + (onlyIds == null ? " full pass" : " touched=" + onlyIds.Count));
        foreach (var m in store.Movies)
        {
            // Already-matched items are skipped, so only a manual re-match through
            // ApplyMovieByTmdbId refreshes them.
            if (m.LibraryId != lib.Id || m.Deleted || m.State == MatchState.Matched || !Wants(m.Id)) continue;
            // Parse the filename so TMDB searches for the real title, not the raw
            // 'michael.jackson-thriller.3d.timax.iso' the local fallback leaves behind.
            if (m.FilePath != "")
            {
                var p = TitleParser.Parse(m.FilePath, LibraryType.Movies);
                // The parsed title overwrites the stored one on every pass for an unmatched movie,
                // but a year is only filled when none is set.
                if (p.Title != "") { m.Title = p.Title; m.SortTitle = p.Title; }
                if (p.Year > 0 && m.Year == 0) m.Year = p.Year;
            }
            var before = m.State;
            if (MatchMovie(m)) n++;
            if (before != m.State) Log.Info("match: movie " + m.Id + " '" + m.Title + "' "
                + before + " -> " + m.State + (m.ExternalId != 0 ? " ext=" + m.ExternalId : ""));
        }
        foreach (var s in store.Shows)
        {
            if (s.LibraryId != lib.Id || s.Deleted || s.State == MatchState.Matched || !Wants(s.Id)) continue;
            var before = s.State;
            if (MatchShow(s)) n++;
            if (before != s.State) Log.Info("match: show " + s.Id + " '" + s.Name + "' "
                + before + " -> " + s.State + (s.ExternalId != 0 ? " ext=" + s.ExternalId : ""));
        }
        // Episode titles/overviews + stills for matched shows that lack them.
        foreach (var s in store.Shows)
        {
            // No Matched check here: FillEpisodes itself returns early for shows without an
            // ExternalId.
            if (s.LibraryId != lib.Id || s.Deleted || !Wants(s.Id)) continue;
            FillEpisodes(s);
        }
        // Saved once after all three passes; FillEpisodes also saves per show.
        store.Save();
        Log.Info("match: DONE library " + lib.Id + " matched=" + n);
        return n;
    }

    // MOVIES: try each agent in the movies library's chain, in order.
    // An unmatched item that no chain entry could match becomes low-confidence.
    private bool MatchMovie(MovieItem m)
    {
        foreach (AgentDef a in Agents.For(cfg, true))
        {
            bool ok = a.Kind switch
            {
                "tmdb"  => TryMovie(m),
                "omdb"  => TryOmdb(m),
                "local" => TryLocalMovie(m),
                _ => false,
            };
            if (ok) return true;
        }
        // Only Unmatched is downgraded; any other state set by a failed agent is kept.
        if (m.State == MatchState.Unmatched) m.State = MatchState.LowConfidence;
        return false;
    }

    private bool TryOmdb(MovieItem m)
    {
        if (cfg.OMDbKey == "") return false;
        string enc = Uri.EscapeDataString(m.Title);
        string url = "https://www.omdbapi.com/?apikey=" + cfg.OMDbKey + "&t=" + enc
            + (m.Year > 0 ? "&y=" + m.Year : "");
        var doc = GetDoc(url);
        if (doc == null) return false;
        var o = Obj(doc);
        // OMDb reports 'not found' with HTTP 200 and Response "False", so the status code alone is
        // not enough.
        if (Str(o, "Response") == "False") return false;
        if (double.TryParse(Str(o, "imdbRating"), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double r) && r > 0) m.Rating = r;
        if (m.Overview == "") m.Overview = Str(o, "Plot");
        if (m.RuntimeMs == 0) m.RuntimeMs = ParseRuntime(Str(o, "Runtime"));  // "148 min"
        // Success means at least a rating or a plot arrived; State is not changed to Matched here.
        return m.Rating > 0 || m.Overview != "";
    }

    private static long ParseRuntime(string s)
    {
        var mt = System.Text.RegularExpressions.Regex.Match(s ?? "", @"(\d+)");
        // Takes the first run of digits as minutes: "148 min" gives 148 * 60000 = 8,880,000 ms.
        return mt.Success ? long.Parse(mt.Groups[1].Value) * 60000L : 0;
    }

    // Nothing online knows this release: pull what the files themselves carry —
    // an .nfo next to the video and a poster image — so the card doesn't read
    // "Unmatched · 0 · no overview · no poster".
    // Returns false only when there was nothing to apply.
    private bool TryLocalMovie(MovieItem m)
    {
        if (m.FilePath == "") return false;
        // Overview, poster and year are joined into one string so a single comparison tells
        // whether the sidecars changed anything.
        string before = m.Overview + "|" + m.PosterPath + "|" + m.Year;
        string baseName = Path.ChangeExtension(m.FilePath, null);
        string nfo = baseName + ".nfo";
        if (File.Exists(nfo)) Scanner.ApplyNfo(m, File.ReadAllText(nfo));
        if (m.PosterPath == "")   // sidecar poster beside the video wins
        {
            foreach (string e in new[] { ".jpg", ".png" })
            {
                string p = baseName + e;
                // .jpg is checked before .png, so the first found wins.
                if (File.Exists(p)) { m.PosterPath = p; break; }
            }
        }
        string after = m.Overview + "|" + m.PosterPath + "|" + m.Year;
        // Unlike TryLocalShow, this does not set State to Matched; the item stays as it was, and
        // MatchMovie still returns true.
        return before != after;
    }

    // One search, one pick. Kept apart from TryMovie so the title can be cleaned
    // and searched again.
    private JsonElement SearchMovie(string title, long year)
    {
        var doc = TmdbGet("/search/movie?query=" + Uri.EscapeDataString(title)
            + (year > 0 ? "&year=" + year : ""));
        if (doc == null) return default;
        var results = Try(Obj(doc), "results");
        return !JsonX.IsUndefined(results) ? Pick(JsonX.AsArray(results), title, year) : default;
    }

    private bool TryMovie(MovieItem m)
    {
        string query = m.Title;
        var hit = SearchMovie(m.Title, m.Year);
        if (JsonX.IsUndefined(hit))
        {
            // Repack naming budgets the front of a title: '38. Kingdom Hearts'.
            // Strip a leading run number and look again rather than guessing at a year.
            string stripped = System.Text.RegularExpressions.Regex.Replace(m.Title, @"^\s*\d{1,2}\s*[-_.]?\s*", "");
            // The retry needs at least 3 characters left so a title that is all number does not
            // search for nothing.
            if (stripped != m.Title && stripped.Length >= 3)
            {
                hit = SearchMovie(stripped, m.Year);
                if (!JsonX.IsUndefined(hit))
                { m.Title = stripped; m.SortTitle = stripped;
                  Log.Info("match: stripped leading number from '" + query + "' to '" + stripped + "'"); }
            }
        }
        if (JsonX.IsUndefined(hit)) return false;
        m.ExternalId = Num(hit, "id");
        m.Overview = Str(hit, "overview");
        // Takes the year from the first four characters of a date like "2009-12-15".
        string rel = Str(hit, "release_date"); if (rel.Length >= 4) m.Year = long.Parse(rel.Substring(0, 4));
        m.Rating = DblE(hit, "vote_average");
        Art(hit, "poster_path", "w342", m, "poster");
        Art(hit, "backdrop_path", "w1280", m, "backdrop");
        m.State = MatchState.Matched;
        EnrichMovie(m);
        return true;
    }

    // Detail + credits for a movie we already matched — cast is what the Cast page
    // shows; without it every matched movie had nobody on its Cast tab.
    private void EnrichMovie(MovieItem m)
    {
        var det = TmdbGet("/movie/" + m.ExternalId);
        if (det != null)
        {
            var o = Obj(det);
            if (m.Overview == "") m.Overview = Str(o, "overview");
            // TMDB runtime is in minutes; 148 becomes 8,880,000 ms.
            long rt = Num(o, "runtime"); if (rt > 0) m.RuntimeMs = rt * 60_000;
            if (m.Rating == 0) m.Rating = Dbl(o, "vote_average");
            m.Tagline = Str(o, "tagline");
            string g = Genres(o, "genres"); if (g != "") m.Genre = g;
        }
        LoadCast(m, "/movie/" + m.ExternalId + "/credits");
    }

    private void LoadCast(MediaBase item, string creditsPath)
    {
        var doc = TmdbGet(creditsPath);
        if (doc == null) return;
        var cast = Try(Obj(doc), "cast");
        if (JsonX.IsUndefined(cast)) return;
        var list = new List<CastMember>();
        long n = 0;
        foreach (var c in JsonX.AsArray(cast))
        {
            // Keeps at most 12 cast members; n counts only kept entries, so nameless ones do not
            // use up a slot or a file name.
            if (n >= 12) break;
            string name = Str(c, "name"); if (name == "") continue;
            var cm = new CastMember { Name = name, Character = Str(c, "character"), ProfilePath = "" };
            string prof = Str(c, "profile_path");
            if (prof != "")
            {
                // Portrait files are named by item id and cast position, so a re-match overwrites
                // the previous set.
                string fname = item.Id + "_cast" + n + ".jpg";
                // A failed portrait download still keeps the cast member, with an empty
                // ProfilePath.
                if (SaveArtAs("https://image.tmdb.org/t/p/w185" + prof, fname)) cm.ProfilePath = "/art/" + Flex.Art.DirFor("cast") + "/" + fname;
            }
            list.Add(cm); n++;
        }
        item.Cast = list;
    }

    private static double DblE(JsonElement e, string key)
        => e.ValueKind == JsonValueKind.Object ? Dbl(JsonX.AsObject(e), key) : 0;

    private static double Dbl(IDictionary<string, JsonElement> o, string key)
    {
        try
        {
            if (o == null || !o.ContainsKey(key)) return 0;
            // Numbers are read directly; a string value is parsed with the invariant culture;
            // anything else ends in the catch and gives 0.
            return o[key].ValueKind == JsonValueKind.Number
                ? o[key].GetDouble()
                : (double.TryParse(o[key].GetString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0);
        }
        catch { return 0; }
    }

    // TMDB / TVDB genre objects ([{id,name}]) → joined names for the genre filters.
    private static string Genres(IDictionary<string, JsonElement> o, string key)
    {
        try
        {
            if (o == null || !o.ContainsKey(key)) return "";
            var sb = new StringBuilder();
            foreach (var g in JsonX.AsArray(o[key]))
            {
                // Entries without a name are skipped, and names are joined with ';'.
                string name = JsonX.AsObject(g).ContainsKey("name") ? JsonX.AsObject(g)["name"].GetString() : "";
                if (name == "") continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(name);
            }
            return sb.ToString();
        }
        catch { return ""; }
    }

    // Small (w185) cast portraits, saved under the cast art folder.
    private bool SaveArtAs(string url, string fileName)
    {
        try
        {
            var resp = http.SendAsync(new HttpRequestMessage(HttpMethod.Get, url)).Result;
            if (!resp.IsSuccessStatusCode) return false;
            byte[] img = resp.Content.ReadAsByteArrayAsync().Result;
            // Bodies under 128 bytes are rejected as not being a real image.
            if (img.Length < 128) return false;
            Flex.Art.Ensure(cfg.DataDir, "cast");
            File.WriteAllBytes(Flex.Art.PathFor(cfg.DataDir, "cast", fileName), img);
            System.Threading.Thread.Sleep(120);   // be polite to TMDB image CDN
            return true;
        }
        catch { return false; }
    }

    // Apply TMDB detail for one movie + save art. Returns true on success; sets State=Matched.
    public bool ApplyMovieByTmdbId(MovieItem m, long tmdbId)
    {
        var doc = TmdbGet("/movie/" + tmdbId);
        if (doc == null) return false;
        var o = Obj(doc);
        m.ExternalId = tmdbId;
        string tit = Str(o, "title"); if (tit != "") { m.Title = tit; m.SortTitle = tit; }
        m.Overview = Str(o, "overview");
        string rel = Str(o, "release_date"); if (rel.Length >= 4) m.Year = long.Parse(rel.Substring(0, 4));
        long rt = Num(o, "runtime"); if (rt > 0) m.RuntimeMs = rt * 60_000;
        m.Rating = Dbl(o, "vote_average");
        m.Tagline = Str(o, "tagline");
        string g = Genres(o, "genres"); if (g != "") m.Genre = g;
        // A manual re-match removes the 'locked' tag and drops empty entries from the tag list.
        m.Tags = Unlock(m.Tags);
        Art(o, "poster_path", "w342", m, "poster");
        Art(o, "backdrop_path", "w1280", m, "backdrop");
        LoadCast(m, "/movie/" + tmdbId + "/credits");
        m.State = MatchState.Matched;
        return true;
    }

    // Apply TMDB detail for one show + episodes. Manual re-match entry point.
    public bool ApplyShowByTmdbId(ShowItem s, long tmdbId)
    {
        var doc = TmdbGet("/tv/" + tmdbId);
        if (doc == null) return false;
        var o = Obj(doc);
        s.ExternalId = tmdbId;
        string nm = Str(o, "name"); if (nm != "") { s.Name = nm; s.SortTitle = nm; }
        s.Overview = Str(o, "overview");
        string far = Str(o, "first_air_date"); if (far.Length >= 4) s.Year = long.Parse(far.Substring(0, 4));
        s.Rating = Dbl(o, "vote_average");
        string g = Genres(o, "genres"); if (g != "") s.Genre = g;
        string net = Networks(o); if (net != "") s.Network = net;
        s.Tags = Unlock(s.Tags);
        Art(o, "poster_path", "w342", s, "poster");
        Art(o, "backdrop_path", "w1280", s, "fanart");
        LoadCast(s, "/tv/" + tmdbId + "/credits");
        s.State = MatchState.Matched;
        FillEpisodes(s);
        return true;
    }

    // Applying fresh metadata clears the "locked" tag.
    private static string Unlock(string tags)
    {
        if (tags == "") return "";
        var kept = new List<string>();
        foreach (var t in tags.Split(';'))
            if (t != "" && !t.Equals("locked", StringComparison.OrdinalIgnoreCase)) kept.Add(t);
        return string.Join(";", kept);
    }

    private static string Networks(IDictionary<string, JsonElement> o)
    {
        try
        {
            if (o == null || !o.ContainsKey("networks")) return "";
            var sb = new StringBuilder();
            foreach (var n in JsonX.AsArray(o["networks"]))
            {
                string name = JsonX.AsObject(n).ContainsKey("name") ? JsonX.AsObject(n)["name"].GetString() : "";
                if (name == "") continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(name);
            }
            return sb.ToString();
        }
        catch { return ""; }
    }

    // SHOWS: try each agent in the shows library's chain; TVDB only if keyed.
    private bool MatchShow(ShowItem s)
    {
        foreach (AgentDef a in Agents.For(cfg, false))
        {
            bool ok = a.Kind switch
            {
                "tmdb"  => TryShowTmdb(s),
                "tvdb"  => cfg.TVDBKey != "" && TryShowTvdb(s),
                "local" => TryLocalShow(s),
                _ => false,
            };
            if (ok) return true;
        }
        if (s.State == MatchState.Unmatched) s.State = MatchState.LowConfidence;
        return false;
    }

    // Shows have no single file: nfo + poster usually sit beside an episode.
    private bool TryLocalShow(ShowItem s)
    {
        string before = s.Overview + "|" + s.PosterPath + "|" + s.Year;
        foreach (var e in store.EpisodesFor(s.Id))
        {
            if (e.FilePath == "") continue;
            string baseName = Path.ChangeExtension(e.FilePath, null);
            string nfo = baseName + ".nfo";
            if (File.Exists(nfo)) Scanner.ApplyNfo(s, File.ReadAllText(nfo));
            if (s.PosterPath == "")
            {
                foreach (string ext in new[] { ".jpg", ".png" })
                {
                    string p = baseName + ext;
                    if (File.Exists(p)) { s.PosterPath = p; break; }
                }
            }
            // Only the first episode with a file path is read; episodes without a path are skipped
            // before it.
            break;   // one episode is enough to read the show's sidecars
        }
        string after = s.Overview + "|" + s.PosterPath + "|" + s.Year;
        // Nothing applied leaves the show's State untouched so MatchShow can mark it
        // low-confidence.
        if (before == after) return false;
        s.State = MatchState.Matched;
        return true;
    }

    private bool TryShowTmdb(ShowItem s)
    {
        var doc = TmdbGet("/search/tv?query=" + Uri.EscapeDataString(s.Name));
        if (doc == null) return false;
        var results = Try(Obj(doc), "results");
        if (JsonX.IsUndefined(results)) return false;
        var hit = Pick(JsonX.AsArray(results), s.Name, s.Year);
        if (JsonX.IsUndefined(hit)) return false;
        s.ExternalId = Num(hit, "id");
        s.Overview = Str(hit, "overview");
        s.Rating = DblE(hit, "vote_average");
        string far = Str(hit, "first_air_date"); if (far.Length >= 4) s.Year = long.Parse(far.Substring(0, 4));
        Art(hit, "poster_path", "w342", s, "poster");
        Art(hit, "backdrop_path", "w1280", s, "fanart");
        s.State = MatchState.Matched;
        EnrichShow(s);
        return true;
    }

    // Detail + credits for a show we matched via the TMDB search.
    private void EnrichShow(ShowItem s)
    {
        var det = TmdbGet("/tv/" + s.ExternalId);
        if (det == null) return;
        var o = Obj(det);
        if (s.Overview == "") s.Overview = Str(o, "overview");
        string g = Genres(o, "genres"); if (g != "") s.Genre = g;
        string net = Networks(o); if (net != "") s.Network = net;
        if (s.Rating == 0) s.Rating = Dbl(o, "vote_average");
        LoadCast(s, "/tv/" + s.ExternalId + "/credits");
    }

    // ---------------- TVDB v4 fallback ----------------
    private string TvdbToken()
    {
        // The token is cached per UTC calendar day, so it is refreshed at most once per day and on
        // the first call after midnight UTC.
        if (tvdbToken != "" && tvdbTokenAt == DateTime.UtcNow.ToString("yyyy-MM-dd")) return tvdbToken;
        // The key is placed in the JSON body without escaping.
        var doc = PostJson("{\"apiKey\":\"" + cfg.TVDBKey + "\"}", "https://api4.thetvdb.com/v4/login");
        if (doc == null) { Log.Warn("match: TVDB login failed"); return ""; }
        string tok = Str(Obj(doc), "token");
        // An empty token is not cached, so every TVDB attempt retries the login until one
        // succeeds.
        if (tok != "") { tvdbToken = tok; tvdbTokenAt = DateTime.UtcNow.ToString("yyyy-MM-dd"); Log.Info("match: TVDB logged in"); }
        return tok;
    }

    private bool TryShowTvdb(ShowItem s)
    {
        Log.Info("match: show " + s.Id + " '" + s.Name + "' trying TVDB");
        string token = TvdbToken();
        if (token == "") return false;
        string resp = Send(Bearer("https://api4.thetvdb.com/v4/search?query=" + Uri.EscapeDataString(s.Name), token));
        var doc = ParseTxt(resp);
        if (doc == null) return false;
        var data = Try(Obj(doc), "data");
        if (JsonX.IsUndefined(data)) return false;
        var hit = Pick(JsonX.AsArray(data), s.Name, s.Year);
        if (JsonX.IsUndefined(hit)) { Log.Info("match: show " + s.Id + " '" + s.Name + "' no TVDB hit"); return false; }
        // TVDB tv_id is in hit.tvdb_id (string) or hit.id as "series-123"
        string tvId = Str(hit, "tvdb_id");
        // Strips a letter prefix such as 'series-' from the id when tvdb_id is absent; if what
        // remains is not a number the match fails.
        if (tvId == "") tvId = System.Text.RegularExpressions.Regex.Replace(Str(hit, "id"), "^[a-z]+-", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // TryParse writes 0 into ExternalId on failure, overwriting any earlier value.
        if (!long.TryParse(tvId, out s.ExternalId)) return false;
        Log.Info("match: show " + s.Id + " '" + s.Name + "' TVDB hit id=" + s.ExternalId);
        // Series detail for overview/poster.
        var det = ParseTxt(Send(Bearer("https://api4.thetvdb.com/v4/series/" + s.ExternalId, token)));
        if (det != null)
        {
            var d = Obj(det);
            s.Overview = Str(d, "overview"); if (s.Overview == "") s.Overview = Str(d, "summary");
        }
        string img = Str(hit, "image_url");
        // Image URLs on the hit may be absolute or relative to the artworks host.
        if (img != "") SaveArt(img.StartsWith("http") ? img : "https://artworks.thetvdb.com" + img, s, "poster");
        else
        {
            // No image on the hit: take the first entry of the series' art listing (type=10).
            var art = ParseTxt(Send(Bearer("https://api4.thetvdb.com/v4/series/" + s.ExternalId + "/art?type=10", token)));
            if (art != null)
            {
                var artData = Try(Obj(art), "data");
                if (!JsonX.IsUndefined(artData))
                    foreach (var e in JsonX.AsArray(artData))
                    {
                        string u = Str(e, "image");
                        if (u != "") { SaveArt("https://artworks.thetvdb.com" + u, s, "poster"); break; }
                    }
            }
        }
        s.State = MatchState.Matched;
        return true;
    }

    // Pull season/episode titles + stills from TMDB for this show's episodes.
    private void FillEpisodes(ShowItem s)
    {
        if (cfg.EffectiveTmdbKey == "" || s.ExternalId == 0) return;
        // Group episode rows by season; fetch each season once, then match episode numbers.
        var bySeason = new Dictionary<long, List<EpisodeItem>>();
        foreach (var e in store.EpisodesFor(s.Id))
            if (e.AirDateMs == 0 || e.EpTitle == "" || e.PosterPath == "")
            {
                if (!bySeason.TryGetValue(e.Season, out var list)) { list = new List<EpisodeItem>(); bySeason[e.Season] = list; }
                list.Add(e);
            }
        foreach (var kv in bySeason)
        {
            // Season 0 is skipped, so specials never get TMDB titles or stills here.
            if (kv.Key == 0) continue;  // specials season
            var doc = TmdbGet("/tv/" + s.ExternalId + "/season/" + kv.Key);
            if (doc == null) continue;
            SaveSeasonArt(doc, s.Id, kv.Key);
            var eps = Try(Obj(doc), "episodes");
            if (JsonX.IsUndefined(eps)) continue;
            foreach (var er in JsonX.AsArray(eps))
            {
                long num = Num(er, "episode_number");
                foreach (var item in kv.Value)
                {
                    // Several rows with the same episode number in one season all receive the same
                    // data.
                    if (item.Episode != num) continue;
                    if (item.EpTitle == "") item.EpTitle = Str(er, "name");
                    string air = Str(er, "air_date");
                    // Only the first ten characters are used; a malformed date leaves AirDateMs at
                    // 0 for the next pass.
                    if (air.Length >= 10 && item.AirDateMs == 0)
                        try
                        {
                            var d = DateTime.ParseExact(air.Substring(0, 10), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                            // Air dates are stored as UTC midnight in Unix milliseconds.
                            item.AirDateMs = new DateTimeOffset(d, TimeSpan.Zero).ToUnixTimeMilliseconds();
                        }
                        catch { }
                    if (item.PosterPath == "") Art(er, "still_path", "w300", item, "poster");
                    // No still from TMDB: ask the file itself. A frame from the
                    // episode beats a blank card every time.
                    if (item.PosterPath == "") EnsureEpisodeThumb(cfg, store.DataDir, item);
                }
            }
        }
        store.Save();
    }

    // One frame grab a third of the way in, reused forever after. Needs ffmpeg;
    // without it this is a no-op and the client keeps its procedural artwork.
    private static void EnsureEpisodeThumb(Config cfg, string dataDir, EpisodeItem e)
    {
        if (string.IsNullOrEmpty(e.FilePath) || !File.Exists(e.FilePath)) return;
        string ffmpeg = Probe.FindTool(cfg, "ffmpeg");
        if (ffmpeg == "") return;
        string dir = Path.Combine(dataDir, "art", "episodes");
        try { Directory.CreateDirectory(dir); } catch { return; }
        string path = Path.Combine(dir, e.Id + "_poster.jpg");
        // A frame grabbed on an earlier pass is reused without running ffmpeg again; the stored
        // path is relative to the art folder.
        if (File.Exists(path)) { e.PosterPath = "episodes/" + e.Id + "_poster.jpg"; return; }

        // The frame we'd take is a third of the way in, so measure the file first, with ffprobe.
        double dur = 0;
        try
        {
            var p = new System.Diagnostics.ProcessStartInfo(Probe.FindTool(cfg, "ffprobe"));
            foreach (string arg in new[] { "-v", "error", "-show_entries", "format=duration",
                         "-of", "default=noprint_wrappers=1:nokey=1", "-i", e.FilePath })
                p.ArgumentList.Add(arg);
            p.RedirectStandardOutput = true; p.UseShellExecute = false; p.CreateNoWindow = true;
            using var pr = System.Diagnostics.Process.Start(p);
            var txtRead = pr.StandardOutput.ReadToEndAsync();
            // A measure still running after 5 seconds is killed and no frame is taken.
            if (!pr.WaitForExit(5000)) { try { pr.Kill(true); } catch { } return; }
            string txt = txtRead.Result;
            // Output is parsed with the invariant culture because the tool prints a dot decimal
            // regardless of system locale.
            if (double.TryParse(txt.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d)) dur = d;
        }
        catch { }
        if (dur <= 0) return;
        // For files under 3 seconds dur - 2 can be below a third, or negative; e.g. dur 2.4 gives
        // min(0.8, 0.4) = 0.4.
        double at = Math.Min(dur / 3, dur - 2);   // a third in, backed off the very end

        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(ffmpeg);
            // The frame is written to a .tmp.jpg first and only moved into place on success, so a
            // killed or failed grab never leaves a half-written poster that the File.Exists check
            // above would then reuse forever.
            foreach (string arg in new[] { "-v", "error", "-ss", at.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                         "-i", e.FilePath, "-frames:v", "1", "-vf", "scale=300:-2", "-q:v", "5", "-y", path + ".tmp.jpg" })
                psi.ArgumentList.Add(arg);
            psi.RedirectStandardError = true; psi.UseShellExecute = false; psi.CreateNoWindow = true;
            using var proc = System.Diagnostics.Process.Start(psi);
            proc.StandardError.ReadToEndAsync(); // drained in the background, so the wait below can time out
            proc.WaitForExit(20000);
            // A grab still running after 20 seconds is killed with its child tree and no poster is
            // set; the next pass will try again.
            if (!proc.HasExited) { try { proc.Kill(true); } catch { } return; }
            string tmp = path + ".tmp.jpg";
            // Files of 256 bytes or less are treated as a failed grab and deleted.
            if (proc.ExitCode == 0 && File.Exists(tmp) && new FileInfo(tmp).Length > 256)
            { File.Move(tmp, path, true); e.PosterPath = "episodes/" + e.Id + "_poster.jpg"; }
            else { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }
        catch { }
    }

    private static string Norm(string t)
    {
        // keep only letters and spaces, collapse runs
        var sb = new StringBuilder();
        string lower = t.ToLower();
        // Only ASCII a-z survive, so digits and accented letters are dropped; 'Amélie' normalises
        // to 'amlie'.
        foreach (char ch in lower) if ((ch >= 'a' && ch <= 'z') || ch == ' ') sb.Append(ch);
        return System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }

    // Token match: the share of shared tokens rather than edit distance, so
    // 'michael jackson thriller' still matches 'Michael Jackson: Thriller'.
    private static double Sim(string a, string b)
    {
        a = Norm(a); b = Norm(b);
        if (a == "" || b == "") return 0;
        if (a == b) return 1;
        // Containment scores 0.9, so 'Avatar' against 'Avatar The Way of Water' passes the 0.6 bar
        // before the year adjustment.
        if (a.Contains(b) || b.Contains(a)) return 0.9;
        string[] wa = a.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string[] wb = b.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Token score is shared tokens over the shorter word count, minus 0.03 per word of length
        // difference capped at 0.15. Example: 'michael jackson thriller' against 'michael jackson
        // thriller live' gives 3/3 - 0.03 = 0.97. Tokens shorter than 3 chars never count as
        // shared.
        if (wa.Length > 0 && wb.Length > 0)
        {
            int shared = 0;
            foreach (string t in wa)
                foreach (string u in wb)
                    if (t.Length >= 3 && (t == u || u.StartsWith(t) || t.StartsWith(u))) { shared++; break; }
            double tok = shared / (double)Math.Max(1, Math.Min(wa.Length, wb.Length))
                       - Math.Min(0.15, Math.Abs(wa.Length - wb.Length) * 0.03);
            // A non-positive token score falls through to the character-overlap ratio below rather
            // than returning 0.
            if (tok > 0) return Math.Max(tok, shared / (double)Math.Max(a.Length, b.Length));
        }
        // Character overlap fallback when there are no word tokens to go on.
        int same = 0;
        foreach (char ch in a) if (b.IndexOf(ch) >= 0) same++;
        return same / (double)Math.Max(a.Length, b.Length);
    }

    // Pick the search hit closest to the title, preferring year proximity when the
    // library gave us one. Without the year, root titles steal: picking the first
    // hit sent 'Avatar' to some random 1988 movie.
    private JsonElement Pick(IEnumerable<JsonElement> arr, string title, long year)
    {
        JsonElement best = default; double bestScore = 0;
        foreach (var it in arr)
        {
            var o = JsonX.AsObject(it);
            string name = Str(o, "name");
            if (name == "") name = Str(o, "title");
            if (name == "") name = Str(o, "seriesName");
            if (name == "") name = Str(o, "series_name");
            double s = Sim(name, title);
            // Year proximity: 0.12 bonus for the same year, 0.04 off for one year
            // apart, 0.15 for two, then from 0.25 up by 0.05 per step, capped at 0.45.
            // The library's year is filename-derived and often wrong, so the
            // penalty must not outweigh a clean title match by too much.
            long hitYear = 0;
            string hy = Str(o, "first_air_date");
            if (hy == "") hy = Str(o, "release_date");
            if (hy == "") hy = Str(o, "year");
            if (hy.Length >= 4) long.TryParse(hy.Substring(0, 4), out hitYear);
            if (year > 0 && hitYear > 0)
            {
                long d = Math.Abs(year - hitYear);
                // Example: library year 2009, hit year 2014 gives d = 5, so the penalty is
                // min(0.45, 0.25 + 2*0.05) = 0.35. A hit title scoring 0.9 then drops to 0.55 and
                // fails the 0.6 bar.
                s += d == 0 ? 0.12 : d == 1 ? -0.04 : d == 2 ? -0.15 : -Math.Min(0.45, 0.25 + (d - 3) * 0.05);
            }
            if (s > bestScore) { bestScore = s; best = it; }
        }
        // Ties keep the earlier hit because only a strictly greater score replaces best. Below 0.6
        // nothing is returned, so a weak best guess counts as no match.
        return bestScore >= 0.6 ? best : default;
    }

    private void SaveSeasonArt(JsonDocument doc, long showId, long season)
    {
        var o = Obj(doc);
        string path = Str(o, "poster_path");
        if (path == "") return;
        string dest = Path.Combine(cfg.DataDir, "art", "seasons", showId + "_" + season + ".jpg");
        // An existing season poster is never downloaded again.
        if (File.Exists(dest)) return;
        try
        {
            var msg = new HttpRequestMessage(HttpMethod.Get, "https://image.tmdb.org/t/p/w300" + path);
            var resp = http.SendAsync(msg).Result;
            if (!resp.IsSuccessStatusCode) return;
            byte[] img = resp.Content.ReadAsByteArrayAsync().Result;
            if (img.Length < 128) return;
            Flex.Art.Ensure(cfg.DataDir, "season");
            File.WriteAllBytes(dest, img);
            System.Threading.Thread.Sleep(120);
        }
        catch { }
    }

    private void Art(IDictionary<string, JsonElement> hit, string key, string size, MediaBase item, string kind)
    {
        string path = hit != null && hit.ContainsKey(key) ? Str(hit, key) : "";
        if (path == "") return;
        SaveArt("https://image.tmdb.org/t/p/" + size + path, item, kind);
    }

    private void SaveArt(string url, MediaBase item, string kind)
    {
        if (url == "" || url == null) return;
        try
        {
            // Use a request + .Result (this runs on the scan thread — no await/SynchronizationContext).
            var msg = new HttpRequestMessage(HttpMethod.Get, url);
            var resp = http.SendAsync(msg).Result;
            if (!resp.IsSuccessStatusCode) return;
            byte[] img = resp.Content.ReadAsByteArrayAsync().Result;
            if (img.Length < 128) return;
            Flex.Art.Ensure(cfg.DataDir, kind);
            File.WriteAllBytes(Flex.Art.PathFor(cfg.DataDir, kind, item.Id + "_" + kind + ".jpg"), img);
            // Store web-servable paths so the client can load art by URL, per kind
            // (posters, backdrops, fanart). Writes poster/backdrop for a new item and
            // heals one still pointing at a filesystem path from an earlier build.
            string webp = "/art/" + Flex.Art.DirFor(kind) + "/" + item.Id + "_" + kind + ".jpg";
            if (kind == "poster")
            {
                // A poster path holding a backslash is a filesystem path and gets replaced by the
                // web path; any other existing poster is kept.
                if (item.PosterPath == "" || item.PosterPath.Contains('\\'))
                    item.PosterPath = webp;
            }
            else if (kind == "backdrop" && item is MovieItem mb)
            {
                if (mb.BackdropPath == "" || mb.BackdropPath.Contains('\\')) mb.BackdropPath = webp;
            }
            else if (kind == "fanart" && item is ShowItem sf)
            {
                if (sf.FanartPath == "" || sf.FanartPath.Contains('\\')) sf.FanartPath = webp;
            }
            System.Threading.Thread.Sleep(120);   // stay under TMDB's request rate
        }
        catch { }
    }

    // ---------------- HTTP helpers ----------------

    // TMDB gives two kinds of credential and only one of them goes in the URL.
    // A v3 key is 32 hex chars and is passed as api_key; a v4 read-access token is
    // a JWT and is passed as a Bearer header (api_key= was never valid for it).
    public static bool IsJwt(string k) => k != null && k.StartsWith("eyJ", StringComparison.Ordinal) && k.IndexOf('.') > 0;
    private HttpRequestMessage TmdbMsg(string pathAndQuery)
    {
        string url = "https://api.themoviedb.org/3" + pathAndQuery;
        string key = cfg.EffectiveTmdbKey;
        if (IsJwt(key))
        {
            var m = new HttpRequestMessage(HttpMethod.Get, url);
            m.Headers.Add("Authorization", "Bearer " + key);
            m.Headers.Add("accept", "application/json");
            return m;
        }
        // api_key joins with '&' when the path already has a query string.
        string sep = pathAndQuery.Contains('?') ? "&" : "?";
        return new HttpRequestMessage(HttpMethod.Get, url + sep + "api_key=" + Uri.EscapeDataString(key));
    }
    // Raw body of a TMDB GET, or "" on any failure; the reason goes to the log.
    public string TmdbRaw(string pathAndQuery)
    {
        try
        {
            var resp = http.SendAsync(TmdbMsg(pathAndQuery)).Result;
            if (!resp.IsSuccessStatusCode)
            { Log.Warn("metadata: TMDB " + (int)resp.StatusCode + " for " + pathAndQuery); return ""; }
            string body = resp.Content.ReadAsStringAsync().Result;
            System.Threading.Thread.Sleep(120);   // stay under TMDB's request rate
            return body;
        }
        catch (Exception e) { Log.Error("metadata: TMDB request failed for " + pathAndQuery + ": " + e.Message); return ""; }
    }
    private JsonDocument TmdbGet(string pathAndQuery)
    {
        string body = TmdbRaw(pathAndQuery);
        if (body == "") return null;
        try { return JsonDocument.Parse(body); } catch { return null; }
    }
    private HttpRequestMessage Bearer(string url, string token)
    {
        var m = new HttpRequestMessage(HttpMethod.Get, url);
        m.Headers.Add("Authorization", "Bearer " + token);
        return m;
    }
    private string Send(HttpRequestMessage msg)
    {
        try
        {
            var resp = http.SendAsync(msg).Result;
            // The body is returned even on an HTTP error, so callers parse error bodies too and
            // rely on missing fields.
            string body = resp.Content.ReadAsStringAsync().Result;
            if (!resp.IsSuccessStatusCode)
                Log.Warn("metadata: HTTP " + (int)resp.StatusCode + " from " + (msg.RequestUri != null ? msg.RequestUri.AbsoluteUri : "?")
                    + (body.Length > 120 ? body.Substring(0, 120) : body));
            System.Threading.Thread.Sleep(120);
            return body;
        }
        catch (Exception e) { Log.Error("metadata: request failed: " + e.Message); return ""; }
    }

    // Raw body of any URL, or "" on failure.
    public string HttpGet(string url)
    {
        try { return http.GetStringAsync(url).Result; } catch { return ""; }
    }

    private JsonDocument GetDoc(string url)
    {
        try { string s = http.GetStringAsync(url).Result; System.Threading.Thread.Sleep(120); return JsonDocument.Parse(s); }
        catch { return null; }
    }
    private JsonDocument PostJson(string body, string url)
    {
        try
        {
            var msg = new HttpRequestMessage(HttpMethod.Post, url);
            msg.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return ParseTxt(Send(msg));
        }
        catch { return null; }
    }

    private JsonDocument ParseTxt(string txt) { if (txt == null || txt == "") return null; try { return JsonDocument.Parse(txt); } catch { return null; } }

    private IDictionary<string, JsonElement> Obj(JsonDocument d)
        => d == null ? null : JsonX.AsObject(JsonX.RootOf(d));

    private string Str(JsonElement e, string k) => Str(JsonX.IsObject(e) ? JsonX.AsObject(e) : null, k);
    private long Num(JsonElement e, string k) => Num(JsonX.IsObject(e) ? JsonX.AsObject(e) : null, k);
    private void Art(JsonElement e, string key, string size, MediaBase item, string kind)
        => Art(JsonX.IsObject(e) ? JsonX.AsObject(e) : null, key, size, item, kind);

    private JsonElement Try(IDictionary<string, JsonElement> o, string k)
        => o != null && o.ContainsKey(k) ? o[k] : default(JsonElement);
    private string Str(IDictionary<string, JsonElement> o, string k)
    {
        if (o == null || !o.ContainsKey(k)) return "";
        try { return JsonX.AsString(o[k]); } catch { return ""; }
    }
    private long Num(IDictionary<string, JsonElement> o, string k)
    {
        if (o == null || !o.ContainsKey(k)) return 0;
        try { return JsonX.GetLong(o[k]); } catch { return 0; }
    }
}

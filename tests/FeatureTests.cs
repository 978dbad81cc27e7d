/*
 * Runs end-to-end checks of a Flex server over HTTP, one test per feature. The Shared fixture
 * builds one server over a movie folder and a TV folder of generated clips, registers both as
 * libraries and waits for matching, so most tests only query an already scanned library. Tests
 * that need a fresh library, other settings or a restart start their own Server in a using block,
 * so it is disposed when the test ends. Scans, matching and transcodes finish in the background,
 * so many checks poll with Server.Until and a limit in seconds before asserting.
 */
using System.Text.Json.Nodes;

namespace Flex.Tests;

/// <summary>One test a feature, against a program holding a scanned movie and TV library.</summary>
public class FeatureTests : IClassFixture<FeatureTests.Shared> {
    /// <summary>
    /// xUnit builds this once for the whole class through IClassFixture, hands it to every test's
    /// constructor and disposes it after the last test, so all tests share one server and one
    /// library.
    /// </summary>
    public class Shared : IDisposable {
        /// <summary>
        /// A TMDBKey is set so scanned items go on to matching; the constructor below waits for
        /// that to finish.
        /// </summary>
        public readonly Server S = new(c => c["TMDBKey"] = "stub-key");
        /// <summary>
        /// Folder paths are kept so tests can move files out of a library and back in.
        /// </summary>
        public readonly string Movies, Tv;
        public Shared() {
            Movies = Path.Combine(S.Root, "movies");
            // Clip's second argument is the length in seconds and the third the frame height:
            // ScanProbesAChangedFileAgain reads height 240 from a 240 clip and about 3000 ms from
            // a 3-second one. This file and the next name the same film in two forms, and
            // BrowsingFiltersPagesAndSearches expects both under one title, with versions ordered
            // 360 then 240.
            Media.Clip(Path.Combine(Movies, "The Quiet Harbor (2014).mp4"), 2, 360);
            Media.Clip(Path.Combine(Movies, "The.Quiet.Harbor.2014.720p.mp4"), 2, 240);
            Media.Clip(Path.Combine(Movies, "Paper Moons (2009).mp4"), 2, 240);
            // The streaming test expects this file to carry eng and fra language entries and a
            // subtitle track whose text contains Hello.
            Media.Clip(Path.Combine(Movies, "Tracks Test (2020).mkv"), 4, 360, tracks: true);
            // MovieScanReadsNamesSidecarsAndSkipsExtras moves this file away and back, on this
            // shared server.
            Media.Clip(Path.Combine(Movies, "Gone Soon (2005).mp4"), 1, 240);
            Media.Clip(Path.Combine(Movies, "Grows Later (2006).mp4"), 1, 240);
            // The Extras folder and the .sample. suffix mark files the scan must leave out: no
            // title with Bonus or Trailer may be listed.
            Media.Clip(Path.Combine(Movies, "Extras", "Bonus Reel (2010).mp4"), 1, 240);
            Media.Clip(Path.Combine(Movies, "Trailer Cut (2010).sample.mp4"), 1, 240);
            // The nfo sidecar wins over the file name: the movie is listed as Sidecar Title with
            // the nfo's plot, and the jpg beside it becomes a poster the server can serve.
            var nfoDir = Path.Combine(Movies, "Odd Folder");
            Media.Clip(Path.Combine(nfoDir, "Whatever (2003).mp4"), 1, 240);
            File.WriteAllText(Path.Combine(nfoDir, "Whatever (2003).nfo"), "<movie><title>Sidecar Title</title><plot>Plot from the nfo.</plot></movie>");
            File.WriteAllBytes(Path.Combine(nfoDir, "Whatever (2003).jpg"), AccountTests.Jpeg());
            Tv = Path.Combine(S.Root, "tv");
            Media.Clip(Path.Combine(Tv, "Lantern Street", "Season 1", "Lantern Street S01E01.mp4"), 1, 240);
            Media.Clip(Path.Combine(Tv, "Lantern Street", "Season 1", "Lantern Street S01E02.mp4"), 1, 240);
            // Only E01 and E02 may come back as episodes of Lantern Street; this file must not add
            // a third.
            Media.Clip(Path.Combine(Tv, "Lantern Street", "Season 1", "Lantern Street S01E03 Behind the Scenes.mp4"), 1, 240);
            // No season folder and the 1x02 form: expected as season 1, episode 2.
            Media.Clip(Path.Combine(Tv, "Coast Guard", "Coast Guard 1x02.mp4"), 1, 240);
            // The file name has no show name, so the show comes from the folder; expected as
            // season 2, episode 3.
            Media.Clip(Path.Combine(Tv, "Quiet Rooms", "Season 2", "S02E03 - Hall.mp4"), 1, 240);
            // Type 0 is a movie library and 1 a TV library; the libraries listing reports them as
            // "movies" and "tv".
            S.AddLibrary(Movies, 0);
            S.AddLibrary(Tv, 1);
            // Waits up to 90 seconds until every movie matching "quiet" and the first show
            // matching "lantern" reach state 2, the state MetadataTests waits on after a provider
            // match; the genre, rating and search checks rely on it.
            Server.Until(() => S.Api("/api/movies?q=quiet").AsArray().All(m => m!["state"]!.GetValue<int>() == 2)
                && S.Api("/api/shows?q=lantern")[0]!["state"]!.GetValue<int>() == 2, 90, "matching did not finish");
        }
        public void Dispose() => S.Dispose();
    }

    /// <summary>
    /// The fixture is kept for its folder paths, and its server is copied into s as a shorthand.
    /// </summary>
    private readonly Shared f;
    private readonly Server s;
    public FeatureTests(Shared f) { this.f = f; s = f.S; }

    /// <summary>
    /// The query is appended as it is, so callers pass it with its leading "?".
    /// </summary>
    private JsonArray Movies(string query = "") => s.Api("/api/movies" + query).AsArray();
    /// <summary>
    /// Shows carry their name under "name", so callers listing shows pass that key.
    /// </summary>
    private static string[] Titles(JsonArray a, string key = "title") => a.Select(x => x![key]!.GetValue<string>()).ToArray();
    /// <summary>
    /// First throws if no movie has exactly this title, which fails the calling test.
    /// </summary>
    private JsonNode Movie(string title) => Movies().First(m => m!["title"]!.GetValue<string>() == title)!;
    private JsonNode Show(string name) => s.Api("/api/shows").AsArray().First(x => x!["name"]!.GetValue<string>() == name)!;

    [Fact]
    public void ConsoleTakesStatusScanAndQuit() {
        // Its own server, so the status line can count exactly one movie and no shows.
        using var own = new Server();
        var dir = Path.Combine(own.Root, "m");
        Media.Clip(Path.Combine(dir, "Typed Scan (2001).mp4"), 1, 240);
        own.Post("/api/libraries/add", new JsonObject { ["path"] = dir, ["type"] = 0 }, own.Owner);
        // Commands go to the server process's standard input; "] new=" is part of the line a
        // finished scan prints.
        own.Proc!.StandardInput.WriteLine("scan");
        Server.Until(() => own.Output.Contains("] new="), 30, "scan printed nothing");
        own.Proc.StandardInput.WriteLine("status");
        Server.Until(() => own.Output.Contains("movies=1 shows=0 episodes=0 jobs=0"), 30, "status printed nothing:\n" + own.Output);
        own.Proc.StandardInput.WriteLine("quit");
        // After quit the process has to exit within 15 seconds.
        Assert.True(own.Proc.WaitForExit(15000));
    }

    [Fact]
    public void PublicEndpointsAndTheLanTrust() {
        // This answer needs no token and must match byte for byte.
        Assert.Equal("{\"server\":\"Flex\",\"api\":1}", s.Get("/system/info").Body);
        var bw = s.Get("/system/bandwidth");
        // The bandwidth probe returns exactly 512 × 1024 = 524288 bytes.
        Assert.Equal(512 * 1024, bw.Bytes.Length);
        // Without a token each of these paths answers 401.
        foreach (var p in new[] { "/api/movies", "/api/status", "/video/1/master.m3u8", "/thumb/1/1000" }) Assert.Equal(401, s.Get(p).Status);
        // With AllowUnauthLAN on, the same untokened listing succeeds, yet the admin-only user
        // list still answers with an error.
        using var lan = new Server(c => c["AllowUnauthLAN"] = true);
        Assert.Equal(200, lan.Get("/api/movies").Status);
        Assert.Equal("admin only", lan.Get("/api/users").Json["error"]!.GetValue<string>());
    }

    [Fact]
    public void LibrariesAreAddedBrowsedAndRemoved() {
        // Its own server, so removing a library leaves the shared one untouched.
        using var own = new Server();
        var movies = Path.Combine(own.Root, "films");
        var tv = Path.Combine(own.Root, "series");
        Media.Clip(Path.Combine(movies, "Short Film Night (2012).mp4"), 1, 240);
        Media.Clip(Path.Combine(tv, "Dock Days", "Dock Days S01E01.mp4"), 1, 240);
        long movieLib = own.AddLibrary(movies, 0);
        own.AddLibrary(tv, 1);
        Assert.Equal(new[] { "movies", "tv" }, own.Api("/api/libraries").AsArray().Select(l => l!["type"]!.GetValue<string>()));
        var browse = own.Api("/api/browse?path=" + Uri.EscapeDataString(own.Root));
        // Browsing the root lists its subfolders under "drives", each with its full path.
        Assert.Contains(Path.Combine(own.Root, "series"), browse["drives"]!.AsArray().Select(d => d!["path"]!.GetValue<string>()));
        Assert.Equal(own.Root, browse["path"]!.GetValue<string>());
        Assert.Single(own.Api("/api/movies").AsArray());
        // Removing the movie library drops its movies, while the TV library and its show stay.
        own.Post("/api/libraries/remove", new JsonObject { ["id"] = movieLib }, own.Owner);
        Assert.Empty(own.Api("/api/movies").AsArray());
        Assert.Single(own.Api("/api/libraries").AsArray());
        Assert.Single(own.Api("/api/shows").AsArray());
    }

    [Fact]
    public void MovieScanReadsNamesSidecarsAndSkipsExtras() {
        var titles = Titles(Movies());
        Assert.Contains("Paper Moons", titles);
        // The year comes from the "(2009)" in the file name.
        Assert.Equal(2009, Movie("Paper Moons")["year"]!.GetValue<long>());
        Assert.DoesNotContain(titles, t => t.Contains("Bonus") || t.Contains("Trailer"));
        var nfo = Movie("Sidecar Title");
        Assert.Equal("Plot from the nfo.", nfo["overview"]!.GetValue<string>());
        // The poster URL taken from the sidecar jpg has to be served to the owner.
        Assert.Equal(200, s.Get(nfo["poster"]!.GetValue<string>(), s.Owner).Status);

        // The file is moved into the server root, outside the movie library, and moved back later
        // so the shared library ends as it began.
        string gone = Path.Combine(f.Movies, "Gone Soon (2005).mp4"), aside = Path.Combine(s.Root, "gone.mp4");
        long goneId = Movie("Gone Soon")["id"]!.GetValue<long>();
        File.Move(gone, aside);
        // An empty JSON body asks for a scan of every library.
        s.Post("/api/scan", "{}", s.Owner);
        Server.Until(() => !Titles(Movies()).Contains("Gone Soon"), 60, "removed file still listed");
        // Db reads the stored database, whose fields are PascalCase; the record is kept and
        // flagged Deleted rather than dropped.
        var stored = s.Db["Movies"]!.AsArray();
        Assert.True(stored.First(m => m!["Title"]!.GetValue<string>() == "Gone Soon")!["Deleted"]!.GetValue<bool>());
        // The file comes back: its record is revived, not added a second time.
        File.Move(aside, gone);
        s.Post("/api/scan", "{}", s.Owner);
        Server.Until(() => Titles(Movies()).Contains("Gone Soon"), 60, "returned file not listed");
        // The id from before the move has to come back unchanged.
        Assert.Equal(goneId, Movie("Gone Soon")["id"]!.GetValue<long>());
        Assert.Single(s.Db["Movies"]!.AsArray(), m => m!["Title"]!.GetValue<string>() == "Gone Soon");
    }

    [Fact]
    public void TvScanFindsShowsSeasonsAndEpisodes() {
        // Sorted first, so only the set of show names is checked and not the listing order.
        Assert.Equal(new[] { "Coast Guard", "Lantern Street", "Quiet Rooms" }, Titles(s.Api("/api/shows").AsArray(), "name").Order());
        JsonArray Eps(string name) => s.Api("/api/show/" + Show(name)["id"])["episodes"]!.AsArray();
        // Only E01 and E02: the Behind the Scenes file is not an episode.
        Assert.Equal(new[] { (1L, 1L), (1L, 2L) }, Eps("Lantern Street").Select(e => (e!["s"]!.GetValue<long>(), e["e"]!.GetValue<long>())));
        Assert.Equal((1L, 2L), Eps("Coast Guard").Select(e => (e!["s"]!.GetValue<long>(), e["e"]!.GetValue<long>())).Single());
        Assert.Equal((2L, 3L), Eps("Quiet Rooms").Select(e => (e!["s"]!.GetValue<long>(), e["e"]!.GetValue<long>())).Single());

        // A show whose only episode went away comes back with it, as the same show.
        string hall = Path.Combine(f.Tv, "Quiet Rooms", "Season 2", "S02E03 - Hall.mp4"), aside = Path.Combine(s.Root, "hall.mp4");
        // The show's id is read before its only episode leaves, to compare once it returns.
        long quiet = Show("Quiet Rooms")["id"]!.GetValue<long>();
        File.Move(hall, aside);
        s.Post("/api/scan", "{}", s.Owner);
        Server.Until(() => !Titles(s.Api("/api/shows").AsArray(), "name").Contains("Quiet Rooms"), 60, "show with no episode still listed");
        File.Move(aside, hall);
        s.Post("/api/scan", "{}", s.Owner);
        Server.Until(() => Titles(s.Api("/api/shows").AsArray(), "name").Contains("Quiet Rooms"), 60, "returning show not listed");
        // Same id, and the single restored episode, show the old records were revived instead of
        // duplicated.
        Assert.Equal(quiet, Show("Quiet Rooms")["id"]!.GetValue<long>());
        Assert.Single(Eps("Quiet Rooms"));
    }

    [Fact]
    public void ScanProbesAChangedFileAgain() {
        // Its own server, so overwriting the file and watching lastScan concern only this library.
        using var own = new Server(c => c["Scanner"] = false);
        var file = Media.Clip(Path.Combine(own.Root, "m", "Grows Later (2006).mp4"), 1, 240);
        long lib = own.AddLibrary(Path.GetDirectoryName(file)!, 0);
        JsonNode Grows() => own.Api("/api/movies")[0]!;
        // lastScan for this library; its rising past the value read before the scan request is the
        // sign that the rescan has ended.
        long LastScan() => own.Api("/api/libraries").AsArray().First(l => l!["id"]!.GetValue<long>() == lib)!["lastScan"]!.GetValue<long>();
        var m = Grows();
        Assert.Equal(240, m["height"]!.GetValue<long>());
        Assert.Equal("h264", m["vcodec"]!.GetValue<string>());
        Assert.Equal(1, m["direct"]!.GetValue<int>());
        var clip = Media.Clip(Path.Combine(own.Root, "bigger.mp4"), 3, 360);
        // The 3-second, 360-high clip overwrites the original path, so the scan sees the same file
        // name with new content.
        File.Move(clip, file, true);
        long before = LastScan();
        own.Post("/api/scan", "{}", own.Owner);
        Server.Until(() => LastScan() > before, 60, "rescan did not finish");
        Assert.Equal(360, Grows()["height"]!.GetValue<long>()); // probed by the scan itself, not left for later
        // The stored size can lag behind the listing, so it is polled until it equals the file's
        // length on disk.
        Server.Until(() => own.Db["Movies"]![0]!["FileSize"]!.GetValue<long>() == new FileInfo(file).Length, 30, "changed file not stored");
        // A 3-second clip should store about 3000 ms; the range allows a little slack.
        Assert.InRange(own.Db["Movies"]![0]!["DurationMs"]!.GetValue<double>(), 2900, 3200);
    }

    [Fact]
    public void BrowsingFiltersPagesAndSearches() {
        // Both files of the same film come back under one title.
        Assert.Equal(new[] { "The Quiet Harbor", "The Quiet Harbor" }, Titles(Movies("?q=quiet")));
        var versions = Movie("The Quiet Harbor")["versions"]!.AsArray();
        Assert.Equal(new[] { 360L, 240L }, versions.Select(v => v!["height"]!.GetValue<long>()));
        Assert.Equal(new[] { "Paper Moons" }, Titles(Movies("?genre=comedy")));
        Assert.Equal(new[] { "Paper Moons" }, Titles(Movies("?year=2009")));
        Assert.All(Movies("?minHeight=300"), m => Assert.True(m!["height"]!.GetValue<long>() >= 300));
        // Exactly two movies have a rating of 7 or more.
        Assert.Equal(2, Movies("?minRating=7").Count);
        var all = Titles(Movies());
        // Offset 1 and limit 2 give the second and third entries of the full listing.
        Assert.Equal(all.Skip(1).Take(2), Titles(Movies("?limit=2&offset=1")));
        var paper = Movie("Paper Moons")["id"]!.GetValue<long>();
        // watched set to 1 marks the movie watched for the owner, which the watch filters then
        // reflect.
        s.Post("/api/play", new JsonObject { ["id"] = paper, ["pos"] = 0, ["watched"] = 1 }, s.Owner);
        Assert.Equal(new[] { "Paper Moons" }, Titles(Movies("?watch=watched")));
        Assert.DoesNotContain("Paper Moons", Titles(Movies("?watch=unwatched")));

        var facets = s.Api("/api/facets");
        Assert.Contains("Comedy", facets["genres"]!.AsArray().Select(g => g!.GetValue<string>()));
        Assert.Contains(2014, facets["years"]!.AsArray().Select(y => y!.GetValue<long>()));
        // kind=show switches the facets to show genres.
        Assert.Contains("Drama", s.Api("/api/facets?kind=show")["genres"]!.AsArray().Select(g => g!.GetValue<string>()));

        // Search splits its results: the two Quiet Harbor movies and the one Quiet Rooms show.
        var search = s.Api("/api/search?q=quiet");
        Assert.Equal(2, search["movies"]!.AsArray().Count);
        Assert.Equal(new[] { "Quiet Rooms" }, Titles(search["shows"]!.AsArray(), "name"));
        var lantern = s.Api("/api/show/" + Show("Lantern Street")["id"]);
        Assert.Equal(1, lantern["seasons"]!.AsArray().Single()!["season"]!.GetValue<long>());
        var eps = lantern["episodes"]!.AsArray();
        // The episode after E01 is E02.
        var next = s.Api("/api/episode/" + eps[0]!["id"] + "/next");
        Assert.Equal(eps[1]!["id"]!.GetValue<long>(), next["id"]!.GetValue<long>());
        // After the last episode the answer is an empty JSON object.
        Assert.Equal("{}", s.Get("/api/episode/" + eps[1]!["id"] + "/next", s.Owner).Body);
    }

    [Fact]
    public void PlayStateShowsInListsAndContinue() {
        var show = Show("Coast Guard");
        var ep = s.Api("/api/show/" + show["id"])["episodes"]![0]!;
        // A position with watched 0 is stored as progress, and the episode appears in the continue
        // list.
        s.Post("/api/play", new JsonObject { ["id"] = ep["id"]!.GetValue<long>(), ["pos"] = 500, ["watched"] = 0 }, s.Owner);
        var again = s.Api("/api/show/" + show["id"])["episodes"]![0]!;
        Assert.Equal(500, again["pos"]!.GetValue<long>());
        Assert.Contains(s.Api("/api/continue").AsArray(), c => c!["id"]!.GetValue<long>() == ep["id"]!.GetValue<long>());
        // Marking it watched drops it from continue; Coast Guard has one episode, so its unwatched
        // count falls to 0.
        s.Post("/api/play", new JsonObject { ["id"] = ep["id"]!.GetValue<long>(), ["pos"] = 900, ["watched"] = 1 }, s.Owner);
        Assert.Equal(1, s.Api("/api/show/" + show["id"])["episodes"]![0]!["watched"]!.GetValue<int>());
        Assert.Equal(0, Show("Coast Guard")["unwatched"]!.GetValue<long>());
        Assert.DoesNotContain(s.Api("/api/continue").AsArray(), c => c!["id"]!.GetValue<long>() == ep["id"]!.GetValue<long>());
    }

    [Fact]
    public void StreamingServesRungsTracksSubtitlesAndCaps() {
        var id = Movie("Tracks Test")["id"]!.GetValue<long>();
        string master = "";
        // Polls the master playlist, for up to 120 seconds, until it carries a subtitle entry,
        // then keeps the last body read.
        Server.Until(() => (master = s.Get("/video/" + id + "/master.m3u8", s.Owner).Body).Contains("TYPE=SUBTITLES"), 120, "no subtitle in master");
        Assert.Contains("/video/" + id + "/360p/index.m3u8", master);
        // The source is 360 high, so there is no 480p rung.
        Assert.DoesNotContain("480p", master);
        Assert.Contains("/video/" + id + "/orig/index.m3u8", master);
        Assert.Contains("LANGUAGE=\"eng\"", master);
        Assert.Contains("LANGUAGE=\"fra\"", master);
        // The 240p rung is ready once its playlist lists the first segment.
        Server.Until(() => s.Get("/video/" + id + "/240p/index.m3u8?token=" + s.Owner).Body.Contains("seg_0000.ts"), 120, "240p never ready");
        // The segment is asked for as seg_0 although the playlist names it seg_0000.
        var seg = s.Get("/video/" + id + "/240p/seg_0.ts?token=" + s.Owner);
        Assert.Equal("video/mp2t", seg.Raw.Content.Headers.ContentType!.MediaType);
        // 0x47 is the MPEG transport stream sync byte that starts every packet.
        Assert.Equal(0x47, seg.Bytes[0]);
        Assert.Contains("Hello", s.Get("/video/" + id + "/subtitle-3/sub.vtt", s.Owner).Body);
        // A segment number past the end answers 404.
        Assert.Equal(404, s.Get("/video/" + id + "/240p/seg_999.ts", s.Owner).Status);

        // A user capped at 700 kbps gets a master playlist without the 360p rung, while 240p
        // stays.
        s.Post("/api/users", new JsonObject { ["name"] = "capped", ["password"] = "pw-capped", ["maxKbps"] = 700 }, s.Owner);
        var capped = s.Get("/video/" + id + "/master.m3u8", s.Login("capped", "pw-capped")).Body;
        Assert.Contains("/240p/", capped);
        Assert.DoesNotContain("/360p/", capped);
    }

    [Fact]
    public void CollectionsPlaylistsAndUpNext() {
        // other is the login token of a second, non-owner user.
        string other = s.Login(s.Post("/api/users", new JsonObject { ["name"] = "lister", ["password"] = "pw-l" }, s.Owner).Json["id"] is not null ? "lister" : "", "pw-l");
        var paper = Movie("Paper Moons")["id"]!.GetValue<long>();
        var harbor = Movie("The Quiet Harbor")["id"]!.GetValue<long>();
        // Without a kind the entry is a collection; the next call makes a playlist.
        long coll = s.Post("/api/collections", new JsonObject { ["name"] = "Favourites" }, s.Owner).Json["id"]!.GetValue<long>();
        long pl = s.Post("/api/collections", new JsonObject { ["name"] = "Mine", ["kind"] = "playlist" }, s.Owner).Json["id"]!.GetValue<long>();
        // An empty name is refused with 400.
        Assert.Equal(400, s.Post("/api/collections", new JsonObject { ["name"] = "" }, s.Owner).Status);
        foreach (var item in new[] { paper, harbor }) s.Post("/api/collections/item", new JsonObject { ["collectionId"] = coll, ["itemId"] = item }, s.Owner);
        // Removal is a DELETE carrying the same JSON body the add used.
        s.Send(HttpMethod.Delete, "/api/collections/item", new JsonObject { ["collectionId"] = coll, ["itemId"] = paper }.ToJsonString(), s.Owner);
        Assert.Equal(new[] { harbor }, s.Api("/api/collections/" + coll).AsArray().Select(x => x!["id"]!.GetValue<long>()));
        // Adding to collection id 1 answers 404.
        Assert.Equal(404, s.Post("/api/collections/item", new JsonObject { ["collectionId"] = 1, ["itemId"] = paper }, s.Owner).Status);
        Assert.Contains(pl, s.Api("/api/collections?kind=playlist").AsArray().Select(x => x!["id"]!.GetValue<long>()));
        // The owner's playlist is hidden from the other user, while the collection stays visible
        // to them.
        Assert.DoesNotContain(pl, s.Get("/api/collections", other).Json.AsArray().Select(x => x!["id"]!.GetValue<long>()));
        Assert.Contains(coll, s.Get("/api/collections", other).Json.AsArray().Select(x => x!["id"]!.GetValue<long>()));
        // Another user's playlist is not there for them: not read, changed or deleted.
        s.Post("/api/collections/item", new JsonObject { ["collectionId"] = pl, ["itemId"] = harbor }, s.Owner);
        Assert.Equal("[]", s.Get("/api/collections/" + pl, other).Body);
        Assert.Equal(404, s.Post("/api/collections/item", new JsonObject { ["collectionId"] = pl, ["itemId"] = paper }, other).Status);
        // The other user's delete has no effect: the playlist still holds its item.
        s.Post("/api/collections/delete", new JsonObject { ["id"] = pl }, other);
        Assert.Equal(new[] { harbor }, s.Api("/api/collections/" + pl).AsArray().Select(x => x!["id"]!.GetValue<long>()));
        s.Post("/api/collections/delete", new JsonObject { ["id"] = coll }, s.Owner);
        Assert.DoesNotContain(coll, s.Api("/api/collections").AsArray().Select(x => x!["id"]!.GetValue<long>()));

        // Up next keeps its first order: adding paper again leaves paper, harbor rather than
        // moving or doubling it.
        s.Post("/api/upnext", new JsonObject { ["id"] = paper }, s.Owner);
        s.Post("/api/upnext", new JsonObject { ["id"] = harbor }, s.Owner);
        s.Post("/api/upnext", new JsonObject { ["id"] = paper }, s.Owner);
        Assert.Equal(new[] { paper, harbor }, s.Api("/api/upnext").AsArray().Select(x => x!["id"]!.GetValue<long>()));
        // The queue belongs to the owner, so the other user's is empty.
        Assert.Empty(s.Get("/api/upnext", other).Json.AsArray());
        s.Send(HttpMethod.Delete, "/api/upnext", new JsonObject { ["id"] = paper }.ToJsonString(), s.Owner);
        Assert.Equal(new[] { harbor }, s.Api("/api/upnext").AsArray().Select(x => x!["id"]!.GetValue<long>()));
    }

    [Fact]
    public void OwnerEditsAndDeletesOnlyInsideTheLibrary() {
        // Its own server, since this test deletes files and rewrites the database.
        using var own = new Server();
        var dir = Path.Combine(own.Root, "m");
        Media.Clip(Path.Combine(dir, "Keep Me (2001).mp4"), 1, 240);
        Media.Clip(Path.Combine(dir, "Drop Me (2002).mp4"), 1, 240);
        var elsewhere = Path.Combine(own.Root, "o");
        Media.Clip(Path.Combine(elsewhere, "Hidden Away (2003).mp4"), 1, 240);
        long lib = own.AddLibrary(dir, 0);
        // A second library, which the remover is later kept out of.
        own.AddLibrary(elsewhere, 0);
        long Id(string t) => own.Api("/api/movies").AsArray().First(m => m!["title"]!.GetValue<string>() == t)!["id"]!.GetValue<long>();
        long keep = Id("Keep Me"), drop = Id("Drop Me"), hidden = Id("Hidden Away");
        own.Post("/api/users", new JsonObject { ["name"] = "viewer", ["password"] = "pw-v" }, own.Owner);
        // allowDelete set to 1 gives this user the delete right the viewer lacks.
        own.Post("/api/users", new JsonObject { ["name"] = "remover", ["password"] = "pw-r", ["allowDelete"] = 1 }, own.Owner);
        string viewer = own.Login("viewer", "pw-v");

        // A plain viewer may not edit and gets 403.
        Assert.Equal(403, own.Post("/api/edit", new JsonObject { ["id"] = keep, ["title"] = "Hacked" }, viewer).Status);
        Assert.Equal(200, own.Post("/api/edit", new JsonObject { ["id"] = keep, ["title"] = "Kept", ["year"] = 1999, ["summary"] = "Edited." }, own.Owner).Status);
        var edited = own.Api("/api/movies").AsArray().First(m => m!["id"]!.GetValue<long>() == keep)!;
        Assert.Equal(("Kept", 1999L, "Edited."), (edited["title"]!.GetValue<string>(), edited["year"]!.GetValue<long>(), edited["overview"]!.GetValue<string>()));
        var db = own.Db;
        // After an owner edit the stored record has Tags set to "locked".
        Assert.Equal("locked", db["Movies"]!.AsArray().First(m => m!["Id"]!.GetValue<long>() == keep)!["Tags"]!.GetValue<string>());

        Assert.Equal("no delete right", own.Post("/api/delete", new JsonObject { ["id"] = drop }, viewer).Json["error"]!.GetValue<string>());
        // An owner delete removes the file itself from disk as well as the listing.
        Assert.Equal(1, own.Post("/api/delete", new JsonObject { ["id"] = drop }, own.Owner).Json["ok"]!.GetValue<int>());
        Assert.False(File.Exists(Path.Combine(dir, "Drop Me (2002).mp4")));
        Assert.DoesNotContain(own.Api("/api/movies").AsArray(), m => m!["id"]!.GetValue<long>() == drop);

        // A record pointing outside its library's folder is refused and its file kept.
        var outside = Media.Clip(Path.Combine(own.Root, "Elsewhere.mp4"), 1, 240);
        // The server is stopped so db.json can be rewritten directly: the Keep Me record is
        // pointed at a file outside both libraries.
        own.Stop();
        var text = File.ReadAllText(Path.Combine(own.Data, "db.json")).Replace(Path.Combine(dir, "Keep Me (2001).mp4"), outside);
        // The remover keeps the delete right but may see only the first library.
        var edit = JsonNode.Parse(text)!;
        // LibraryIds holding only the first library limits what the remover sees.
        edit["Users"]!.AsArray().First(u => u!["Name"]!.GetValue<string>() == "remover")!["LibraryIds"] = new JsonArray(lib);
        File.WriteAllText(Path.Combine(own.Data, "db.json"), edit.ToJsonString());
        own.Start();
        // The record now points outside its library, so the delete is refused and the file kept.
        Assert.Equal("outside library", own.Post("/api/delete", new JsonObject { ["id"] = keep }, own.Owner).Json["error"]!.GetValue<string>());
        Assert.True(File.Exists(outside));
        // The Hidden Away movie lies in a library the remover cannot see, so the answer is "not
        // found" and the file stays.
        Assert.Equal("not found", own.Post("/api/delete", new JsonObject { ["id"] = hidden }, own.Login("remover", "pw-r")).Json["error"]!.GetValue<string>());
        Assert.True(File.Exists(Path.Combine(elsewhere, "Hidden Away (2003).mp4")));
    }

    [Fact]
    public void EveryMaintenanceTaskRuns() {
        // Its own server, so the task messages count only what this test creates.
        using var own = new Server(c => c["Scanner"] = false);
        var dir = Path.Combine(own.Root, "m");
        Media.Clip(Path.Combine(dir, "Task Clip (2001).mp4"), 6, 240);
        own.AddLibrary(dir, 0);
        var id = own.Api("/api/movies")[0]!["id"]!.GetValue<long>();
        string Run(string task) => own.Post("/api/tasks/run", new JsonObject { ["id"] = task }, own.Owner).Json["msg"]!.GetValue<string>();
        // Six task ids are listed, in this order.
        Assert.Equal(new[] { "scan", "refresh-metadata", "rebuild-thumbs", "optimize-db", "organize-art", "clear-cache" },
            own.Api("/api/tasks").AsArray().Select(t => t!["id"]!.GetValue<string>()));

        // A copy under a new name gives the scan task one more movie to find.
        File.Copy(Path.Combine(dir, "Task Clip (2001).mp4"), Path.Combine(dir, "Second Clip (2002).mp4"));
        Assert.Equal("Library scan started", Run("scan"));
        Server.Until(() => own.Api("/api/movies").AsArray().Count == 2, 30, "task scan found nothing");

        Directory.CreateDirectory(Path.Combine(own.Data, "art"));
        // A loose fanart file in the art root is what organize-art moves into the fanart
        // subfolder.
        File.WriteAllBytes(Path.Combine(own.Data, "art", "77_fanart.jpg"), AccountTests.Jpeg());
        Assert.Equal("moved 1 artwork file(s)", Run("organize-art"));
        Assert.True(File.Exists(Path.Combine(own.Data, "art", "fanart", "77_fanart.jpg")));

        // The resized art request comes just before rebuild-thumbs, which then reports one cached
        // thumbnail cleared.
        Assert.Equal(200, own.Get("/art/fanart/77_fanart.jpg?w=50", own.Owner).Status);
        Assert.Equal("cleared 1 cached thumbnail(s)", Run("rebuild-thumbs"));

        // One thumbnail and one transcode folder are made here, which clear-cache then reports;
        // jobs must be idle before it runs.
        Assert.Equal(200, own.Get("/thumb/" + id + "/1000", own.Owner).Status);
        own.Get("/video/" + id + "/master.m3u8", own.Owner);
        Server.Until(() => Directory.Exists(Path.Combine(own.Data, "transcode", id.ToString())), 30, "no transcode folder");
        Server.Until(() => own.Api("/api/status")["activeJobs"]!.GetValue<long>() == 0, 120, "transcodes never finished");
        Assert.Equal("cleared 1 thumbnail(s) and 1 transcode folder(s)", Run("clear-cache"));

        // The deleted file is first dropped from the listing by a scan; optimize-db then removes
        // its stored record, leaving one.
        File.Delete(Path.Combine(dir, "Second Clip (2002).mp4"));
        Run("scan");
        Server.Until(() => own.Api("/api/movies").AsArray().Count == 1, 30, "deleted file still listed");
        Assert.Equal("removed 1 item(s) and 0 art ref(s)", Run("optimize-db"));
        Assert.Single(own.Db["Movies"]!.AsArray());
    }

    [Fact]
    public void DiagnosticsReport() {
        // Bind set to "all" and publicUrl set to the server's own URL let the inbound network
        // checks below succeed.
        using var own = new Server(c => c["Bind"] = "all");
        own.Post("/api/settings", new JsonObject { ["publicUrl"] = own.Url }, own.Owner);
        var status = own.Api("/api/status");
        Assert.Equal("0.3.0", status["version"]!.GetValue<string>());
        Assert.Equal(0, status["activeJobs"]!.GetValue<long>());
        var tx = own.Api("/api/transcoder?probe=1");
        // The software encoder is chosen, and each of the three hardware options has a note.
        Assert.Equal("libx264", tx["chosen"]!.GetValue<string>());
        Assert.Equal(new[] { "nvenc", "qsv", "amf" }, tx["options"]!.AsArray().Select(o => o!["id"]!.GetValue<string>()));
        Assert.All(tx["options"]!.AsArray(), o => Assert.NotEqual("", o!["note"]!.GetValue<string>()));
        var net = own.Api("/api/net/probe");
        var lanRow = net["rows"]!.AsArray().First(r => r!["label"]!.GetValue<string>() == "LAN (inbound)")!;
        // The probe JSON is the failure message, so a failing LAN row shows the whole report.
        Assert.True(lanRow["ok"]!.GetValue<int>() == 1, net.ToJsonString());
        Assert.Equal(1, net["rows"]!.AsArray().First(r => r!["label"]!.GetValue<string>() == "Internet (inbound)")!["ok"]!.GetValue<int>());
        var remote = own.Post("/api/remote/test", "{}", own.Owner).Json;
        Assert.Equal((1, 200), (remote["ok"]!.GetValue<int>(), remote["status"]!.GetValue<int>()));
        // The last log file named flex-… holds the startup line.
        var logs = own.Api("/api/logs").AsArray();
        var name = logs.Last()!["name"]!.GetValue<string>();
        Assert.StartsWith("flex-", name);
        Assert.Contains("Flex Server starting", own.Api("/api/logs/tail?file=" + name).GetValue<string>());
        // A file name that climbs out of the logs folder answers 404.
        Assert.Equal(404, own.Get("/api/logs/tail?file=../config.json", own.Owner).Status);
    }

    [Fact]
    public void CorsAndThePublicSite() {
        // Only the listed origin may call the API from a browser.
        using var own = new Server(c => { c["AllowedOrigins"] = "https://app.example"; c["Bind"] = "all"; });
        // An OPTIONS preflight with the given Origin header.
        HttpResponseMessage Preflight(string origin) => own.Send(HttpMethod.Options, "/api/movies", null, null, r => r.Headers.Add("Origin", origin)).Raw;
        var ok = Preflight("https://app.example");
        Assert.Equal(204, (int)ok.StatusCode);
        Assert.Equal("https://app.example", ok.Headers.GetValues("Access-Control-Allow-Origin").Single());
        // An origin not in AllowedOrigins is refused with 403.
        Assert.Equal(403, (int)Preflight("https://evil.example").StatusCode);

        Directory.CreateDirectory(Path.Combine(own.Data, "website"));
        Directory.CreateDirectory(Path.Combine(own.Data, "downloads"));
        File.WriteAllText(Path.Combine(own.Data, "website", "index.html"), "<h1>Our media</h1>");
        File.WriteAllText(Path.Combine(own.Data, "downloads", "app.zip"), "zip");
        // Requests under the media.example host name get the public site: files from the website
        // and downloads folders.
        Server.Reply Site(string path) => own.Send(HttpMethod.Get, path, null, null, r => r.Headers.Host = "media.example");
        Assert.Equal("<h1>Our media</h1>", Site("/").Body);
        Assert.Equal("zip", Site("/downloads/app.zip").Body);
        // Files outside those folders answer 404, while /system/info still answers.
        Assert.Equal(404, Site("/config.json").Status);
        Assert.Equal("{\"server\":\"Flex\",\"api\":1}", Site("/system/info").Body);
    }

    [Fact]
    public void TrayActionsReachTheRunningServer() {
        // Running is true against the live server and false against a free port where nothing
        // listens.
        var tray = new Tray(s.Url);
        Assert.True(tray.Running());
        Assert.False(new Tray("http://127.0.0.1:" + Server.FreePort()).Running());
        using var lan = new Server(c => c["AllowUnauthLAN"] = true);
        // Scan needs no token here because the server allows unauthenticated LAN calls.
        Assert.True(new Tray(lan.Url).Scan());
    }

    [Fact]
    public void IdleTranscodeCachesExpire() {
        // Not started yet, so the cache folders exist before the server's first look at them.
        using var own = new Server(c => c["TranscodeRetentionHours"] = 24, start: false);
        var old = Path.Combine(own.Data, "transcode", "5001");
        var fresh = Path.Combine(own.Data, "transcode", "5002");
        Directory.CreateDirectory(Path.Combine(old, "240p"));
        Directory.CreateDirectory(Path.Combine(fresh, "240p"));
        // Made 30 hours stale, past the 24-hour retention, so only this folder is removed after
        // start.
        Directory.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-30));
        own.Start();
        Server.Until(() => !Directory.Exists(old), 30, "idle cache kept");
        Assert.True(Directory.Exists(fresh));
    }
}

/*
 * Checks how scanned movies and shows get their metadata and art from the providers, the local nfo
 * agent and manual matching, and how the server registers with a relay. The Shared fixture starts
 * one server with a TMDBKey over two movies and two shows without waiting for matching, so each
 * test calls Wait until its item reaches the state it needs. Tests needing other keys, agent
 * orders or relay settings start their own Server; the relay settings point at Stub.Url.
 */
using System.Text.Json.Nodes;

namespace Flex.Tests;

/// <summary>Matching against the providers' stand-in (stubs/), and the relay.</summary>
public class MetadataTests : IClassFixture<MetadataTests.Shared> {
    /// <summary>
    /// Unlike the FeatureTests fixture, this one returns as soon as the libraries are added.
    /// </summary>
    public class Shared : IDisposable {
        public readonly Server S = new(c => c["TMDBKey"] = "stub-key");
        public Shared() {
            var movies = Path.Combine(S.Root, "movies");
            Media.Clip(Path.Combine(movies, "The Quiet Harbor (2014).mp4"), 2, 240);
            Media.Clip(Path.Combine(movies, "Iron Orchard (2021).mp4"), 2, 240);
            var tv = Path.Combine(S.Root, "tv");
            Media.Clip(Path.Combine(tv, "Lantern Street", "Season 1", "Lantern Street S01E01.mp4"), 4, 240);
            Media.Clip(Path.Combine(tv, "Lantern Street", "Season 1", "Lantern Street S01E02.mp4"), 4, 240);
            Media.Clip(Path.Combine(tv, "Backyard Diaries", "Backyard Diaries S01E01.mp4"), 2, 240);
            // An episode nfo whose plot becomes the show's overview when no provider knows the
            // show.
            File.WriteAllText(Path.Combine(tv, "Backyard Diaries", "Backyard Diaries S01E01.nfo"), "<episodedetails><title>Backyard Diaries</title><plot>Home videos of the garden.</plot></episodedetails>");
            S.AddLibrary(movies, 0);
            S.AddLibrary(tv, 1);
        }
        public void Dispose() => S.Dispose();
    }

    private readonly Server s;
    public MetadataTests(Shared f) { s = f.S; }

    /// <summary>
    /// Polls the list for up to 90 seconds until an item whose key equals name exists and done
    /// holds for it; on timeout the message carries the last item seen, or nothing if none matched
    /// by name.
    /// </summary>
    private static JsonNode Wait(Server srv, string list, string key, string name, Func<JsonNode, bool> done) {
        JsonNode? hit = null;
        Server.Until(() => (hit = srv.Api(list).AsArray().FirstOrDefault(x => x![key]!.GetValue<string>() == name)) != null && done(hit), 90,
            name + " never got there: " + hit?.ToJsonString());
        return hit!;
    }

    /// <summary>
    /// Asserts the URL is served to the owner with status 200.
    /// </summary>
    private void Served(string url) => Assert.Equal(200, s.Get(url, s.Owner).Status);

    [Fact]
    public void MovieIsMatchedByTmdb() {
        // State 2 marks a provider match; 1 is where an item stays without a TMDB key.
        var m = Wait(s, "/api/movies", "title", "The Quiet Harbor", x => x["state"]!.GetValue<int>() == 2);
        Assert.Equal(2014, m["year"]!.GetValue<long>());
        Assert.Equal("A lighthouse keeper counts the ships that never come.", m["overview"]!.GetValue<string>());
        Assert.Contains("Drama", m["genre"]!.GetValue<string>());
        // Runtime is in milliseconds: 104 minutes × 60000 = 6,240,000.
        Assert.Equal(104 * 60000, m["runtime"]!.GetValue<long>());
        var cast = m["cast"]!.AsArray();
        Assert.Equal("Ada Marsh", cast[0]!["name"]!.GetValue<string>());
        // The first cast member has an image stored under /art/cast/, and the second has none, so
        // its img is empty.
        Assert.StartsWith("/art/cast/", cast[0]!["img"]!.GetValue<string>());
        Served(cast[0]!["img"]!.GetValue<string>());
        Assert.Equal("", cast[1]!["img"]!.GetValue<string>());
        Served(m["poster"]!.GetValue<string>());
        Served(m["backdrop"]!.GetValue<string>());
    }

    [Fact]
    public void ShowIsMatchedWithEpisodesAndSeasonArt() {
        var sh = Wait(s, "/api/shows", "name", "Lantern Street", x => x["state"]!.GetValue<int>() == 2);
        Assert.Equal("Channel Nine", sh["network"]!.GetValue<string>());
        JsonNode show = null!;
        // Polls the show for up to 90 seconds until every episode has a poster, since episode art
        // arrives after the show match.
        Server.Until(() => (show = s.Api("/api/show/" + sh["id"])!)["episodes"]!.AsArray().All(e => e!["poster"]!.GetValue<string>() != ""), 90, "episode art missing");
        var eps = show["episodes"]!.AsArray();
        Assert.Equal(new[] { "First Light", "Curfew" }, eps.Select(e => e!["title"]!.GetValue<string>()));
        // Air dates come as Unix milliseconds at midnight UTC.
        Assert.Equal(new DateTimeOffset(2019, 1, 14, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), eps[1]!["air"]!.GetValue<long>());
        Assert.StartsWith("/art/posters/", eps[0]!["poster"]!.GetValue<string>());
        Assert.StartsWith("/art/episodes/", eps[1]!["poster"]!.GetValue<string>()); // no still: a frame from the file
        Served(eps[1]!["poster"]!.GetValue<string>());
        // The season gets its own poster under /art/seasons/.
        var season = show["seasons"]![0]!["poster"]!.GetValue<string>();
        Assert.StartsWith("/art/seasons/", season);
        Served(season);
    }

    [Fact]
    public void ProviderEpisodeTitlesOutliveARescan() {
        var sh = Wait(s, "/api/shows", "name", "Lantern Street", x => x["state"]!.GetValue<int>() == 2);
        Func<string> first = () => s.Api("/api/show/" + sh["id"])["episodes"]![0]!["title"]!.GetValue<string>();
        Server.Until(() => first() == "First Light", 90, "episode title never filled");
        // Splitting on the scan summary marker gives one more part than the number of summaries
        // printed so far.
        int Passes() => s.Output.Split("] new=").Length;
        int before = Passes();
        Assert.Equal(200, s.Post("/api/scan", "{}", s.Owner).Status);
        // At least two more summaries after the scan request count as the rescan having ended.
        Server.Until(() => Passes() >= before + 2, 90, "rescan did not finish");
        // The rescan leaves the provider's title in place of the one from the file name.
        Assert.Equal("First Light", first());
    }

    [Fact]
    public void LocalAgentTakesTheNfoWhenNoProviderKnowsTheShow() {
        var sh = Wait(s, "/api/shows", "name", "Backyard Diaries", x => x["state"]!.GetValue<int>() == 2);
        Assert.Equal("Home videos of the garden.", sh["overview"]!.GetValue<string>());
    }

    [Fact]
    public void OwnerSearchesAndFixesAMatch() {
        var m = Wait(s, "/api/movies", "title", "Iron Orchard", x => x["state"]!.GetValue<int>() == 2);
        var found = s.Api("/api/match/search?q=harbor&kind=movie")["results"]!.AsArray();
        // A movie search for harbor returns ids 501 and 503, in that order.
        Assert.Equal(new[] { 501L, 503L }, found.Select(r => r!["id"]!.GetValue<long>()));
        // Matching to 503 rewrites the movie's title and year.
        var fix = s.Post("/api/match", new JsonObject { ["id"] = m["id"]!.GetValue<long>(), ["tmdbId"] = 503, ["kind"] = "movie" }, s.Owner).Json;
        Assert.Equal(1, fix["ok"]!.GetValue<int>());
        var fixedMovie = s.Api("/api/movies").AsArray().First(x => x!["id"]!.GetValue<long>() == m["id"]!.GetValue<long>())!;
        Assert.Equal("Harbor Lights", fixedMovie["title"]!.GetValue<string>());
        Assert.Equal(1998, fixedMovie["year"]!.GetValue<long>());
        // An id the provider lookup does not find gives an error and leaves the movie as it was.
        Assert.Equal("tmdb lookup failed", s.Post("/api/match", new JsonObject { ["id"] = m["id"]!.GetValue<long>(), ["tmdbId"] = 999 }, s.Owner).Json["error"]!.GetValue<string>());
    }

    [Fact]
    public void WithoutAKeyNothingMatchesUntilOneIsSetAndMetadataRefreshed() {
        // Its own server with no TMDB key, so the movie stays at state 1 and the matching
        // endpoints refuse.
        using var own = new Server();
        var dir = Path.Combine(own.Root, "movies");
        Media.Clip(Path.Combine(dir, "Paper Moons (2009).mp4"), 2, 240);
        own.AddLibrary(dir, 0);
        var m = Wait(own, "/api/movies", "title", "Paper Moons", x => x["state"]!.GetValue<int>() == 1);
        Assert.Equal("no TMDB key configured", own.Api("/api/match/search?q=paper")["error"]!.GetValue<string>());
        Assert.Equal("no TMDB key configured", own.Post("/api/match", new JsonObject { ["id"] = m["id"]!.GetValue<long>(), ["tmdbId"] = 502 }, own.Owner).Json["error"]!.GetValue<string>());

        // After these settings the agent lists come back changed: for movies tvdb is gone and omdb
        // appended; for shows tmdb, omdb and local follow tvdb.
        own.Post("/api/settings", new JsonObject { ["tmdbKey"] = "stub-key", ["movieAgents"] = "local,tvdb,tmdb", ["showAgents"] = "tvdb" }, own.Owner);
        var agents = own.Api("/api/agents");
        Assert.Equal(new[] { "local", "tmdb", "omdb" }, agents["movies"]!.AsArray().Select(a => a!["id"]!.GetValue<string>()));
        Assert.Equal(new[] { "tvdb", "tmdb", "omdb", "local" }, agents["shows"]!.AsArray().Select(a => a!["id"]!.GetValue<string>()));
        // With a key now set, refresh-metadata matches the one movie.
        var run = own.Post("/api/tasks/run", new JsonObject { ["id"] = "refresh-metadata" }, own.Owner).Json;
        Assert.Equal("1 item(s) matched", run["msg"]!.GetValue<string>());
        var after = Wait(own, "/api/movies", "title", "Paper Moons", x => x["state"]!.GetValue<int>() == 2);
        Assert.Equal("Two forgers fall for the same fake.", after["overview"]!.GetValue<string>());
    }

    [Fact]
    public void OmdbFirstTvdbFirstAndTheRelay() {
        // Its own server with all three provider keys, agent orders led by omdb for movies and
        // tvdb for shows, and a relay account with its correct secret.
        using var own = new Server(c => {
            c["TMDBKey"] = "stub-key"; c["OMDbKey"] = "stub-omdb"; c["TVDBKey"] = "stub-tvdb"; c["ProviderTermsAccepted"] = "2026-12-14";
            c["MovieAgents"] = "omdb,tmdb,local"; c["ShowAgents"] = "tvdb,tmdb,local";
            c["RelayUrl"] = Stub.Url + "/relay"; c["RelayAccount"] = "home-1"; c["RelaySecret"] = "s3cret-home-1";
        });
        var movies = Path.Combine(own.Root, "movies");
        Media.Clip(Path.Combine(movies, "Paper Moons (2009).mp4"), 2, 240);
        Media.Clip(Path.Combine(movies, "The Quiet Harbor (2014).mp4"), 2, 240);
        var tv = Path.Combine(own.Root, "tv");
        Media.Clip(Path.Combine(tv, "Salt and Timber", "Season 2", "Salt and Timber S02E01.mp4"), 2, 240);
        own.AddLibrary(movies, 0);
        own.AddLibrary(tv, 1);

        // OMDb knows Paper Moons: its rating and plot, no TMDB match after it.
        var paper = Wait(own, "/api/movies", "title", "Paper Moons", x => x["rating"]!.ToString() == "8.2");
        Assert.Equal("A forger and a forger's forger fall in love.", paper["overview"]!.GetValue<string>());
        // State stays 0 although OMDb filled in the rating and plot.
        Assert.Equal(0, paper["state"]!.GetValue<int>());
        // OMDb answers Response False for The Quiet Harbor, so TMDB matches it.
        Wait(own, "/api/movies", "title", "The Quiet Harbor", x => x["state"]!.GetValue<int>() == 2);

        // With tvdb first, the show gets its overview and a poster the server serves.
        var show = Wait(own, "/api/shows", "name", "Salt and Timber", x => x["state"]!.GetValue<int>() == 2);
        Assert.Equal("Wooden boats, built the slow way.", show["overview"]!.GetValue<string>());
        Assert.Equal(200, own.Get(show["poster"]!.GetValue<string>(), own.Owner).Status);

        // The relay accepted this account and secret.
        Assert.Equal("registered", own.Api("/api/relay")["state"]!.GetValue<string>());
    }

    [Fact]
    public void RelayRefusesAWrongSecret() {
        // The same relay account, with a secret the relay refuses.
        using var own = new Server(c => { c["RelayUrl"] = Stub.Url + "/relay"; c["RelayAccount"] = "home-1"; c["RelaySecret"] = "wrong"; });
        // Polls for up to 15 seconds until the relay state leaves idle, then expects the refusal
        // with its status code.
        Server.Until(() => own.Api("/api/relay")["state"]!.GetValue<string>() != "idle", 15, "relay never answered");
        Assert.Equal("rejected 403", own.Api("/api/relay")["state"]!.GetValue<string>());
    }
}

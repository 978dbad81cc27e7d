/*
 * Keeps the whole library database in memory as one document, loaded from and saved to db.json in
 * the data directory, and exposes its lists directly. Lookups by id go through dictionaries that
 * RebuildIndexes recomputes after loading and after every save. Items added straight to the lists
 * are therefore found by the Find methods and PlayFor only after Save has run.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flex;

/// <summary>
/// Serialized whole with System.Text.Json. Its members are fields, so OPT must set IncludeFields
/// for them to be written and read.
/// </summary>
internal class DbDoc {
    public List<Library> Libraries = new();
    public List<MovieItem> Movies = new();
    public List<ShowItem> Shows = new();
    public List<EpisodeItem> Episodes = new();
    public List<UserRec> Users = new();
    public List<PlayState> Playstates = new();
    public List<ArtRef> Art = new();
    public List<QueueJob> Jobs = new();
    public List<Collection> Collections = new();
    public Dictionary<string, List<UpNextItem>> UpNext = new();
    /// <summary>
    /// Holds the last id handed out. NewId increments before returning, so a fresh database hands
    /// out 1001 first.
    /// </summary>
    public long NextId = 1000;
}

internal class Store {
    public static readonly JsonSerializerOptions OPT = new JsonSerializerOptions {
        IncludeFields = true,
    };
    /// <summary>
    /// Static, so saves from every Store instance share one lock.
    /// </summary>
    private static object saveGate = new object();

    public List<Library> Libraries => db.Libraries;
    public List<MovieItem> Movies => db.Movies;
    public List<ShowItem> Shows => db.Shows;
    public List<EpisodeItem> Episodes => db.Episodes;
    public List<UserRec> Users => db.Users;
    public List<PlayState> Playstates => db.Playstates;
    public List<ArtRef> Art => db.Art;
    public List<QueueJob> Jobs => db.Jobs;
    public List<Collection> Collections => db.Collections;
    public Dictionary<string, List<UpNextItem>> UpNext => db.UpNext;
    public long NextId => db.NextId;
    private DbDoc db = new DbDoc();
    public string DataDir = "";
    public string DbPath => Path.Combine(DataDir, "db.json");

    /// <summary>
    /// Each index is swapped by reference and never changed in place, so a reader sees either the
    /// whole old dictionary or the whole new one.
    /// </summary>
    private volatile Dictionary<long, PlayState> _playByItem = new Dictionary<long, PlayState>();
    private volatile Dictionary<long, MovieItem> _movieById = new Dictionary<long, MovieItem>();
    private volatile Dictionary<long, ShowItem> _showById = new Dictionary<long, ShowItem>();
    private volatile Dictionary<long, EpisodeItem> _episodeById = new Dictionary<long, EpisodeItem>();
    private volatile Dictionary<long, List<EpisodeItem>> _epsByShow = new Dictionary<long, List<EpisodeItem>>();
    public void RebuildIndexes() {
        var pl = new Dictionary<long, PlayState>();
        foreach (var p in db.Playstates) pl[p.ItemId] = p;

        var movs = new Dictionary<long, MovieItem>();
        foreach (var m in db.Movies) movs[m.Id] = m;

        var shows = new Dictionary<long, ShowItem>();
        foreach (var s in db.Shows) shows[s.Id] = s;

        var eby = new Dictionary<long, EpisodeItem>();
        var bySh = new Dictionary<long, List<EpisodeItem>>();
        foreach (var e in db.Episodes) {
            eby[e.Id] = e;
            if (!bySh.TryGetValue(e.ShowId, out var L)) bySh[e.ShowId] = L = new List<EpisodeItem>();
            L.Add(e);
        }
        // Orders each show's episodes by Season*10000+Episode: season 2 episode 5 keys as 20005,
        // which sorts after season 1 episode 999 at 10999.
        foreach (var L in bySh.Values) L.Sort((a, b) => (a.Season * 10000 + a.Episode).CompareTo(b.Season * 10000 + b.Episode));

        _playByItem = pl;
        _movieById = movs;
        _showById = shows;
        _episodeById = eby;
        _epsByShow = bySh;
    }

    public Store(string dataDir) {
        DataDir = dataDir;
        Directory.CreateDirectory(dataDir);
        Load();
    }

    public void Load() {
        // With no file, the empty document from the field initializer stays in use.
        if (!File.Exists(DbPath)) return;
        try {
            string txt = File.ReadAllText(DbPath);
            db = JsonSerializer.Deserialize<DbDoc>(txt, OPT) ?? new DbDoc();
            // Every job comes back inactive, whatever state was saved.
            foreach (var j in db.Jobs) j.Active = false;
        } catch (Exception) {
            // An unreadable or unparsable file is renamed to db.json.bad and the in-memory
            // document is left as it was, so the next Save writes a new db.json.
            File.Move(DbPath, DbPath + ".bad", true);
        }
        RebuildIndexes();
    }

    public void Save() {
        lock (saveGate) {
            // Writing to a temporary file and then moving it over db.json means a failed write
            // leaves the previous file intact.
            string tmp = DbPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(db, OPT));
            File.Move(tmp, DbPath, true);
            RebuildIndexes();
        }
    }

    public long NewId() {
        db.NextId++;
        return db.NextId;
    }

    /// <summary>
    /// Items flagged Deleted count as not found.
    /// </summary>
    public MovieItem? FindMovie(long id) { return _movieById.TryGetValue(id, out var m) && !m.Deleted ? m : null; }
    public ShowItem? FindShow(long id) { return _showById.TryGetValue(id, out var s) && !s.Deleted ? s : null; }
    public EpisodeItem? FindEpisode(long id) { return _episodeById.TryGetValue(id, out var e) && !e.Deleted ? e : null; }
    /// <summary>
    /// Returns a new list in season and episode order with deleted episodes left out. An unknown
    /// show gives an empty list.
    /// </summary>
    public List<EpisodeItem> EpisodesFor(long showId) {
        if (!_epsByShow.TryGetValue(showId, out var L)) return new List<EpisodeItem>();
        var res = new List<EpisodeItem>(L.Count);
        foreach (var e in L) if (!e.Deleted) res.Add(e);
        return res;
    }

    public PlayState? PlayFor(long itemId) { return _playByItem.TryGetValue(itemId, out var p) ? p : null; }
    /// <summary>
    /// Creates the play state on first use. The Save at the end rebuilds the index, so PlayFor
    /// finds the new state on the next call. Each call writes the whole database.
    /// </summary>
    public void SetPlay(long itemId, long posMs, bool watched) {
        var s = PlayFor(itemId);
        if (s == null) {
            s = new PlayState { ItemId = itemId };
            Playstates.Add(s);
        }
        s.PositionMs = posMs;
        s.Watched = watched;
        s.UpdatedMs = NowMs();
        Save();
    }

    public List<long> AllowedLibraries(UserRec u) {
        // An empty allow-list on the user means access to every library.
        if (u.LibraryIds.Count == 0) return Libraries.Select(l => l.Id).ToList();
        return u.LibraryIds.ToList();
    }

    public List<UserRec> FindUsers(string q) {
        // Case-insensitive substring match on name or id. An empty query matches every user.
        q = q.ToLower();
        return Users.Where(u => u.Name.ToLower().Contains(q) || u.Id.ToLower().Contains(q)).ToList();
    }

    public long NowMs() { return DateTimeOffset.Now.ToUnixTimeMilliseconds(); }
}

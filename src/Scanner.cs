using System.Text.RegularExpressions;

namespace Flex;

internal class Scanner
{
    private static readonly HashSet<string> MEDIA_EXT =
        new HashSet<string>("mp4 mkv avi mov m4v webm wmv flv mpg mpeg ts m2ts mts m2v mpc m2t divx vob".Split(' '));

    // Live watchers, one per library. FileSystemWatcher raises many events for one
    // change, so the timer below debounces them into a single rescan.
    private static readonly Dictionary<long, FileSystemWatcher> _watchers = new();

    /// <summary>
    /// Watch library folders and rescan on change, so a library indexes itself as the
    /// folder changes instead of waiting for a manual scan. Idempotent - safe to call after
    /// every library edit; libraries already watched are skipped.
    /// </summary>
    public static void WatchLibraries(Store store, Action<Library> rescan)
    {
        // ToList takes a copy, so a library added while this runs does not break the loop.
        foreach (var lib in store.Libraries.ToList())
        {
            // Keyed by library id, so a library whose path changes keeps its old watcher until
            // UnwatchAll.
            if (_watchers.ContainsKey(lib.Id)) continue;
            // A missing folder is skipped without being recorded, so a later call can start
            // watching it once it exists.
            if (!Directory.Exists(lib.Path)) continue;
            try
            {
                var w = new FileSystemWatcher(lib.Path)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                // Each event restarts the 5-second one-shot timer, so a burst of changes triggers
                // a single rescan 5 seconds after the last event.
                var timer = new System.Timers.Timer(5000) { AutoReset = false };
                // The rescan runs on a thread-pool thread from the timer, not the caller's thread.
                timer.Elapsed += (_, __) => rescan(lib);
                // The timer goes with its watcher, so a pending rescan does not fire after UnwatchAll.
                w.Disposed += (_, __) => timer.Dispose();
                Action bump = () => { timer.Stop(); timer.Start(); };
                w.Created += (_, __) => bump();
                w.Changed += (_, __) => bump();
                w.Deleted += (_, __) => bump();
                w.Renamed += (_, __) => bump();
                w.EnableRaisingEvents = true;
                _watchers[lib.Id] = w;
            }
            catch { /* watching is best-effort; manual scans still work */ }
        }
    }

    /// <summary>Stop watching everything - call before dropping the store reference.</summary>
    public static void UnwatchAll()
    {
        // Disposing a watcher also disposes its debounce timer.
        foreach (var w in _watchers.Values) { try { w.Dispose(); } catch { } }
        _watchers.Clear();
    }

    /// <summary>
    /// Folder names are compared in lower case against this set, segment by segment below the
    /// library root.
    /// </summary>
    private static readonly HashSet<string> SKIP_DIR = new HashSet<string>("extras bonus features samples @thumbs .thumbs".Split(' '));

    public class Counts
    {
        public long New, Updated, Removed;
        /// <summary>
        /// Holds ids of both media items and shows.
        /// </summary>
        public HashSet<long> Touched = new HashSet<long>(); // items created/changed this pass - used by the batch metadata match
    }

    public static Counts Scan(Store store, Config cfg, Library lib)
    {
        var counts = new Counts();
        if (!Directory.Exists(lib.Path))
        {
            Log.Warn($"scan: library path missing: {lib.Path}");
            // The scan time is still stamped so a missing path is not retried as a never-scanned
            // library; no items are marked deleted in this case.
            lib.LastScanMs = store.NowMs(); store.Save();
            return counts;
        }
        Log.Info($"scan: START library {lib.Id} type={lib.Type} path={lib.Path}");
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Existing media, flattened from movies and episodes so we can match by path
        // regardless of type.
        var existing = new Dictionary<string, MediaBase>(StringComparer.OrdinalIgnoreCase);
        // Keys ignore case, so two paths differing only in case map to one entry and the later one
        // wins. A record this library soft-deleted is kept under its path unless a live one holds
        // it, so a returning file is revived rather than added again.
        foreach (var m in store.Movies) if (!m.Deleted || (m.LibraryId == lib.Id && !existing.ContainsKey(m.FilePath))) existing[m.FilePath] = m;
        foreach (var e in store.Episodes) if (!e.Deleted || (e.LibraryId == lib.Id && !existing.ContainsKey(e.FilePath))) existing[e.FilePath] = e;

        // Existing shows for this library, keyed by name, so a rescan reuses a show
        // instead of creating a duplicate for every episode it finds.
        var showByName = new Dictionary<string, ShowItem>();
        foreach (var s in store.Shows)
            if (s.LibraryId == lib.Id) showByName[s.Name.ToLower()] = s;

        // TV: find every folder that holds an episode-named file first. In those
        // folders only episode-named files are imported below.
        var epFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (lib.Type == LibraryType.TVShows)
        {
            // This first walk only collects folders; a folder with even one episode-named file
            // switches the stricter filter on for all its files.
            foreach (var f in Directory.EnumerateFiles(lib.Path, "*", SearchOption.AllDirectories))
                if (Regex.IsMatch(Path.GetFileNameWithoutExtension(f),
                    @"(?i)(\bs\d{1,2}\s*e\d{1,3}\b|^\d{1,2}(\d{2})[ ._-]|\b\d{1,2}x\d{2,3}\b)"))
                    epFolders.Add(Path.GetDirectoryName(f)!);
            Log.Info($"scan: {epFolders.Count} episode folder(s) in {lib.Path}");
        }

        foreach (var f in Directory.EnumerateFiles(lib.Path, "*", SearchOption.AllDirectories))
        {
            var name = Path.GetFileName(f);
            var ext = Path.GetExtension(f).ToLower().TrimStart('.');
            if (!MEDIA_EXT.Contains(ext) || name.StartsWith(".")) continue;
            var dir = Path.GetDirectoryName(f)!;
            bool skip = false;
            // Only path segments under the library root are checked, so a skip-word in the library
            // path itself does not exclude everything.
            foreach (var part in dir.Substring(lib.Path.Length).Split(Path.DirectorySeparatorChar))
                if (SKIP_DIR.Contains(part.ToLower())) { skip = true; break; }
            if (skip) continue;

            // Not part of the show: deleted scenes, interviews, featurettes, making-ofs,
            // bonus discs, etc. These are media files with their own duration and often
            // "S##E##"-style numbering, so importing them creates phantom episodes.
            // Filtered by name keyword on TV only.
            if (lib.Type == LibraryType.TVShows &&
                System.Text.RegularExpressions.Regex.IsMatch(name,
                    @"(?i)(bonus[ _.-]*disk|behind[ _.-]*the[ _.-]*scenes|interview|talks[ _.-]*about|deleted[ _.-]*scene|making[ _.-]*of|bloopers?|featurette|promo|archives?|storyboards?|sketchbook|cast[ _.-]*&[ _.-]*crew)"))
                continue;

            // In a TV library, a folder that holds episodes only yields episode-named
            // files; files in other folders are imported as they are.
            if (lib.Type == LibraryType.TVShows && epFolders.Contains(dir))
            {
                // Besides S01E02, 102 and 1x02 forms, this also accepts dates like 2021-03-04 as
                // episode names.
                var isEp = System.Text.RegularExpressions.Regex.IsMatch(
                    Path.GetFileNameWithoutExtension(name),
                    @"(?i)(\bs\d{1,2}\s*e\d{1,3}\b|^\d{1,2}\d{2}[ ._-]|\b\d{1,2}x\d{2,3}\b|^\d{4}[-.]\d{2}[-.]\d{2})");
                // In an episode folder, files that look like extras but carry no episode number
                // are dropped here.
                if (!isEp) continue;
            }

            // Skip sample and partial files.
            if (System.Text.RegularExpressions.Regex.IsMatch(name, @"(?i)\.(sample|partial)\."))
                continue;

            // Added before the change check, so unchanged files also count as found and are not
            // marked deleted below.
            found.Add(f);
            var fi = new FileInfo(f);
            long size = fi.Length;
            // LastWriteTime is local time; DateTimeOffset converts it to UTC milliseconds, so the
            // value stays comparable across time-zone changes.
            long mtime = new DateTimeOffset(fi.LastWriteTime).ToUnixTimeMilliseconds();

            // Known file - refresh only if it changed on disk, which is what makes a
            // rescan cheap.
            existing.TryGetValue(f, out var k);
            MediaBase item;
            if (k != null)
            {
                // Re-derive TV episode fields from the filename, so a stale
                // season/episode number from a prior bad parse gets re-extracted
                // in place rather than sitting wrong forever.
                if (lib.Type == LibraryType.TVShows && k is EpisodeItem kEp)
                {
                    // Re-parsing runs on every pass even for unchanged files, so changes to the
                    // title parser take effect on the next rescan.
                    var reparse = TitleParser.Parse(name, lib.Type);
                    // A file with no episode title keeps the one already stored (from the
                    // provider or an NFO).
                    if (kEp.Season != reparse.Season || kEp.Episode != reparse.Episode || (reparse.EpTitle != "" && kEp.EpTitle != reparse.EpTitle))
                    {
                        kEp.Season = reparse.Season;
                        kEp.Episode = reparse.Episode;
                        if (reparse.EpTitle != "") kEp.EpTitle = reparse.EpTitle;
                        // One file can add up to three to Updated in a single pass, so Updated
                        // counts field changes, not files.
                        counts.Updated++;
                    }
                    var newEpTitle = reparse.EpTitle != "" ? reparse.EpTitle : reparse.Title;
                    if (newEpTitle != "" && newEpTitle != kEp.Title)
                    {
                        kEp.Title = newEpTitle;
                        counts.Updated++;
                    }
                    // Re-derive the sub-show name too, so a stale name does not
                    // keep a folder under the wrong show. Falls back to the
                    // directory walk when the filename hasn't one.
                    var subName = reparse.ShowName;
                    if (subName == "")
                    {
                        var fd = Path.GetDirectoryName(f);
                        var parent = fd != null ? Path.GetFileName(fd) : "";
                        // A season-style parent folder is skipped so the show is named after the
                        // folder above it.
                        var seasonDir = (parent.Equals("seasons", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(parent, @"(?i)^(season|specials|extras|bonus|featurettes)\s*\d*$") || Regex.IsMatch(parent, @"(?i)^s\d{1,2}$")) && fd != null;
                        var resolved = seasonDir ? Path.GetDirectoryName(fd!) : fd;
                        var folderName = resolved != null ? Path.GetFileName(resolved) : "";
                        if (folderName != "" && !folderName.Equals("my tv shows", StringComparison.OrdinalIgnoreCase) && !folderName.Equals("tv shows", StringComparison.OrdinalIgnoreCase) &&
                            !folderName.Equals("seasons", StringComparison.OrdinalIgnoreCase) &&
                            !Regex.IsMatch(folderName, @"(?i)^(season\s*\d+|specials|extras|bonus|featurettes|s\d{1,2})$"))
                            subName = folderName.Trim();
                    }
                    // With no name from the file or the folders, the episode or file title becomes
                    // the show name.
                    if (subName == "") subName = reparse.EpTitle != "" ? reparse.EpTitle : reparse.Title;
                    if (subName != "" && subName != kEp.SubShowName)
                    {
                        kEp.SubShowName = subName;
                        var key = subName.ToLower();
                        if (!showByName.TryGetValue(key, out var kShow))
                        {
                            // Falls back to the whole store, which can reuse a show from another
                            // library, and the show found is not checked against this library.
                            kShow = store.Shows.FirstOrDefault(s => s.Name.ToLower() == key && !s.Deleted);
                            if (kShow == null)
                            {
                                kShow = new ShowItem { Id = store.NewId(), Name = subName, LibraryId = lib.Id };
                                store.Shows.Add(kShow);
                            }
                            showByName[key] = kShow;
                        }
                        kEp.ShowId = kShow.Id;
                        counts.Updated++;
                        counts.Touched.Add(kEp.Id);
                        counts.Touched.Add(kShow.Id);
                    }
                }
                // The episode reparse above has already run, so an unchanged file can still count
                // as updated.
                // A returning file is never unchanged: it is revived and probed below.
                if (k.FileSize == size && k.MTimeMs == mtime && !k.Deleted)
                {
                    // Unchanged - but backfill art once for setups that add a sidecar
                    // image after the fact.
                    if (k.PosterPath == "")
                    {
                        // Art is only backfilled here when no poster is set; an existing poster is
                        // never replaced for unchanged files.
                        PickLocalArt(k, Path.ChangeExtension(f, null), dir);
                    }
                    CacheLocalArt(store, k);
                    continue;
                }
                k.FileSize = size;
                k.MTimeMs = mtime;
                k.Deleted = false;
                // Probe results and audio tracks are cleared so the probe below runs on the changed
                // file.
                k.DurationMs = 0; k.Width = 0; k.Height = 0; k.VideoCodec = ""; k.AudioCodec = ""; k.Container = ""; k.DirectPlayable = false;
                k.AudioTracks.Clear();
                k.BitrateKbps = 0;   // file changed: invalidate the size-derived estimate too
                counts.Updated++;
                counts.Touched.Add(k.Id);
                item = k;
            }
            else
            {
                ParseResult parsed = TitleParser.Parse(name, lib.Type);
                // Any library type other than Movies is imported as episodes.
                if (lib.Type == LibraryType.Movies)
                {
                    item = new MovieItem { Id = store.NewId(), FilePath = f,
                        OriginalFilename = name,
                        Title = parsed.Title, Year = parsed.Year, SortTitle = parsed.Title, LibraryId = lib.Id };
                    store.Movies.Add((MovieItem)item);
                    // Added to the index so a second path differing only in case is treated as
                    // known rather than new.
                    existing[f] = item;
                    counts.New++;
                    counts.Touched.Add(item.Id);
                    Log.Info($"scan: NEW movie {item.Id} '{item.Title}' ({item.Year}) {Path.GetFileName(f)}");
                }
                else
                {
                    var ep = new EpisodeItem { Id = store.NewId(), FilePath = f,
                        OriginalFilename = name,
                        LibraryId = lib.Id,
                        Season = parsed.Season, Episode = parsed.Episode, EpTitle = parsed.EpTitle,
                        Title = parsed.EpTitle != "" ? parsed.EpTitle : parsed.Title };
                    // Sub-show name: filename if present, else the parent (or grandparent)
                    // directory. Strip Plex season folders and generic-library wrappers so we
                    // don't create a "Seasons" show.
                    var subName = parsed.ShowName;
                    if (subName == "")
                    {
                        var fdir = Path.GetDirectoryName(f);
                        var parent = fdir != null ? Path.GetFileName(fdir) : "";
                        var plexStyle = (parent.Equals("seasons", StringComparison.OrdinalIgnoreCase)
                            || Regex.IsMatch(parent, @"(?i)^(season|specials|extras|bonus|featurettes)\s*\d*$")
                            || Regex.IsMatch(parent, @"(?i)^s\d{1,2}$")) && fdir != null;
                        var resolvedDir = plexStyle ? Path.GetDirectoryName(fdir!) : fdir;
                        var folderName = resolvedDir != null ? Path.GetFileName(resolvedDir) : "";
                        if (folderName != "" && !folderName.Equals("seasons", StringComparison.OrdinalIgnoreCase) &&
                            !folderName.Equals("my tv shows", StringComparison.OrdinalIgnoreCase) && !folderName.Equals("tv shows", StringComparison.OrdinalIgnoreCase) &&
                            !Regex.IsMatch(folderName, @"(?i)^(season\s*\d+|specials|extras|bonus|featurettes|s\d{1,2})$"))
                            subName = folderName.Trim();
                    }
                    if (subName == "") subName = parsed.EpTitle != "" ? parsed.EpTitle : parsed.Title;
                    ep.SubShowName = subName;
                    var key = ep.SubShowName.ToLower();
                    if (!showByName.TryGetValue(key, out var sub))
                    {
                        // Unlike the rescan path, only the per-library map is checked before a new
                        // show is made.
                        sub = new ShowItem { Id = store.NewId(), Name = ep.SubShowName };
                        sub.LibraryId = lib.Id;
                        store.Shows.Add(sub);
                        showByName[key] = sub;
                    }
                    ep.ShowId = sub.Id;
                    item = ep;
                    store.Episodes.Add(ep);
                    existing[f] = ep;
                    counts.New++;
                    counts.Touched.Add(ep.Id);
                    counts.Touched.Add(sub.Id); // sub-show art/overview matched after the pass
                    Log.Info($"scan: NEW episode {ep.Id} '{ep.SubShowName}' S{ep.Season}E{ep.Episode} '{ep.EpTitle}' {Path.GetFileName(f)}");
                }
            }
            if (item.FilePath == "") item.FilePath = f; // ensure it's in the index we keyed by path
            item.FileSize = size;
            item.MTimeMs = mtime;
            // An empty title falls back to the file name without extension.
            item.Title = item.Title != "" ? item.Title : Path.GetFileNameWithoutExtension(f);

            // .nfo sidecar overrides title/plot/year/rating; sibling image becomes
            // the poster. Plain Jellyfin/Kodi conventions.
            var baseName = Path.ChangeExtension(f, null)!;
            var nfo = baseName + ".nfo";
            if (File.Exists(nfo))
            {
                // The NFO is applied on every scan of a new or changed file, so its values
                // override what the filename parser produced.
                var text = File.ReadAllText(nfo);
                ApplyNfo(item, text);
            }
            PickLocalArt(item, baseName, dir);
            // Cache the art the store now points at, so a library whose source
            // drive is offline still has posters. A rescan is the natural moment to
            // refresh the copies.
            CacheLocalArt(store, item);
            // FFprobe pass for files whose audio tracks are not known yet.
            if (item.AudioTracks == null || item.AudioTracks.Count == 0)
                Probe.Run(cfg, item);
        }

        if (lib.Type == LibraryType.TVShows)
        {
            // Second pass: show-level art, taken from the folders of each show's own
            // episodes.
            foreach (var s in store.Shows)
            {
                if (s.LibraryId != lib.Id || s.Deleted) continue;

                if (s.PosterPath != "" && File.Exists(s.PosterPath))
                {
                    CacheLocalArt(store, s);
                    continue;
                }

                // Deleted episodes can still be picked as the sample, since the filter only checks
                // for a path.
                var sample = store.EpisodesFor(s.Id).Find(e => e.FilePath != "");
                if (sample == null) continue;
                var folder = Path.GetDirectoryName(sample.FilePath);
                var grand = folder != null ? Path.GetDirectoryName(folder) : null;
                // The season folder itself can carry show-level art too.
                foreach (var dir in new[] { grand, folder }.Where(d => d != null && Directory.Exists(d)))
                {
                    foreach (var stem in new[] { "poster", "folder", "show" })
                        foreach (var ext in new[] { ".jpg", ".jpeg", ".png" })
                        {
                            var p = Path.Combine(dir!, stem + ext);
                            if (s.PosterPath == "" && File.Exists(p)) s.PosterPath = p;
                        }
                    foreach (var stem in new[] { "fanart", "backdrop" })
                        foreach (var ext in new[] { ".jpg", ".jpeg", ".png" })
                        {
                            var p = Path.Combine(dir!, stem + ext);
                            if (s.FanartPath == "" && File.Exists(p)) s.FanartPath = p;
                        }
                }
                // Cache after the walk so it covers the sidecars just picked up.
                CacheLocalArt(store, s);
            }
        }

        // Movies not seen this pass are soft-deleted; their records stay so a returning file can
        // be revived by path.
        foreach (var m in store.Movies)
            if (m.LibraryId == lib.Id && !m.Deleted && !found.Contains(m.FilePath))
            { m.Deleted = true; counts.Removed++; }
        foreach (var e in store.Episodes)
            if (e.LibraryId == lib.Id && !e.Deleted && !found.Contains(e.FilePath))
            { e.Deleted = true; counts.Removed++; }
        // A deleted show that has a live episode again (new or returning files) is revived.
        foreach (var s in store.Shows)
            if (s.LibraryId == lib.Id && s.Deleted && store.Episodes.Any(e => e.ShowId == s.Id && e.LibraryId == lib.Id && !e.Deleted))
                s.Deleted = false;
        // Shows are marked deleted once they have no live episode in this library, including shows
        // just created this pass if their episodes were dropped.
        foreach (var s in store.Shows)
            if (s.LibraryId == lib.Id && !s.Deleted && !store.Episodes.Any(e => e.ShowId == s.Id && e.LibraryId == lib.Id && !e.Deleted))
            { s.Deleted = true; counts.Removed++; }

        lib.LastScanMs = store.NowMs();
        store.Save();
        Log.Info($"scan: DONE library {lib.Id} new={counts.New} updated={counts.Updated} removed={counts.Removed} seen={found.Count}");
        return counts;
    }

    /// <summary>
    /// Copy an item's poster/backdrop/fanart into the data folder's "art"
    /// directory, so a copy exists while the source drive is offline. The
    /// store's paths are left as they are.
    /// </summary>
    private static void CacheLocalArt(Store store, MediaBase item)
    {
        // Cached file names use the item id, so an item removed from the store leaves its copies
        // behind.
        var artDir = Path.Combine(store.DataDir, "art");
        try
        {
            Cache(item.PosterPath, "poster");
            if (item is MovieItem mv) Cache(mv.BackdropPath, "backdrop");
            if (item is ShowItem sh) Cache(sh.FanartPath, "fanart");
        }
        catch { } // art is decoration; never fail a scan over it
        // Stops the method before the local function below, which only runs through the calls
        // above.
        return;

        void Cache(string src, string kind)
        {
            if (string.IsNullOrEmpty(src) || !File.Exists(src)) return;
            Directory.CreateDirectory(artDir);
            // Id + kind in the name: two items never collide, and a re-scan
            // overwrites in place. Always named .jpg.
            var dst = Path.Combine(artDir, item.Id + "_" + kind + ".jpg");
            // Skip when the cached copy is at least as new as the source.
            if (File.Exists(dst) && File.GetLastWriteTimeUtc(dst) >= File.GetLastWriteTimeUtc(src)) return;
            File.Copy(src, dst, true);
        }
    }

    private static void PickLocalArt(MediaBase item, string baseName, string dir)
    {
        // A sidecar with the video's own name wins over folder-level art and overwrites any poster
        // already set.
        foreach (var ext in new[] { ".jpg", ".jpeg", ".png", ".webp" })
        {
            var p = baseName + ext;
            if (File.Exists(p)) { item.PosterPath = p; break; }
        }
        if (item.PosterPath == "")
        {
            foreach (var stem in new[] { "poster", "folder", "show" })
                foreach (var ext in new[] { ".jpg", ".jpeg", ".png" })
                {
                    var p = Path.Combine(dir, stem + ext);
                    // The first match among poster, folder and show wins.
                    if (item.PosterPath == "" && File.Exists(p)) item.PosterPath = p;
                }
        }
        foreach (var stem in new[] { "fanart", "backdrop" })
            foreach (var ext in new[] { ".jpg", ".jpeg", ".png" })
            {
                var p = Path.Combine(dir, stem + ext);
                if (File.Exists(p))
                {
                    // Set only on the matching side of the class so we don't
                    // pollute a movie with TV bits.
                    if (item is ShowItem sGot) sGot.FanartPath = sGot.FanartPath != "" ? sGot.FanartPath : p;
                    else if (item is MovieItem mGot) mGot.BackdropPath = mGot.BackdropPath != "" ? mGot.BackdropPath : p;
                    // Only the first matching file is considered; an item that already has fanart
                    // or a backdrop keeps it.
                    break;
                }
            }
    }

    public static void ApplyNfo(MediaBase item, string text)
    {
        var m = Regex.Match(text, @"<title>([^<]+)</title>", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            item.Title = m.Groups[1].Value.Trim();
            // An episode NFO title often repeats the show name in front of
            // the episode name (e.g. "Show - S08E03 - Name"). Strip that
            // leading prefix when setting EpTitle.
            if (item is EpisodeItem eNfo)
            {
                var nfoTitle = item.Title;
                // Only a match after the start is treated as a leading show prefix; a title
                // starting with S01E02 keeps its text.
                var lead = Regex.Match(nfoTitle, @"(?i)\s*[Ss]\d{1,3}[\s._-]*[Ee]\d{1,4}\s*[-:]?\s*");
                if (lead.Success && lead.Index > 0)
                {
                    nfoTitle = nfoTitle.Substring(lead.Index + lead.Length);
                }
                else
                {
                    // Fallback: strip any leading "X - " prefix, e.g.
                    // "Show - 4x08 - Name".
                    var preDash = Regex.Match(nfoTitle, @"^(?:.*?)\s+-\s+");
                    // The lazy match cuts at the first " - ", so "Show - 4x08 - Name" leaves "4x08
                    // - Name".
                    if (preDash.Success) nfoTitle = nfoTitle.Substring(preDash.Length);
                }
                eNfo.EpTitle = nfoTitle.Trim();
            }
        }
        m = Regex.Match(text, @"<plot>([^<]+)</plot>", RegexOptions.IgnoreCase);
        if (m.Success) item.Overview = m.Groups[1].Value.Trim();
        m = Regex.Match(text, @"<year>(\d{4})</year>", RegexOptions.IgnoreCase);
        // Four digits always fit a long, so Parse cannot overflow here.
        if (m.Success) item.Year = long.Parse(m.Groups[1].Value);
        m = Regex.Match(text, @"<rating>([0-9.]+)</rating>", RegexOptions.IgnoreCase);
        // The pattern lets "1.2.3" through; a rating that does not parse is skipped.
        if (m.Success && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double rating)) item.Rating = rating;
    }
}

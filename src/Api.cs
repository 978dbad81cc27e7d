/*
 * Builds the server's JSON and HLS playlist responses by hand from the in-memory Store, the Auth
 * service, the Transcoder and the Metadata matcher handed to the constructor, and carries out the
 * admin actions behind them. Every string value goes through Q, so the concatenated JSON stays
 * valid whatever titles, paths or error messages contain. Read endpoints filter by Allowed, where
 * a null user passes every library check, and by Sees for playlists. Most write endpoints change
 * the Store's lists or Config in place and then call Save. Art links come from ArtUrl, which
 * checks the file on disk and adds its write time as a query value.
 */
using System.Text;
namespace Flex;
class Api {
  /// <summary>
  /// The five services are set once by the constructor and not reassigned, so every result reflects
  /// the Store's current in-memory lists at the time of the call.
  /// </summary>
  Config cfg; Store store; Auth auth; Transcoder tx; Metadata meta;
  /// <summary>
  /// RunTask("scan") invokes this on a new background thread and returns at once; when it is null
  /// the task still answers that a scan started.
  /// </summary>
  public System.Action? onScan; // set by the server: trigger a background rescan
  public Api(Config c,Store s,Auth a,Transcoder t,Metadata m){ cfg=c; store=s; auth=a; tx=t; meta=m; }
  static string Q(string s){ // JSON string escape
    var sb=new StringBuilder("\"");
    foreach(char ch in s){
      if(ch=='"'||ch=='\\'){sb.Append('\\');sb.Append(ch);}
      else if(ch=='\n') sb.Append("\\n");
      else if(ch=='\r') sb.Append("\\u000d");
      else if(ch=='\t') sb.Append("\\t");
      else if(ch=='\b') sb.Append("\\b");
      else if(ch=='\f') sb.Append("\\f");
      else if(ch<0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
      else sb.Append(ch);
    }
    return sb.Append('"').ToString();
  }
  // Backdrop art for an item, falling back to fanart. "" when neither exists.
  string BackdropUrl(MediaBase it){
    // ArtUrl returns "" when the file is absent, so the fanart lookup runs only then; with only
    // 42_fanart.jpg on disk, item 42 gets the fanart link.
    var b = ArtUrl("backdrop", it.Id + "_backdrop.jpg");
    return b != "" ? b : ArtUrl("fanart", it.Id + "_fanart.jpg");
  }
  // Cast as JSON: [{name,role,img}] — role is the character name.
  // Kept separate so the many MovieItem/ShowItem bodies below don't each need
  // surgery: they just splice the result in.
  string CastJson(MediaBase it){
    var s=new StringBuilder("[");
    foreach(var m in it.Cast){
      // The builder starts as "[", so a length above 1 means an element is already written and a
      // comma is needed; the other array builders here use the same test.
      if(s.Length>1)s.Append(',');
      // ProfilePath is passed through Q as stored and is not turned into an /art link.
      s.Append("{\"name\":"+Q(m.Name)+",\"role\":"+Q(m.Character)+",\"img\":"+Q(m.ProfilePath)+"}");
    }
    return s.Append(']').ToString();
  }
  // Audio and subtitle tracks as JSON, for both movies and episodes.
  // Kind is included so a client could merge the two lists into one menu.
  string TracksJson(MediaBase it){
    var s=new StringBuilder("[");
    // Audio tracks come first and subtitles after them, in one array. Booleans are written as 1 or
    // 0, and only audio entries carry channels.
    foreach(var a in it.AudioTracks){
      if(s.Length>1)s.Append(',');
      s.Append("{\"kind\":\"audio\",\"index\":").Append(a.Index)
       .Append(",\"codec\":").Append(Q(a.Codec))
       .Append(",\"language\":").Append(Q(a.Language))
       .Append(",\"title\":").Append(Q(a.Title))
       .Append(",\"channels\":").Append(a.Channels)
       .Append(",\"default\":").Append(a.Default?1:0)
       .Append(",\"forced\":").Append(a.Forced?1:0)
       .Append('}');
    }
    foreach(var x in it.SubtitleTracks){
      if(s.Length>1)s.Append(',');
      s.Append("{\"kind\":\"subtitle\",\"index\":").Append(x.Index)
       .Append(",\"codec\":").Append(Q(x.Codec))
       .Append(",\"language\":").Append(Q(x.Language))
       .Append(",\"title\":").Append(Q(x.Title))
       .Append(",\"default\":").Append(x.Default?1:0)
       .Append(",\"forced\":").Append(x.Forced?1:0)
       .Append('}');
    }
    return s.Append(']').ToString();
  }

  /// <summary>
  /// Movies, shows and episodes all use this, so posters are looked up by item id alone; for
  /// example, id 12 asks for 12_poster.jpg.
  /// </summary>
  string PosterUrl(long id){ return ArtUrl("poster", id + "_poster.jpg"); }

  string ArtUrl(string kind, string fileName){
    // Art.Resolve maps the kind and file name to a path under DataDir. An empty result or a
    // missing file yields "", which callers emit as an empty string.
    var p = Art.Resolve(store.DataDir, kind, fileName);
    if(string.IsNullOrEmpty(p)) return "";
    var fi = new FileInfo(p);
    if(!fi.Exists || fi.Directory==null) return "";

    // /art/<folder>/<fileName>, or /art/<fileName> when the file sits directly under art/.
    var typeDir = fi.Directory.Name;
    // Example: a file resolved to <DataDir>/art/<folder>/12_poster.jpg gives
    // /art/<folder>/12_poster.jpg?v=<ticks>. If the file sits directly in a folder named art (any
    // letter case), the folder part is dropped.
    var rel = typeDir.Equals("art", StringComparison.OrdinalIgnoreCase)
      ? fileName : typeDir + "/" + fileName;
    return "/art/" + rel + "?v=" + fi.LastWriteTimeUtc.Ticks; // cache-busted so a re-match shows at once
  }
  public string Login(string user,string pw){
    // The same secret is tried first as the password and then as the PIN. A PIN sign-in answers
    // with pin:1 and no avatar. An unknown user and a wrong secret give the same error.
    var u=auth.FindUser(user);
    if(u!=null && auth.CheckPassword(u,pw)) return "{\"token\":"+Q(auth.NewToken(u))+",\"id\":"+Q(u.Id)+",\"name\":"+Q(u.Name)+",\"avatar\":"+Q(u.Avatar)+"}";
    if(u!=null && auth.CheckPin(u,pw)) return "{\"token\":"+Q(auth.NewToken(u))+",\"id\":"+Q(u.Id)+",\"name\":"+Q(u.Name)+",\"pin\":1}";
    return "{\"error\":\"bad credentials\"}";
  }
  // Admin creates another user with a password and/or PIN
  public string CreateLogin(string adminToken,string name,string pw,string pin){
    // The caller's token must authenticate to an Admin. When CreateUser returns null, the reply is
    // bad input.
    var a=auth.Authenticate(adminToken); if(a==null||a.Role!=Role.Admin) return "{\"error\":\"admin only\"}";
    var u=auth.CreateUser(name,pw,pin,0,false); if(u==null) return "{\"error\":\"bad input\"}";
    return "{\"id\":"+Q(u.Id)+",\"name\":"+Q(u.Name)+"}";
  }
  public string UserJson(UserRec u){
    if(u==null) return "{}";
    // pin is "set" whenever a PIN hash is stored and "" otherwise, so the hash value is never
    // written out; a non-positive bitrate limit is written as 0.
    return "{\"id\":"+Q(u.Id)+",\"name\":"+Q(u.Name)+",\"role\":"+Q(u.Role==Role.Admin?"admin":"standard")+",\"pin\":"+Q(u.PinHash!=""?"set":"")+",\"avatar\":"+Q(u.Avatar)+",\"maxKbps\":"+(u.MaxBitrateKbps>0?u.MaxBitrateKbps.ToString():"0")+",\"libraries\":["+LibsJson(u)+"]}";
  }
  string LibsJson(UserRec u){
    var s=new StringBuilder();
    // Output follows the order of AllowedLibraries, not of store.Libraries. An allowed id with no
    // matching library is skipped. This builder starts empty, so the comma test checks for a
    // length above 0.
    foreach(var id in store.AllowedLibraries(u))
      foreach(var l in store.Libraries) if(l.Id==id){
        if(s.Length>0)s.Append(',');
        // The name falls back to the library path when empty, and any type other than Movies is
        // reported as tv.
        s.Append("{\"id\":"+l.Id+",\"name\":"+Q(l.Name!=""?l.Name:l.Path)+",\"type\":"+Q(l.Type==LibraryType.Movies?"movies":"tv")+",\"lastScan\":"+l.LastScanMs+"}");
      }
    return s.ToString();
  }
  // ---------- content ----------
  bool Allowed(UserRec? u,long libraryId)=>u==null || auth.Allowed(u,libraryId);
  // Same title+year under different files = one version group, best file first
  static string MovieKey(string title,long year)=>
    System.Text.RegularExpressions.Regex.Replace(title??"","(?i)[^a-z0-9]+"," ").Trim().ToLower()+"|"+year;

  // one pass over movies -> group map; call once per request, not once per row
  Dictionary<string,List<MovieItem>> BuildVersionMap(){
    var map=new Dictionary<string,List<MovieItem>>();
    foreach(var m in store.Movies){
      // Deleted movies are left out, so they never appear in any versions list.
      if(m.Deleted)continue;
      // Keys combine the library id with MovieKey, which lowercases the title and turns each run
      // of non-letters or non-digits into one space. For example, "Spider-Man: No Way Home" from
      // 2021 in library 3 gives "3|spider man no way home|2021", so copies in different libraries
      // never group together.
      var k=m.LibraryId+"|"+MovieKey(m.Title,m.Year);
      if(!map.TryGetValue(k,out var g))map[k]=g=new List<MovieItem>();
      g.Add(m);
    }
    // Sorts descending by height, then by bitrate. A 2160-line file comes before any 1080-line
    // one, and two 1080-line files at 8000 and 5000 kbps come out 8000 first.
    foreach(var g in map.Values)g.Sort((a,b)=>b.Height!=a.Height?b.Height.CompareTo(a.Height):b.BitrateKbps.CompareTo(a.BitrateKbps));
    return map;
  }

  // every copy of a movie — same title+year, different file — within one
  // library, this one included. Best file first.
  string VersionsJson(MovieItem m,Dictionary<string,List<MovieItem>> map){
    // Rebuilds the same key as BuildVersionMap so the lookup hits. The group includes this movie
    // itself, so a single-file movie gets a one-entry list; a key absent from the map gives [].
    var key=m.LibraryId+"|"+MovieKey(m.Title,m.Year);
    var s=new StringBuilder("[");
    if(map.TryGetValue(key,out var group)){
      foreach(var o in group){
        if(s.Length>1)s.Append(',');
        // file prefers OriginalFilename and falls back to the name part of FilePath; bitrate is
        // truncated to a whole number.
        s.Append("{\"id\":"+o.Id+",\"file\":"+Q(o.OriginalFilename!=""?o.OriginalFilename:Path.GetFileName(o.FilePath))
          +",\"path\":"+Q(o.FilePath)
          +",\"width\":"+o.Width+",\"height\":"+o.Height
          +",\"bitrate\":"+(long)o.BitrateKbps
          +",\"vcodec\":"+Q(o.VideoCodec)+",\"acodec\":"+Q(o.AudioCodec)
          +",\"size\":"+o.FileSize+",\"direct\":"+(o.DirectPlayable?1:0)+"}");
      }
    }
    return s.Append(']').ToString();
  }

  /// <summary>
  /// Empty strings and zeros are the "no filter" values PassesFilm checks for, so this overload
  /// applies only the title search and paging.
  /// </summary>
  public string MoviesJson(UserRec? u,string q,long limit,long offset)
    => MoviesJson(u,q,limit,offset,"","",0,0,0);

  public string MoviesJson(UserRec? u,string q,long limit,long offset,
      string watch,string genre,long year,long minHeight,double minRating){
    var s=new StringBuilder("[");
    var versions=BuildVersionMap(); // one pass, not one per row
    long count=0;
    foreach(var m in store.Movies){
      if(m.Deleted||!Allowed(u,m.LibraryId)) continue;
      // The search is a case-insensitive substring match on the title. It runs before the film
      // filters and before paging, so offsets count only matching movies.
      if(q!="" && !m.Title.ToLower().Contains(q.ToLower())) continue;
      if(!PassesFilm(m,watch,genre,year,minHeight,minRating)) continue;
      // count is compared before it is incremented, so the first offset matches are skipped. With
      // offset 20 and limit 10, matches 21 to 30 are written, and the 31st, whose count reaches 31
      // > 30, ends the loop. A limit of 0 or less means no upper bound.
      if(count++<offset) continue;
      if(limit>0 && count>offset+limit) break;
      if(s.Length>1)s.Append(',');
      // The overview is cut to its first 600 characters. The rating uses the invariant culture
      // with at most one decimal, so 6.84 is written 6.8 and no locale's comma separator reaches
      // the JSON. state maps Matched to 2, LowConfidence to 1 and anything else to 0.
      s.Append("{\"id\":"+m.Id+",\"title\":"+Q(m.Title)+",\"year\":"+m.Year
        +",\"rating\":"+m.Rating.ToString("0.#",System.Globalization.CultureInfo.InvariantCulture)+",\"runtime\":"+m.RuntimeMs
        +",\"genre\":"+Q(m.Genre)+",\"tagline\":"+Q(m.Tagline)+",\"cast\":"+CastJson(m)
        +",\"overview\":"+Q(m.Overview.Length>600?m.Overview.Substring(0,600):m.Overview)+",\"poster\":"+Q(PosterUrl(m.Id))
        +",\"backdrop\":"+Q(BackdropUrl(m))
        +",\"state\":"+(m.State==MatchState.Matched?2:m.State==MatchState.LowConfidence?1:0)
        +",\"direct\":"+(m.DirectPlayable?1:0)+",\"bitrate\":"+(long)m.BitrateKbps
        +",\"width\":"+m.Width+",\"height\":"+m.Height
        +",\"container\":"+Q(m.Container)+",\"vcodec\":"+Q(m.VideoCodec)+",\"acodec\":"+Q(m.AudioCodec)
        +",\"tracks\":"+TracksJson(m)
        +",\"versions\":"+VersionsJson(m,versions)
        +",\"path\":"+Q(m.FilePath)
        +",\"file\":"+Q(m.OriginalFilename!=""?m.OriginalFilename:Path.GetFileName(m.FilePath))
        +",\"libraryId\":"+m.LibraryId
        +",\"pos\":"+(store.PlayFor(m.Id)?.PositionMs??0)+",\"watched\":"+(store.PlayFor(m.Id)?.Watched==true?1:0)+"}");
    }
    return s.Append(']').ToString();
  }

  long UnwatchedCount(long showId){
    // An episode counts as unwatched when it has no playstate or one not marked watched; deleted
    // episodes are skipped.
    long n=0;
    foreach(var e in store.EpisodesFor(showId)){
      if(e.Deleted)continue;
      var p=store.PlayFor(e.Id);
      if(p==null||!p.Watched)n++;
    }
    return n;
  }

  // Film-level filters.
  bool PassesFilm(MediaBase it,string watch,string genre,long year,long minHeight,double minRating){
    // Each filter is off at its empty or zero value. watch acts only on "unwatched" or "watched";
    // any other non-empty value filters nothing.
    if(watch!=""){
      var p=store.PlayFor(it.Id);
      bool w=p!=null&&p.Watched;
      if(watch=="unwatched"&&w)return false;
      if(watch=="watched"&&!w)return false;
    }
    // Genre is a case-insensitive substring test against the whole genre string, so "action" also
    // matches "Action;Adventure".
    if(genre!="" && !(it.Genre??"").ToLower().Contains(genre.ToLower()))return false;
    if(year>0 && it.Year!=year)return false;
    // minHeight compares the item's own Height, and year needs an exact match.
    if(minHeight>0 && it.Height<minHeight)return false;
    if(minRating>0 && it.Rating<minRating)return false;
    return true;
  }

  // Values actually present in the library, so the filter chips only offer
  // choices that won't return nothing.
  public string FacetsJson(UserRec? u,string kind){
    // The sorted sets drop duplicates while collecting. Genres compare ordinally ignoring case, so
    // "Drama" and "drama" collapse into whichever was added first.
    var genres=new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
    var years=new SortedSet<long>();
    var heights=new SortedSet<long>();
    var ratings=new SortedSet<int>();
    void Take(MediaBase it){
      // Genres are split on ';' and trimmed, so "Action; Comedy" yields two entries. Zero years,
      // heights and ratings are left out.
      foreach(var g in (it.Genre??"").Split(';')) if(g.Trim()!="")genres.Add(g.Trim());
      if(it.Year>0)years.Add(it.Year);
      if(it.Height>0)heights.Add(it.Height);
      // Math.Round rounds halves to even, so a 6.5 rating lands on 6 and a 7.5 rating on 8.
      if(it.Rating>0)ratings.Add((int)Math.Round(it.Rating));
    }
    // kind "show" reads shows; any other value, empty included, reads movies.
    if(kind=="show"){ foreach(var s in store.Shows) if(!s.Deleted&&Allowed(u,s.LibraryId))Take(s); }
    else { foreach(var m in store.Movies) if(!m.Deleted&&Allowed(u,m.LibraryId))Take(m); }
    var b=new StringBuilder("{\"genres\":[");bool f=true;
    foreach(var g in genres){if(!f)b.Append(',');f=false;b.Append(Q(g));}
    b.Append("],\"years\":[");f=true;
    // Years and ratings are written highest first by reversing the ascending sets, while genres
    // and heights stay ascending.
    foreach(var y in years.Reverse()){if(!f)b.Append(',');f=false;b.Append(y);}
    b.Append("],\"heights\":[");f=true;
    foreach(var h in heights){if(!f)b.Append(',');f=false;b.Append(h);}
    b.Append("],\"ratings\":[");f=true;
    foreach(var r in ratings.Reverse()){if(!f)b.Append(',');f=false;b.Append(r);}
    return b.Append("]}").ToString();
  }
  /// <summary>
  /// SearchJson uses this two-argument form, so shows are never paged there.
  /// </summary>
  public string ShowsJson(UserRec? u,string q)=>ShowsJson(u,q,0,0);
  public string ShowsJson(UserRec? u,string q,long limit,long offset)=>ShowsJson(u,q,limit,offset,"","",0,0,0);

  public string ShowsJson(UserRec? u,string q,long limit,long offset,
      string watch,string genre,long year,long minHeight,double minRating){
    var s=new StringBuilder("[");long count=0;
    foreach(var sh in store.Shows){
      if(sh.Deleted||!Allowed(u,sh.LibraryId)) continue;
      if(q!="" && !sh.Name.ToLower().Contains(q.ToLower())) continue;
      // PassesFilm is built for movies; shows have no height so that filter
      // would wrongly reject every one of them. Check the fields that apply.
      if(genre!="" && !(sh.Genre??"").ToLower().Contains(genre.ToLower()))continue;
      if(year>0 && sh.Year!=year)continue;
      if(minRating>0 && sh.Rating<minRating)continue;
      if(watch!=""){
        long unwatched=UnwatchedCount(sh.Id);
        // A show counts as fully watched only when it has episodes and none of them is unwatched.
        // A show with no episodes is therefore listed under "unwatched" and never under "watched".
        bool fullyWatched=store.EpisodesFor(sh.Id).Count>0 && unwatched==0;
        if(watch=="unwatched"&&fullyWatched)continue;
        if(watch=="watched"&&!fullyWatched)continue;
      }
      // Paging works as in MoviesJson: offset and limit count only shows that passed every filter.
      if(count++<offset) continue;
      if(limit>0 && count>offset+limit) break;
      if(s.Length>1)s.Append(',');
      // unwatched and episodes are computed again here for the output, even when the watch filter
      // has already counted them.
      s.Append("{\"id\":"+sh.Id+",\"name\":"+Q(sh.Name)+",\"year\":"+sh.Year
        +",\"overview\":"+Q(sh.Overview.Length>600?sh.Overview.Substring(0,600):sh.Overview)
        +",\"rating\":"+sh.Rating.ToString("0.#",System.Globalization.CultureInfo.InvariantCulture)+",\"genre\":"+Q(sh.Genre)+",\"network\":"+Q(sh.Network)
        +",\"cast\":"+CastJson(sh)+",\"poster\":"+Q(PosterUrl(sh.Id))
        +",\"state\":"+(sh.State==MatchState.Matched?2:sh.State==MatchState.LowConfidence?1:0)
        +",\"path\":"+Q(sh.FilePath)
        +",\"unwatched\":"+UnwatchedCount(sh.Id)
        +",\"episodes\":"+store.EpisodesFor(sh.Id).Count+",\"libraryId\":"+sh.LibraryId+"}");
    }
    return s.Append(']').ToString();
  }
  // A show's own page: overview, art, then the full episode list grouped by season.
  public string ShowJson(UserRec? u,long id){
    // A missing show and a show in a library the user may not see both give {}.
    var sh=store.FindShow(id); if(sh==null||!Allowed(u,sh.LibraryId)) return "{}";
    var s=new StringBuilder("{\"id\":"+id+",\"name\":"+Q(sh.Name)+",\"year\":"+sh.Year
      +",\"overview\":"+Q(sh.Overview)+",\"rating\":"+sh.Rating.ToString("0.#",System.Globalization.CultureInfo.InvariantCulture)
      +",\"genre\":"+Q(sh.Genre)+",\"network\":"+Q(sh.Network)
      +",\"poster\":"+Q(PosterUrl(sh.Id))+",\"backdrop\":"+Q(BackdropUrl(sh))+",\"cast\":"+CastJson(sh)+",\"seasons\":[");
    // group by season number
    long lastS=-999,scount=0;
    // lastS starts at -999, so the first episode always opens a season entry, season 0 included. A
    // new entry is written whenever the season differs from the previous episode's, so each season
    // appears once as long as EpisodesFor returns a season's episodes together.
    var all=store.EpisodesFor(id);
    foreach(var e in all){
      if(e.Season!=lastS){ lastS=e.Season;
        // The count walks the whole list for this season: episodes in seasons 1, 1 and 2 give
        // {season 1, episodes 2} and {season 2, episodes 1}. Season art is looked up as
        // <showId>_<season>.jpg.
        long n=0; foreach(var x in all) if(x.Season==e.Season)n++;
        if(scount++>0)s.Append(',');
        s.Append("{\"season\":"+e.Season+",\"episodes\":"+n+",\"poster\":"+Q(ArtUrl("season",id+"_"+e.Season+".jpg"))+"}");
      }
    }
    // EpisodesJson takes only a show id, so the access check at the top of this method covers the
    // episode list as well.
    s.Append("],\"episodes\":").Append(EpisodesJson(id)).Append('}');
    return s.ToString();
  }
  public string EpisodesJson(long showId){
    var s=new StringBuilder("[");
    // Episodes are written in EpisodesFor order with no filtering here. pos and watched come from
    // the item's playstate and are 0 when none exists.
    foreach(var e in store.EpisodesFor(showId)){
      if(s.Length>1)s.Append(',');
      s.Append("{\"id\":"+e.Id+",\"s\":"+e.Season+",\"e\":"+e.Episode+",\"title\":"+Q(e.EpTitle)
        +",\"air\":"+e.AirDateMs+",\"poster\":"+Q(PosterUrl(e.Id))
        +",\"direct\":"+(e.DirectPlayable?1:0)+",\"bitrate\":"+(long)e.BitrateKbps
        +",\"width\":"+e.Width+",\"height\":"+e.Height
        +",\"tracks\":"+TracksJson(e)
        +",\"path\":"+Q(e.FilePath)
        +",\"file\":"+Q(e.OriginalFilename!=""?e.OriginalFilename:Path.GetFileName(e.FilePath))
        +",\"duration\":"+(long)e.DurationMs
        +",\"pos\":"+(store.PlayFor(e.Id)?.PositionMs??0)+",\"watched\":"+(store.PlayFor(e.Id)?.Watched==true?1:0)+"}");
    }
    return s.Append(']').ToString();
  }
  public string ContinueJson(UserRec? u){
    var s=new StringBuilder("[");
    foreach(var p in store.Playstates){
      // Only started, unfinished playstates count; a watched item or a position of 0 or less is
      // skipped.
      if(p.Watched||p.PositionMs<=0)continue;
      // Movies are looked up first, then episodes. An id that matches neither is skipped, and so
      // is one outside the user's libraries.
      MediaBase? it=store.FindMovie(p.ItemId) ?? (MediaBase?)store.FindEpisode(p.ItemId);
      if(it==null||!Allowed(u,it.LibraryId))continue;
      if(s.Length>1)s.Append(',');
      s.Append("{\"id\":"+it.Id+",\"title\":"+Q(it.Title)+",\"pos\":"+p.PositionMs+",\"poster\":"+Q(PosterUrl(it.Id))+"}");
    }
    return s.Append(']').ToString();
  }
  public string SearchJson(UserRec? u,string q){
    // MoviesJson and ShowsJson lowercase the query again, so this step changes nothing there.
    // Movies are capped at 20 results and shows have no cap.
    q=q.ToLower();
    var s=new StringBuilder("{\"movies\":");
    s.Append(MoviesJson(u,q,20,0));
    s.Append(",\"shows\":").Append(ShowsJson(u,q)).Append('}');
    return s.ToString();
  }
  public string StatusJson(){
    long probed=0,matched=0;
    // probed counts live movies with a known duration, and matched counts live movies and shows.
    // The totals below use the raw list counts, deleted records included.
    foreach(var m in store.Movies){ if(m.Deleted)continue; if(m.DurationMs>0)probed++; if(m.State==MatchState.Matched)matched++; }
    foreach(var s in store.Shows){ if(s.Deleted)continue; if(s.State==MatchState.Matched)matched++; }
    // The library list comes from LibsJson with a SystemAdmin, a user record whose role is Admin.
    return "{\"movies\":"+store.Movies.Count+",\"shows\":"+store.Shows.Count+",\"episodes\":"+store.Episodes.Count
      +",\"jobs\":"+store.Jobs.Count+",\"activeJobs\":"+tx.ActiveCount()+",\"probed\":"+probed+",\"matched\":"+matched
      +",\"version\":"+Q(Version.Number)
      +",\"libraries\":["+LibsJson(new SystemAdmin())+"]}";
  }
  /// <summary>
  /// Keys are returned as stored, but the relay secret appears only as a 0/1 flag; a null HwAccel
  /// reads as "auto".
  /// </summary>
  public string SettingsJson()=>"{\"name\":"+Q(cfg.Name)+",\"port\":"+cfg.Port+",\"bind\":"+Q(cfg.Bind)+",\"allowUnauth\":"+(cfg.AllowUnauthLAN?1:0)+",\"publicUrl\":"+Q(cfg.PublicURL)+",\"tmdbKey\":"+Q(cfg.TMDBKey)+",\"tmdbBundled\":"+(cfg.UsingBundledTmdb?1:0)+",\"tvdbKey\":"+Q(cfg.TVDBKey)+",\"remoteCap\":"+cfg.RemoteCapKbps+",\"maxTranscodes\":"+cfg.MaxConcurrentTranscodes+",\"scanner\":"+(cfg.Scanner?1:0)+",\"hwAccel\":"+Q(cfg.HwAccel??"auto")+",\"allowedOrigins\":"+Q(cfg.AllowedOrigins??"")+",\"omdbKey\":"+Q(cfg.OMDbKey)+",\"providerTermsAccepted\":"+Q(cfg.ProviderTermsAccepted??"")+",\"movieAgents\":"+Q(cfg.MovieAgents??"")+",\"showAgents\":"+Q(cfg.ShowAgents??"")+",\"relayUrl\":"+Q(cfg.RelayUrl??"")+",\"relayAccount\":"+Q(cfg.RelayAccount??"")+",\"relaySecretSet\":"+(string.IsNullOrEmpty(cfg.RelaySecret)?0:1)+"}";
  public bool UpdateSettings(string name,long port,string tmdb,string tvdb,long cap,long maxTx,string bind,long allowUnauth,
                             string? hwAccel=null,string? allowedOrigins=null,string? publicUrl=null,string? omdbKey=null,
                             string? movieAgents=null,string? showAgents=null,
                             string? relayUrl=null,string? relayAccount=null,string? relaySecret=null,
                             long providerAccepted=-1){
    // Each argument has a "leave alone" value: "" for the plain strings, 0 or less for port and
    // maxTx, below 0 for cap and allowUnauth, and null for the optional ones. Passing
    // providerAccepted=1 stamps today's UTC date first, so one call can both accept the terms and
    // supply a TVDB or OMDb key.
    if(providerAccepted==1)cfg.ProviderTermsAccepted=DateTime.UtcNow.ToString("yyyy-MM-dd");
    // a TVDB or OMDb key is only taken once the provider terms have been accepted
    if((tvdb!=""||!string.IsNullOrEmpty(omdbKey)) && string.IsNullOrEmpty(cfg.ProviderTermsAccepted)) return false;
    // A call refused by the terms check returns before any field changes and before Save.
    if(name!="")cfg.Name=name;
    if(port>0)cfg.Port=(int)port;
    if(tmdb!="")cfg.TMDBKey=tmdb;
    if(tvdb!="")cfg.TVDBKey=tvdb;
    if(publicUrl!=null) cfg.PublicURL=publicUrl.Trim();
    // cap accepts 0, which stores a zero remote cap; allowUnauth turns the setting on with 1 and
    // off with 0.
    if(cap>=0)cfg.RemoteCapKbps=cap;
    if(maxTx>0)cfg.MaxConcurrentTranscodes=(int)maxTx;
    if(bind!="")cfg.Bind=bind;
    if(allowUnauth>=0)cfg.AllowUnauthLAN=allowUnauth==1;
    if(hwAccel!=null && hwAccel!=""){ cfg.HwAccel=hwAccel; Hardware.Detect(cfg,true); } // rescan when mode changes
    if(allowedOrigins!=null) cfg.AllowedOrigins=allowedOrigins;
    if(omdbKey!=null && omdbKey!="") cfg.OMDbKey=omdbKey;
    // Agents.Save gets true for the movie list and false for the show list. An empty string is
    // still passed through, unlike the keys above.
    if(movieAgents!=null) Agents.Save(cfg,true,movieAgents);
    if(showAgents!=null)  Agents.Save(cfg,false,showAgents);
    if(relayUrl!=null) cfg.RelayUrl=relayUrl.Trim();
    if(relayAccount!=null) cfg.RelayAccount=relayAccount.Trim();
    if(!string.IsNullOrEmpty(relaySecret)) cfg.RelaySecret=relaySecret; // never lose a stored secret to an empty field
    // All changes are written by this one Save at the end.
    cfg.Save();
    return true;
  }
  public string UsersJson(){
    var s=new StringBuilder("[");
    foreach(var u in store.Users){
      if(s.Length>1)s.Append(',');
      // Unlike UserJson, this lists every user with no PIN state, avatar or libraries, and writes
      // maxKbps exactly as stored.
      s.Append("{\"id\":"+Q(u.Id)+",\"name\":"+Q(u.Name)+",\"role\":"+Q(u.Role==Role.Admin?"admin":"standard")+",\"maxKbps\":"+u.MaxBitrateKbps+",\"allowDelete\":"+(u.AllowDelete?1:0)+"}");
    }
    return s.Append(']').ToString();
  }
  public string Master(UserRec? u,long id){
    // Movies are looked up before episodes, and the id is the transcoder session key either way.
    // An unknown or disallowed id returns "", an empty body.
    MediaBase? m=store.FindMovie(id); if(m==null) m=store.FindEpisode(id);
    if(m==null) return "";
    if(u!=null && !Allowed(u,m.LibraryId))return ""; // other users' libraries don't exist for them
    // The user's own limit wins when it is positive; otherwise the server-wide remote cap applies.
    // A 4000 kbps user limit overrides a 20000 kbps server cap, and a limit of 0 falls back to the
    // server cap.
    long cap=u!=null && u.MaxBitrateKbps>0 ? u.MaxBitrateKbps : cfg.RemoteCapKbps;
    // The same cap goes to Ensure and to Ladder.For below, so the rungs listed match the bitrate
    // the session was started with.
    tx.Ensure(id,m,cap);
    tx.Touch(id); // a live master is using the session — keep it from the reaper
    var s=new StringBuilder("#EXTM3U\n#EXT-X-VERSION:6\n#EXT-X-INDEPENDENT-SEGMENTS\n");
    // List every audio track as its own stream, so a player can switch
    // languages at playback rather than needing a remux up front.
    foreach(var a in m.AudioTracks){
      var name="audio-"+a.Index;
      if(!tx.Ready(id,name)&&!tx.Pending(id,name))continue; // surface as they finish
      // A missing language becomes und. The label prefers the track title, then the upper-cased
      // language, then "Audio N".
      var lang=a.Language!=""?a.Language:"und";
      var label=a.Title!=""?a.Title:(a.Language!=""?a.Language.ToUpper():"Audio "+a.Index);
      var def=a.Default?"YES":"NO";var forced=a.Forced?"YES":"NO";
      s.Append("#EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID=\"audio\",NAME="+Q(label)+",LANGUAGE="+Q(lang)
        +",DEFAULT="+def+",AUTOSELECT=YES,FORCED="+forced
        +",URI=\"/video/"+id+"/"+name+"/index.m3u8\"\n");
    }
    // subtitle tracks, once they are ready
    foreach(var x in m.SubtitleTracks){
      var name="subtitle-"+x.Index;
      // Unlike audio, a pending subtitle is not enough; it is listed only once Ready.
      if(!tx.Ready(id,name))continue;
      var lang=x.Language!=""?x.Language:"und";
      var label=x.Title!=""?x.Title:(x.Language!=""?x.Language.ToUpper():"Subtitle "+x.Index);
      var def=x.Default?"YES":"NO";var forced=x.Forced?"YES":"NO";
      s.Append("#EXT-X-MEDIA:TYPE=SUBTITLES,GROUP-ID=\"subs\",NAME="+Q(label)+",LANGUAGE="+Q(lang)
        +",DEFAULT="+def+",AUTOSELECT=YES,FORCED="+forced
        +",URI=\"/video/"+id+"/"+name+"/index.m3u8\"\n");
    }
    foreach(var rung in Ladder.For(m,cap)){
      if(!tx.Ready(id,rung.Name)&&!tx.Pending(id,rung.Name))continue; // surface as they finish
      // Bandwidth is in bits per second: a rung with no explicit Bandwidth at 4000 kbps advertises
      // 4000000.
      var bw=rung.Bandwidth>0?rung.Bandwidth:rung.BitrateKbps*1000;
      // The rung's height is capped at the source's. With a 1080-line source, a 720 rung stays 720
      // and a 2160 rung drops to 1080. A rung with no height, or a source of unknown height, uses
      // the other value.
      var h=rung.Height>0?Math.Min(rung.Height,m.Height>0?m.Height:rung.Height):m.Height;
      // Width keeps the source aspect: 1920*720/1080 = 1280, giving 1280x720. Math.Max avoids
      // dividing by a zero source height, and an unknown source width falls back to 640.
      var attrs="BANDWIDTH="+bw+",RESOLUTION="+((m.Width>0? m.Width*h/Math.Max(1L,m.Height) : 640)+"x"+h)+",NAME="+Q(rung.Label);
      // AUDIO and SUBTITLES name the groups used in the EXT-X-MEDIA lines above. Each is added
      // whenever the item has tracks of that kind.
      if(m.AudioTracks.Count>0) attrs+=",AUDIO=\"audio\"";
      if(m.SubtitleTracks.Count>0) attrs+=",SUBTITLES=\"subs\"";
      s.Append("#EXT-X-STREAM-INF:"+attrs+"\n");
      s.Append("/video/"+id+"/"+rung.Name+"/index.m3u8\n");
    }
    return s.ToString();
  }
  // lazy folder browser: one level at a time (server-side directory picker)
  // empty path = drive/volume roots
  public string BrowseJson(string path){
    // parent lets the picker step up a level. Every failure is swallowed, so an unreadable or
    // missing path yields an empty drives list rather than an error.
    var s=new StringBuilder("{\"path\":"+Q(path)+",\"parent\":"+Q(ParentOf(path))+",\"drives\":[");
    bool first=true;
    if(string.IsNullOrEmpty(path)){
      // At the root level only ready drives are listed, named like "D:\ (Media)", with the drive
      // type shown when there is no volume label.
      try{ foreach(var d in DriveInfo.GetDrives()) if(d.IsReady){ if(!first)s.Append(','); first=false; s.Append("{\"name\":"+Q(d.Name+" ("+(d.VolumeLabel!=""?d.VolumeLabel:d.DriveType.ToString())+")")+",\"path\":"+Q(d.RootDirectory.FullName)+"}"); } }catch{}
    } else {
      // Lists one level of subfolders. Hidden or system folders, and folders whose attributes
      // cannot be read, are skipped one at a time, so a single bad entry does not end the listing.
      try{ if(Directory.Exists(path)) foreach(var d in Directory.GetDirectories(path)){ try{ if((File.GetAttributes(d)&(FileAttributes.Hidden|FileAttributes.System))!=0)continue; }catch{continue;} if(!first)s.Append(','); first=false; s.Append("{\"name\":"+Q(Path.GetFileName(d))+",\"path\":"+Q(d)+"}"); } }catch{}
    }
    return s.Append("]}").ToString();
  }
  /// <summary>
  /// Trailing separators are trimmed first, so "/media/movies/" gives "/media" and not
  /// "/media/movies". An empty path, or one GetDirectoryName rejects, gives "".
  /// </summary>
  static string ParentOf(string path){ if(string.IsNullOrEmpty(path))return ""; try{var p=Path.GetDirectoryName(path.TrimEnd('\\','/'));return p??"";}catch{return "";} }
  // ---------- maintenance ----------
  /// <summary>Every task the Admin ▸ Tasks tab offers. Kept here (not in the
  /// client) so adding one is a server change, and the client just renders.</summary>
  public string TaskListJson(){
    var s=new StringBuilder("[");
    // These ids must match the case labels in RunTask; an id with no case there is answered with
    // "unknown task".
    var ts=new (string id,string name,string help)[]{
      ("scan","Scan libraries","Walk every library folder and pick up new or changed media."),
      ("refresh-metadata","Refresh metadata","Re-run title matching and re-download artwork for unmatched items."),
      ("rebuild-thumbs","Rebuild thumbnails","Drop the resized poster cache so every grid regenerates its own sizes."),
      ("optimize-db","Optimize database","Remove tombstoned items and dangling art references, then rewrite db.json."),
      ("organize-art","Organize artwork","Move any flat files in data/art into posters/backdrops/fanart/cast folders."),
      ("clear-cache","Clear caches","Delete generated thumbnails and stale transcode folders.")};
    for(int i=0;i<ts.Length;i++){
      if(i>0)s.Append(',');
      s.Append("{\"id\":"+Q(ts[i].id)+",\"name\":"+Q(ts[i].name)+",\"help\":"+Q(ts[i].help)+"}");
    }
    return s.Append(']').ToString();
  }

  public string RunTask(UserRec? u,string id){
    // Only an Admin may run tasks. A null user is refused here, although Allowed lets null through
    // elsewhere.
    if(u==null||u.Role!=Role.Admin) return "{\"error\":\"admin only\"}";
    switch(id){
      case "scan":
        // hand the rescan to the server's hook on a background thread
        if(onScan!=null) new System.Threading.Thread(()=>onScan()){IsBackground=true}.Start();
        // The scan is not awaited, so the message only means the scan was started.
        return "{\"ok\":1,\"msg\":\"Library scan started\"}";
      case "refresh-metadata":{
        // Matching runs synchronously over every library, and the per-library counts are summed
        // before one Save.
        long n=0; foreach(var l in store.Libraries) n+=meta.MatchLibrary(l,null);
        store.Save(); return "{\"ok\":1,\"msg\":\""+n+" item(s) matched\"}";
      }
      case "rebuild-thumbs":{
        long n=Thumbs.InvalidateAll(store.DataDir);
        return "{\"ok\":1,\"msg\":\"cleared "+n+" cached thumbnail(s)\"}";
      }
      case "optimize-db":{
        // Deleted records are purged first, and the live-id set is built afterwards. Art rows of
        // the items just removed are therefore dropped too: once deleted movie 7 is purged, its
        // art row has no live id and goes.
        long removed=store.Movies.RemoveAll(m=>m.Deleted)+store.Shows.RemoveAll(s=>s.Deleted)+store.Episodes.RemoveAll(e=>e.Deleted);
        var live=new HashSet<long>();
        foreach(var m in store.Movies)live.Add(m.Id);foreach(var s in store.Shows)live.Add(s.Id);foreach(var e in store.Episodes)live.Add(e.Id);
        long art=store.Art.RemoveAll(a=>!live.Contains(a.ItemId));
        store.Save(); // store.Save() already rewrites db.json from memory
        return "{\"ok\":1,\"msg\":\"removed "+removed+" item(s) and "+art+" art ref(s)\"}";
      }
      case "organize-art":{
        long n=Art.Migrate(store.DataDir);
        return "{\"ok\":1,\"msg\":\"moved "+n+" artwork file(s)\"}";
      }
      case "clear-cache":{
        // The reply counts thumbnails and sprites together as t.
        long t=Thumbs.InvalidateAll(store.DataDir)+Sprite.Clear(store.DataDir);
        // stale job scratch folders too
        long j=0;
        try{
          var tdir=Path.Combine(store.DataDir,"transcode");
          // Each folder under DataDir/transcode is deleted recursively on its own. A failure skips
          // only that folder, which is then not counted in j.
          if(Directory.Exists(tdir))foreach(var d in Directory.GetDirectories(tdir))
            try{Directory.Delete(d,true);j++;}catch{}
        }catch{}
        return "{\"ok\":1,\"msg\":\"cleared "+t+" thumbnail(s) and "+j+" transcode folder(s)\"}";
      }
      default: return "{\"error\":\"unknown task\"}";
    }
  }

  /// <summary>Can this instance be reached from outside right now?</summary>
  public string TestRemote(){
    var url=(cfg.PublicURL??"").Trim();
    if(url=="")return "{\"ok\":0,\"error\":\"no public URL configured\"}";
    if(!url.StartsWith("http"))url="https://"+url;
    var sw=System.Diagnostics.Stopwatch.StartNew();
    try{
      using var http=new HttpClient();http.Timeout=TimeSpan.FromSeconds(10);
      // The probe blocks this thread on .Result for up to 10 seconds against <url>/system/info,
      // after removing any trailing slash.
      var res=http.GetAsync(url.TrimEnd('/')+"/system/info").Result;
      sw.Stop();
      var body=res.Content.ReadAsStringAsync().Result;
      // A 2xx status alone is not enough; the body must also contain the product name string, or
      // ok is 0 with an explanation.
      bool ok=res.IsSuccessStatusCode && body.Contains("Flex");
      return "{\"ok\":"+(ok?1:0)+",\"status\":"+(int)res.StatusCode+",\"ms\":"+sw.ElapsedMilliseconds+",\"url\":"+Q(url)+",\"error\":"+Q(ok?"":"reached the URL but it did not answer like Flex")+"}";
    }catch(Exception e){sw.Stop();return "{\"ok\":0,\"ms\":"+sw.ElapsedMilliseconds+",\"url\":"+Q(url)+",\"error\":"+Q(e.Message)+"}";}
  }

  // ---------- library management ----------
  public string LibrariesJson(){
    var s=new StringBuilder("[");
    foreach(var l in store.Libraries){
      if(s.Length>1)s.Append(',');
      // Unlike LibsJson, this lists every library with its path, and maps only TVShows to tv.
      s.Append("{\"id\":"+l.Id+",\"name\":"+Q(l.Name!=""?l.Name:l.Path)+",\"path\":"+Q(l.Path)+",\"type\":"+Q(l.Type==LibraryType.TVShows?"tv":"movies")+",\"lastScan\":"+l.LastScanMs+"}");
    }
    return s.Append(']').ToString();
  }
  public void AddLibrary(string path,long type){
    // Surrounding whitespace and quotes are stripped. A blank path or a folder that does not exist
    // is ignored without any reply.
    path=path.Trim().Trim('"');
    if(path==""||!Directory.Exists(path))return;
    // The duplicate check ignores trailing backslashes, so D:\Films and D:\Films\ count as the
    // same library and the second is not added.
    foreach(var l in store.Libraries)if(l.Path.TrimEnd('\\')==path.TrimEnd('\\'))return;
    // type 1 means TV and any other number gives a movie library. No name is set here, so listings
    // show the path.
    var lib=new Library{Id=store.NewId(),Path=path,Type=type==1?LibraryType.TVShows:LibraryType.Movies};
    store.Libraries.Add(lib);
    store.Save();
  }
  public void RemoveLibrary(long id){
    store.Libraries.RemoveAll(l=>l.Id==id);
    // Items are only flagged Deleted and not removed. They drop out of listings but stay in the
    // store until optimize-db purges them.
    foreach(var m in store.Movies)if(m.LibraryId==id)m.Deleted=true;
    foreach(var s in store.Shows)if(s.LibraryId==id)s.Deleted=true;
    foreach(var e in store.Episodes)if(e.LibraryId==id)e.Deleted=true;
    store.Save();
  }
  public void SetPlay(long id,long pos,bool watched)=>store.SetPlay(id,pos,watched);

  public string MatchSearch(UserRec? u,string q,long year,string kind){
    // Only Admins may search, and the year filter is added only for movies.
    if(u==null||u.Role!=Role.Admin)return "{\"error\":\"admin only\"}";
    if(cfg.EffectiveTmdbKey=="")return "{\"error\":\"no TMDB key configured\"}";
    var path=kind=="show"?"/search/tv?query=":"/search/movie?query=";
    // The query text is URL-escaped. TmdbRaw returning "" is the only failure signal; any other
    // response goes to the client unchanged.
    var raw=meta.TmdbRaw(path+Uri.EscapeDataString(q)+(year>0&&kind!="show"?"&year="+year:""));
    if(raw=="")return "{\"error\":\"tmdb rejected the token or is unreachable\"}";
    return raw;
  }

  // current state of the relay tunnel, for the Remote Access tab
  public string RelayJson(System.Func<string> state)
  {
    // configured needs all three of URL, account and secret to be non-blank.
    var configured = !string.IsNullOrWhiteSpace(cfg.RelayUrl)
      && !string.IsNullOrWhiteSpace(cfg.RelayAccount)
      && !string.IsNullOrWhiteSpace(cfg.RelaySecret);

    var st = state?.Invoke() ?? "";
    // A null callback or an empty state falls back to idle when configured and to off otherwise.
    if (st == "") st = configured ? "idle" : "off";

    return "{\"configured\":" + (configured ? 1 : 0)
      + ",\"state\":\"" + st + "\""
      + ",\"url\":" + Q(cfg.RelayUrl ?? "")
      + ",\"account\":" + Q(cfg.RelayAccount ?? "")
      + ",\"secretSet\":" + (string.IsNullOrEmpty(cfg.RelaySecret) ? 0 : 1)
      + "}";
  }
  public string AgentsJson() => Agents.Json(cfg);

  // Fix Match: re-apply metadata from a chosen TMDB id
  public string ApplyMatch(UserRec? u,long itemId,long tmdbId,string kind){
    // Checks run in this order: admin, TMDB key, positive id, then item lookup. kind "show"
    // targets shows and any other value targets movies.
    if(u==null||u.Role!=Role.Admin)return "{\"error\":\"admin only\"}";
    if(cfg.EffectiveTmdbKey=="")return "{\"error\":\"no TMDB key configured\"}";
    if(tmdbId<=0)return "{\"error\":\"bad id\"}";
    bool ok;
    if(kind=="show"){
      var sh=store.FindShow(itemId); if(sh==null)return "{\"error\":\"not found\"}";
      ok=meta.ApplyShowByTmdbId(sh,tmdbId);
    }else{
      var m=store.FindMovie(itemId); if(m==null)return "{\"error\":\"not found\"}";
      ok=meta.ApplyMovieByTmdbId(m,tmdbId);
    }
    if(!ok)return "{\"error\":\"tmdb lookup failed\"}";
    // Save and thumbnail invalidation run only after a successful apply, so a failed lookup writes
    // nothing and keeps the cached thumbnails.
    store.Save();
    Thumbs.InvalidateItem(store.DataDir,itemId);
    return "{\"ok\":1}";
  }
  public string SetAvatar(UserRec? u,string dataUrl){
    // A signed-in user is required; AvatarImage.Save produces the result and the URL that is
    // stored.
    if(u==null)return "{\"error\":\"sign in required\"}";
    var r=AvatarImage.Save(store.DataDir,u.Id,dataUrl);
    // Double quotes in the error become single quotes, because the message is placed between
    // literal quotes without Q.
    if(!r.Ok)return "{\"error\":\""+r.Error.Replace("\"","'")+"\"}";
    u.Avatar=r.Url;
    store.Save();
    return "{\"ok\":1,\"avatar\":\""+u.Avatar+"\"}";
  }
  // ---------- collections & playlists ----------
  public string CollectionsJson(string kind,UserRec? u){
    var s=new StringBuilder("[");
    foreach(var c in store.Collections){
      // An empty kind lists both collections and playlists.
      if(kind!="" && c.Kind!=kind)continue;
      if(!Sees(c,u))continue; // playlists are private to their owner
      if(s.Length>1)s.Append(',');
      s.Append("{\"id\":"+c.Id+",\"name\":"+Q(c.Name)+",\"kind\":"+Q(c.Kind)+",\"count\":"+c.ItemIds.Count+"}");
    }
    return s.Append(']').ToString();
  }
  public long CollectionCreate(string name,string kind,UserRec? u){
    // An empty name returns 0 instead of an id.
    if(name=="")return 0;
    // Any kind other than "playlist" becomes "collection". Only playlists get an owner, and a
    // playlist created while signed out gets owner "".
    var c=new Collection{Id=store.NewId(),Name=name,Kind=kind=="playlist"?"playlist":"collection",
      OwnerUserId=kind=="playlist"&&u!=null?u.Id:"",CreatedMs=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()};
    store.Collections.Add(c);
    store.Save();
    return c.Id;
  }
  // another user's playlist counts as not there
  static bool Sees(Collection c,UserRec? u)=>c.Kind!="playlist" || c.OwnerUserId==(u!=null?u.Id:"");
  public bool CollectionAddItem(long cid,long itemId,UserRec? u){
    // Sees shows non-playlists to everyone and a playlist only to the user whose id matches its
    // owner. A signed-out caller matches owner "", so it sees playlists created while signed out.
    // A duplicate item is ignored, but the call still saves and returns true.
    var c=store.Collections.Find(x=>x.Id==cid&&Sees(x,u)); if(c==null)return false;
    if(!c.ItemIds.Contains(itemId))c.ItemIds.Add(itemId);
    store.Save();
    return true;
  }
  public bool CollectionRemoveItem(long cid,long itemId,UserRec? u){
    var c=store.Collections.Find(x=>x.Id==cid&&Sees(x,u)); if(c==null)return false;
    // Removing an id that is not in the list changes nothing, yet the call still saves and returns
    // true.
    c.ItemIds.Remove(itemId);
    store.Save();
    return true;
  }
  public bool CollectionDelete(long cid,UserRec? u){
    // Returns true even when nothing matched, including another user's playlist, which Sees hides.
    store.Collections.RemoveAll(x=>x.Id==cid&&Sees(x,u));
    store.Save();
    return true;
  }
  public string CollectionItemsJson(long cid,UserRec? u){
    // A hidden or unknown collection gives [].
    var c=store.Collections.Find(x=>x.Id==cid&&Sees(x,u)); if(c==null)return "[]";
    var s=new StringBuilder("[");
    // Each id is tried as a live movie, then as a live show; episodes, deleted items and unknown
    // ids are skipped. Shows carry name instead of title and are marked type "show".
    foreach(var id in c.ItemIds){
      var m=store.Movies.Find(x=>x.Id==id&&!x.Deleted);
      if(m!=null){
        if(s.Length>1)s.Append(',');
        s.Append("{\"id\":"+m.Id+",\"title\":"+Q(m.Title)+",\"year\":"+m.Year+",\"poster\":"+Q(PosterUrl(m.Id))+"}");
      }else{
        var sh=store.Shows.Find(x=>x.Id==id&&!x.Deleted);
        if(sh!=null){
          if(s.Length>1)s.Append(',');
          s.Append("{\"id\":"+sh.Id+",\"name\":"+Q(sh.Name)+",\"year\":"+sh.Year+",\"poster\":"+Q(PosterUrl(sh.Id))+",\"type\":\"show\"}");
        }
      }
    }
    return s.Append(']').ToString();
  }
  // ---------- up next queue (per user, "anon" when signed out) ----------
  public string UpNextJson(UserRec? u){
    // Signed-out callers share the single "anon" queue.
    var key=u!=null?u.Id:"anon";
    if(!store.UpNext.TryGetValue(key,out var list))return "[]";
    var s=new StringBuilder("[");
    foreach(var item in list){
      var m=store.Movies.Find(x=>x.Id==item.ItemId&&!x.Deleted);
      var e=store.Episodes.Find(x=>x.Id==item.ItemId&&!x.Deleted);
      // Movies take precedence over episodes for the title. Ids that match neither live item are
      // left out of the output but stay in the stored queue.
      var title=m!=null?m.Title:e!=null?e.Title:null;
      if(title==null)continue;
      if(s.Length>1)s.Append(',');
      s.Append("{\"id\":"+item.ItemId+",\"title\":"+Q(title)+",\"addedMs\":"+item.AddedMs+"}");
    }
    return s.Append(']').ToString();
  }
  public void UpNextAdd(UserRec? u,long itemId){
    var key=u!=null?u.Id:"anon";
    if(!store.UpNext.TryGetValue(key,out var list)){ list=new List<UpNextItem>(); store.UpNext[key]=list; }
    // An id already queued returns without saving, so adding it twice keeps the original AddedMs.
    if(list.Exists(x=>x.ItemId==itemId))return;
    // New items are appended, so the queue keeps insertion order.
    list.Add(new UpNextItem{ItemId=itemId,AddedMs=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()});
    store.Save();
  }
  public void UpNextRemove(UserRec? u,long itemId){
    var key=u!=null?u.Id:"anon";
    // When there is no queue for this key, the method returns without saving.
    if(!store.UpNext.TryGetValue(key,out var list))return;
    list.RemoveAll(x=>x.ItemId==itemId);
    store.Save();
  }
  public bool EditItem(UserRec? u,long id,string title,long year,string summary){
    // Admin only. The id is tried against movies, shows and episodes in that order, deleted items
    // included.
    if(u==null||u.Role!=Role.Admin)return false;
    MediaBase? it=store.Movies.Find(x=>x.Id==id);
    if(it==null)it=store.Shows.Find(x=>x.Id==id);
    if(it==null)it=store.Episodes.Find(x=>x.Id==id);
    if(it==null)return false;
    // An empty title or summary and a non-positive year leave those fields unchanged; a new title
    // also replaces SortTitle.
    if(title!=""){ it.Title=title; it.SortTitle=title; }
    if(year>0)it.Year=year;
    if(summary!="")it.Overview=summary;
    // Adds a "locked" tag once: "" becomes "locked" and "hd" becomes "hd;locked". Any value that
    // already contains locked is kept as is.
    it.Tags=it.Tags.Contains("locked")?it.Tags:it.Tags==""?"locked":it.Tags+";locked";
    store.Save();
    return true;
  }
  public string NextEpisodeJson(long currentId){
    // An unknown id gives {}.
    var cur=store.Episodes.Find(x=>x.Id==currentId); if(cur==null)return "{}";
    // Takes the same show's episodes, deleted ones excluded, sorted by season then episode, so the
    // episode after S1E10 is S2E1 when that is the next one present.
    var eps=store.Episodes.Where(e=>e.ShowId==cur.ShowId&&!e.Deleted).OrderBy(e=>e.Season).ThenBy(e=>e.Episode).ToList();
    int i=eps.FindIndex(e=>e.Id==currentId);
    // Gives {} when the current episode is the last, or when it is deleted itself and so absent
    // from the sorted list.
    if(i<0||i+1>=eps.Count)return "{}";
    var n=eps[i+1];
    return "{\"id\":"+n.Id+",\"title\":"+Q(n.Title)+",\"season\":"+n.Season+",\"episode\":"+n.Episode+",\"overview\":"+Q(n.Overview)+"}";
  }
  // Deletes the file from disk, but only when it lies inside its library folder.
  public string DeleteItem(UserRec? u,long id){
    if(u==null)return "{\"error\":\"sign in required\"}";
    // Admins may always delete; other users need AllowDelete.
    if(u.Role!=Role.Admin && !u.AllowDelete)return "{\"error\":\"no delete right\"}";
    MediaBase? it=store.Movies.Find(x=>x.Id==id);
    if(it==null)it=store.Episodes.Find(x=>x.Id==id);
    // Only movies and episodes can be deleted; shows are not looked up.
    if(it==null||!Allowed(u,it.LibraryId))return "{\"error\":\"not found\"}"; // other users' libraries don't exist for them
    var lib=store.Libraries.Find(l=>l.Id==it.LibraryId);
    if(lib==null)return "{\"error\":\"no library\"}";
    var full=Path.GetFullPath(it.FilePath);
    var root=Path.GetFullPath(lib.Path);
    // Appending the separator makes the prefix test match whole folder names. With root
    // /media/movies/, the file /media/movies2/a.mkv is refused. The comparison ignores case.
    if(!Path.EndsInDirectorySeparator(root))root+=Path.DirectorySeparatorChar;
    if(!full.StartsWith(root,StringComparison.OrdinalIgnoreCase))return "{\"error\":\"outside library\"}";
    try{
      // A file already missing from disk still gets its record marked deleted. If File.Delete
      // throws, the record stays as it is and the exception message is returned.
      if(File.Exists(full))File.Delete(full);
      it.Deleted=true;
      store.Save();
      return "{\"ok\":1}";
    }catch(Exception e){return "{\"error\":"+Q(e.Message)+"}";}
  }

  // stand-in admin so StatusJson can list every library
  class SystemAdmin : UserRec {
    /// <summary>
    /// Only the role is set, to Admin; StatusJson passes this object to LibsJson.
    /// </summary>
    public SystemAdmin(){ Role=Role.Admin; }
  }
}

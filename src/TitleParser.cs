/*
 * Turns a media file name into a title, and for episodes into a show name, season and episode, by
 * trying patterns in a fixed order. A date prefix (TV libraries only) comes first, then a leading
 * numeric season-and-episode code (TV only), then S01E02 or a bare S01, then 1x02, then
 * spelled-out season and episode, then a lone episode number (TV only). The first pattern that
 * matches returns. Otherwise the name is treated as a movie with an optional year. CleanName
 * strips release, codec and group tags from every name part.
 */
using System.Text.RegularExpressions;

namespace Flex;

/// <summary>
/// Show is set for every episode result. Season, Episode, Year and AirYear stay zero when not
/// found, and SeasonPack marks a season marker with no episode number.
/// </summary>
internal class ParseResult {
    public bool Show;
    public string Title = "";
    public long Season;
    public long Episode;
    public long Year;
    public string ShowName = "";
    public string EpTitle = "";
    public long AirYear;
    public bool SeasonPack;
}

internal class TitleParser {
    /// <summary>
    /// Matches release words written with any single separator character or none, such as web-dl,
    /// BluRay or Directors.Cut.
    /// </summary>
    private static readonly Regex MultiJunk = new Regex(@"(?i)\b(web.?rip|web.?dl|blu.?ray|directors.?cut|extended.?cut|theaters?.?cut|final.?cut|alternate.?cut)\b");

    /// <summary>
    /// Release, codec, language, source and size words are dropped as whole tokens. Lookups use the
    /// lowercased token.
    /// </summary>
    private static readonly HashSet<string> Junk = new HashSet<string>(
        ("1080p 2160p 1440p 720p 480p 360p 240p 2160 4k 8k x264 x265 x.264 h264 h265 hevc h.264 avc aac dd dd+ dd5.1 dts dts.1 ac3 eac3 " +
        "opus mp3 flac hdr hdr10 hdr10+ 10bit 8bit 12bit crf crf24 60fps 30fps 24fps fps 60 30 remux xvid divx 16bit 10x11bit 44khz 48khz dl imax cbr crf sampa bone axxe unrated uncut " +
        "ES es ult ext dd5 dd5.1 ddp5.1 dts5.1 truehd atmos stereo 5.1 7.1 2.0 " +
        "chinese english japanese spanish french italian arabic subs sub subtitle subtitles dubbed dub multilingual dual audio " +
        "m3u8 ts mkv avi mp4 flv mov wmv m4v m2ts webm ts mpg " +
        "h265aac ac3mp3 aacx264 x264aac aacx265 x265aac " +
        "1080 720 2160 480 360 1280 1920 widescreen fullscreen " +
        "batch pack part movie movies films film episode episodes episodepart volume part1 part2 " +
        "complete series show seasons season episodes collection boxset bonus " +
        "dvd dvd5 dvd9 dvdr dvdrip dvdrip dvdscr scr dvdscr rarbg rbg yify yts eztv hdtv hdrip brrip bdrip webdl webrip web-dl " +
        "bcbe hc hd v2 v3 int ext galaxy galax bokutox pxg evo e vo aegisub smokie rarbg 800mb 900mb 700mb 400mb 300mb 1gb 2gb 4gb mb gb " +
        "ac3-evo ac3-x264 x264-ac3 x264-galaxy x264-yify x264-rarbg x265-hevc dvdrip-x264 dvdrip-ac3 hdrip-ac3 brrip-x264 web-dl-x264 " +
        "eng engsubs en subbed multi dual complete extended uncut amzn nf hulu dsnp hmax atvp pcok stv crav netflix amazon repack proper internal limited " +
        "ddc remastered restored 720p-web-dl 1080p-web-dl 2160p-web-dl hq hive cm8 tgx fxg fxm etrg manning galaxyrg fxg").Split(' '));

    /// <summary>
    /// Removes a trailing short bracketed tag of up to 12 characters preceded by a dash, dot or
    /// space, or a listed group name joined by a dash or dot, as in Title-RARBG.
    /// </summary>
    private static readonly Regex TagSuffix = new Regex(@"(?i)([-.\s]\[[^]]{1,12}\]|[-.](rarbg|yify|yts|evo|pxg|galaxy|galax|bokutox|aegisub|lion|smokie|eztv|rbg|fxg|fxm|etrg|hive|manning|galaxyrg|cm8|tgx))\s*$");

    /// <summary>
    /// Order matters here. Bracket, parenthesis and trailing-group removal run while dots and
    /// underscores still separate words. Dots, underscores, plus signs and commas then become
    /// spaces, and the remaining steps work on space-separated tokens.
    /// </summary>
    private static string CleanName(string s) {
        s = s.Trim();
        // The non-greedy match removes only the first leading bracket pair, such as "[Group] ".
        s = Regex.Replace(s, @"(?i)^\[.*?\]\s*", "");
        s = MultiJunk.Replace(s, " ");
        s = Regex.Replace(s, @"(?i)\[[^\]]{1,15}\]", " ");
        // Parenthesized text of up to 40 characters is removed, including a year such as (2019).
        s = Regex.Replace(s, @"(?i)\([^()]{0,40}?\)", " ");
        // Removes a trailing two-part group tag such as " - Name - Extra". The next pattern
        // removes a single trailing " - Name" of four or more characters.
        s = Regex.Replace(s, @"(?i)\s+[-&]\s*[A-Za-z][\w.-]{1,20}\s*[-&]\s*[\w.-]{1,30}\s*$", " ");
        s = Regex.Replace(s, @"(?i)\s+[-&]\s*[A-Za-z][\w.-]{3,}\s*$", " ");
        s = Regex.Replace(s, @"(?i)\bwww\s+\S+", " ");
        s = Regex.Replace(s, @"(?i)\b\d+xforum\b\s*\w*", " ");
        s = Regex.Replace(s, @"(?i)\b(ult(?:imate)?|ext(?:ended)?)\s+ed(?:ition)?\b", " ");
        s = Regex.Replace(s, @"(?i)\s+\b(ro|eng|dual|audio)\b\s*$", " ");
        s = TagSuffix.Replace(s, " ");
        s = Regex.Replace(s, @"(?i)\b\d+(?:\.\d+)?\s?(?:mb|gb)\b", " ");
        // Keeps the codec or source word and drops what is attached to it, so x264-GROUP becomes
        // x264, which the Junk set then drops.
        s = Regex.Replace(s, @"(?i)\b(x264|x265|ac3|eac3|ddp5.1|dts|hdrip|brrip|dvdrip|web-dl|webrip|xvid|divx)[-_.][a-z0-9]+", "$1");
        s = Regex.Replace(s, @"[._+,]", " ");
        s = Regex.Replace(s, @"(?i)\b(?:dd5|ddp5|dts5|ac3|truehd)\s+\d(?:\s|$)", " ");
        s = Regex.Replace(s, @"(?i)\b(dd|ddp|dts|ac3|truehd)\s+\d(?:\s|$)", "$1 ");
        // Once dots are spaces, 5.1 has become "5 1". A lone digit followed by 1 or 2 is removed.
        s = Regex.Replace(s, @"(?i)(?<!\w)\d\s+[12](?:\s|$)", " ");
        s = s.TrimStart('-', '—', '_', '.', ' ', ':');
        // A leading one- or two-digit number is stripped only when the name ends in a short " -
        // tag" or contains an edition word.
        if (Regex.IsMatch(s, @"(?i)(\s+-\s*[a-z]{2,4}\s*$|\b(ult|ext|ed|edition)\b)")) {
            s = Regex.Replace(s, @"^\s*\d{1,2}\s+", "");
        }
        s = Regex.Replace(s, @"(?i)\s+-\s*[a-z]{2,4}\s*$", " ");
        s = Regex.Replace(s, @"(?i)\s+", " ");
        var toks = new List<string>();
        foreach (string t in s.Split(' ')) {
            if (t == "") continue;
            string lo = t.ToLower();
            if (Junk.Contains(lo)) continue;
            // Drops tokens such as 1x02 and every all-digit token of two to six digits, such as
            // 720 or 2019. Single digits survive.
            if (Regex.IsMatch(lo, @"^x?\d{1,3}x?\d{1,3}x?$")) continue;
            if (Regex.IsMatch(lo, @"^\d{1,2}p$")) continue;
            toks.Add(t);
        }
        return string.Join(" ", toks).Trim().TrimEnd('-', '—', '_', '.', ',', ' ', ':').Trim();
    }

    private static long GetYear(string s) {
        // First looks for a 19xx or 20xx year with a bracket, space, underscore, dot or dash on
        // both sides, then falls back to any whole-word year. The last match wins:
        // Movie.2001.2019.1080p gives 2019. No match returns 0.
        MatchCollection M = Regex.Matches(s, @"(?i)(?<=[( _.\-])((?:19|20)\d{2})(?=[) _.\-])");
        if (M.Count == 0) {
            M = Regex.Matches(s, @"\b((?:19|20)\d{2})\b");
            if (M.Count == 0) return 0;
        }
        return long.Parse(M[M.Count - 1].Groups[1].Value);
    }

    public static ParseResult Parse(string fileName, LibraryType lib) {
        string baseName = Path.GetFileNameWithoutExtension(fileName);
        var r = new ParseResult();
        Match dm;

        // A name starting with a date, such as 2021-03-04 Show, keeps only the year as AirYear.
        // The cleaned remainder becomes both show name and title.
        dm = Regex.Match(baseName, @"^(19\d{2}|20\d{2})[-.](\d{2})[-.](\d{2})[ _.](.*)$");
        if (dm.Success && lib == LibraryType.TVShows) {
            r.Show = true;
            r.AirYear = long.Parse(dm.Groups[1].Value);
            r.ShowName = CleanName(dm.Groups[4].Value);
            r.Title = r.ShowName;
            return r;
        }

        if (lib == LibraryType.TVShows) {
            // The greedy one-or-two-digit group backtracks, so "105 Title" gives season 1 episode
            // 5 and "1203 Title" gives season 12 episode 3. The show name comes from the parent
            // folder.
            Match nn = Regex.Match(baseName, @"^\s*(\d{1,2})(\d{2})[ _.–-]+(.+)$");
            if (nn.Success) {
                r.Show = true;
                r.Season = long.Parse(nn.Groups[1].Value);
                r.Episode = long.Parse(nn.Groups[2].Value);
                string parent = Path.GetFileName(Path.GetDirectoryName(fileName) ?? "");
                r.ShowName = CleanName(parent ?? "");
                r.EpTitle = CleanName(nn.Groups[3].Value);
                r.Title = r.EpTitle != "" ? r.EpTitle : r.ShowName;
                return r;
            }
        }

        // Matches "S01E02" and also a bare "S01"; without an E part the next standalone number of
        // up to three digits after it (not a resolution or size such as 1080p or 700 MB) is taken
        // as the episode, and none at all marks a season pack with episode 0.
        dm = Regex.Match(baseName, @"(?i)\bs(\d{1,2})[ _.\-x]*([e](\d{1,3}))?");
        if (dm.Success) {
            r.Show = true;
            r.Season = long.Parse(dm.Groups[1].Value);
            if (dm.Groups[2].Success) r.Episode = long.Parse(dm.Groups[2].Value.Substring(1));
            else {
                Match nn = Regex.Match(baseName.Substring(dm.Index + dm.Length), @"(?i)\b(\d{1,3})\b(?!\s?[mg]b)");
                if (nn.Success) r.Episode = long.Parse(nn.Groups[1].Value);
                else { r.SeasonPack = true; r.Episode = 0; }
            }
            // Text before the marker becomes the show name and text after it the episode title.
            // For example, Show.Name.S01E02.Pilot.720p gives show "Show Name", season 1, episode 2
            // and title "Pilot".
            r.ShowName = CleanName(baseName.Substring(0, dm.Index));
            r.EpTitle = CleanName(baseName.Substring(dm.Index + dm.Length));
            r.EpTitle = r.EpTitle.TrimStart('-', '—', '_', ':', '.', ' ').Trim();
            if (r.EpTitle == r.ShowName) r.EpTitle = "";
            r.Title = r.EpTitle != "" ? r.EpTitle : r.ShowName;
            return r;
        }

        // Handles the NxNN form: Show 2x05 gives season 2 episode 5.
        dm = Regex.Match(baseName, @"(?i)\b(\d{1,2})x(\d{2,3})\b");
        if (dm.Success) {
            r.Show = true;
            r.Season = long.Parse(dm.Groups[1].Value);
            r.Episode = long.Parse(dm.Groups[2].Value);
            r.ShowName = CleanName(baseName.Substring(0, dm.Index));
            r.EpTitle = CleanName(baseName.Substring(dm.Index + dm.Length));
            r.Title = r.EpTitle != "" ? r.EpTitle : r.ShowName;
            return r;
        }

        // Handles spelled-out markers, such as "Season 1 Episode 4".
        dm = Regex.Match(baseName, @"(?i)\bseason[ _]+(\d+)[ _]+episode[ _]+(\d+)\b");
        if (dm.Success) {
            r.Show = true;
            r.Season = long.Parse(dm.Groups[1].Value);
            r.Episode = long.Parse(dm.Groups[2].Value);
            r.ShowName = CleanName(baseName.Substring(0, dm.Index));
            r.EpTitle = CleanName(baseName.Substring(dm.Index + dm.Length));
            r.Title = r.EpTitle != "" ? r.EpTitle : r.ShowName;
            return r;
        }

        // Applies only in TV libraries. With no season given, season stays 0.
        dm = Regex.Match(baseName, @"(?i)\bepisode[ _]+(\d+)\b");
        if (dm.Success && lib == LibraryType.TVShows) {
            r.Show = true;
            r.Season = 0;
            r.Episode = long.Parse(dm.Groups[1].Value);
            r.ShowName = CleanName(baseName.Substring(0, dm.Index));
            r.EpTitle = CleanName(baseName.Substring(dm.Index + dm.Length));
            r.Title = r.EpTitle != "" ? r.EpTitle : r.ShowName;
            return r;
        }

        // Reads the year from the raw name before cleaning removes it. The title is cleaned, any
        // remaining years are stripped, and it is cleaned again.
        r.Year = GetYear(baseName);
        string t = CleanName(baseName);
        t = Regex.Replace(t, @"\(\s*(?:19|20)\d{2}\s*\)", " ");
        t = Regex.Replace(t, @"\[\s*(?:19|20)\d{2}\s*\]", " ");
        t = Regex.Replace(t, @"(?i) \b(?:19|20)\d{2}\b", " ");
        r.Title = CleanName(t);
        if (lib == LibraryType.TVShows) {
            r.Show = true;
            r.ShowName = r.Title;
            string parent = Path.GetFileName(Path.GetDirectoryName(fileName) ?? "");
            // In TV libraries the parent folder names the show, unless it is empty or called
            // "seasons" in any letter case.
            if (parent != "" && !parent.Equals("seasons", StringComparison.OrdinalIgnoreCase)) r.ShowName = CleanName(parent);
        }
        return r;
    }
}

/*
 * These are plain data records for the media library, users, play progress, transcode jobs and
 * collections. They have public fields and no behaviour apart from ShowItem's Name alias.
 * MediaBase holds the fields shared by movies, shows and episodes, and its technical fields and
 * track lists are written by the probe's Parse and Decide. Its Deleted flag lets the background
 * probe loop skip items without removing them.
 */
using System.Text.Json;

namespace Flex;

// Shared base for movies, shows & episodes

public class MediaBase {
    public long Id;
    public string Title = "", SortTitle = "", Overview = "", FilePath = "";
    /// <summary>
    /// Container holds only the first name from ffprobe's format_name. AudioCodec mirrors the first
    /// audio track's codec and stays empty when the file has no audio.
    /// </summary>
    public string Container = "", VideoCodec = "", AudioCodec = "", PosterPath = "";
    public string OriginalFilename = "";
    /// <summary>
    /// A probe overwrites Width and Height only when it reports a positive value.
    /// </summary>
    public long Year, RuntimeMs, FileSize, Width, Height;
    /// <summary>
    /// DurationMs is a double but receives whole milliseconds. A value of 0 means not yet probed,
    /// and 1 marks a failed probe that is not retried automatically. BitrateKbps keeps fractions,
    /// so 4500123 bits/s is stored as 4500.123.
    /// </summary>
    public double Rating, BitrateKbps, DurationMs;
    public long MTimeMs;
    /// <summary>
    /// Only Decide sets this, after a successful probe.
    /// </summary>
    public bool DirectPlayable;
    public List<CastMember> Cast = new();
    public string Tags = "";  // JSON array of tags
    public string Genre = ""; // JSON array e.g. ["Action","Drama"]
    /// <summary>
    /// Both track lists are cleared and refilled in ffprobe stream order on each successful probe.
    /// </summary>
    public List<AudioTrack> AudioTracks = new();
    public List<SubtitleTrack> SubtitleTracks = new();
    public MatchState State = MatchState.Unmatched;
    public long LibraryId;
    public bool Deleted;
}

public class AudioTrack {
    public int Index;           // stream index from ffprobe
    public string Codec = "";   // e.g. "aac", "ac3", "dts", "eac3"
    public string Language = ""; // e.g. "en", "eng"
    public string Title = "";    // e.g. "Commentary", "5.1 Surround"
    public int Channels;        // number of channels (2, 6, 8)
    /// <summary>
    /// The value is truncated from bits per second, and it is 0 when the stream reports no bit
    /// rate.
    /// </summary>
    public long BitrateKbps;
    public bool Default;        // disposition.default
    public bool Forced;         // disposition.forced
}

public class SubtitleTrack {
    /// <summary>
    /// This is the same file-wide stream index as AudioTrack.Index, not a position among the
    /// subtitle tracks.
    /// </summary>
    public int Index;
    public string Codec = "";    // subrip, ass, srt, webvtt
    public string Language = "";
    public string Title = "";
    public bool Default;
    public bool Forced;
}

public class CastMember { public string Name = "", Character = "", ProfilePath = ""; }

public class MovieItem : MediaBase {
    public string Tagline = "";
    public string BackdropPath = "", ThumbPath = "";
    public long ExternalId;
    public string Guid = "";  // GUID for this movie
}

public class ShowItem : MediaBase {
    /// <summary>
    /// Name stores nothing of its own. Reading or writing it goes straight to MediaBase.Title.
    /// </summary>
    public string Name { get => Title; set => Title = value; }
    public string Network = "", FanartPath = "", BackdropPath = "";
    public long PremieredMs, SeasonCount;
    public long ExternalId;
}

public class EpisodeItem : MediaBase {
    public long ShowId, Season, Episode;
    public string EpTitle = "";
    public string SubShowName = "";
    public long AirDateMs;
}

public class Library {
    public long Id;
    public LibraryType Type;
    public string Path = "", Name = "";
    public long LastScanMs;
    public bool Realtime;
}

public class UserRec {
    public string Id = "", Name = "", Avatar = "";
    public Role Role;
    public string PasswordHash = "", Pin = "";
    public string PinHash = "";
    public List<long> LibraryIds = new();
    public List<string> Tokens = new();
    public Dictionary<string, long> TokenIssued = new();
    public long MaxBitrateKbps;
    public bool AllowDelete;
}

public class PlayState { public long ItemId, PositionMs, UpdatedMs; public bool Watched; }
public class ArtRef { public long ItemId; public Aspect Aspect; public string Path = ""; }
public class QueueJob {
    public long JobId;
    public long ItemId;
    public string Quality = "";
    public bool Transcode;
    public bool Active;
    public long StartedMs;
    public long ProgressPct;
    public long Error;
    public long SegmentsReady;
    public bool IsAudio;        // true = transcode audio track instead of video
    public int TrackIndex = -1;  // ffmpeg stream index of audio track to extract (-1=default)
    public string TrackLanguage = "";
    public string TrackTitle = "";
    public bool IsSubtitle;      // true = extract subtitle track instead of video
}

public class SeasonInfo        { public long ShowId; public long Season, EpisodeCount; public string PosterPath = ""; }

public class Collection {
    public long Id;
    public string Name = "";
    public string Kind = "collection"; // "smart" or "collection"
    public string OwnerUserId = "";
    public List<long> ItemIds = new();
    public long CreatedMs;
}

public class UpNextItem {
    public long ItemId;
    public long AddedMs;
}

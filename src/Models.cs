/*
 * Shared enums for image aspects, library types, match states and user roles, and the IAgent
 * interface that gives an agent's identity, the media it supports and whether it needs a key.
 */
namespace Flex;

public enum Aspect
{
    Poster = 0,
    Fanart = 1,
    Backdrop = 2,
    SeasonPoster = 3,
    Thumb = 4,
}

public interface IAgent
{
    string Id { get; }
    string Name { get; }
    string Kind { get; }
    bool SupportsMovies { get; }
    bool SupportsShows { get; }
    bool NeedsKey { get; }
    string KeyHint { get; }
}

public enum LibraryType
{
    Movies = 0,
    TVShows = 1,
}

public enum MatchState
{
    Unmatched = 0,
    LowConfidence = 1,
    Matched = 2,
}

public enum Role
{
    Admin = 0,
    Standard = 1,
}

using System;
using System.Collections.Generic;
using System.Text;

namespace Flex
{
    // Flex speaks in info AGENTS rather than scrapers, the term Plex settled
    // on. An agent answers movie and show questions, in a given order, until
    // one of them has the answer.
    //
    //   tmdb    The Movie Database.   Ships with a Flex developer key, so it
    //           works out of the box with nothing to configure.
    //   tvdb    TheTVDB. Series and episode data, for shows only; needs a key.
    //   omdb    OMDb. IMDb and Rotten Tomatoes ratings.
    //   local   NFO files and posters sitting next to the media.
    //
    // An unknown entry in a list just doesn't run.

    public class AgentDef
    {
        public string Id;
        public string Name;
        public string Kind;
        public bool NeedsKey;
        public bool Movies = true;
        public bool Shows = true;
        public string KeyHint = "";
        public string Note = "";
    }

    static class Agents
    {
        // Everything this build can actually run.
        public static readonly List<AgentDef> All = new List<AgentDef>()
        {
            new AgentDef()
            {
                Id = "tmdb", Name = "The Movie Database", Kind = "tmdb",
                NeedsKey = false,
                Note = "Ships with a Flex developer key. Posters, backdrops, cast, ratings."
            },
            new AgentDef()
            {
                Id = "tvdb", Name = "TheTVDB", Kind = "tvdb",
                Movies = false, NeedsKey = true, KeyHint = "TVDB API key",
                Note = "Series and episode data. Used when TMDB has no match, or first if you order it first."
            },
            new AgentDef()
            {
                Id = "omdb", Name = "OMDb", Kind = "omdb",
                NeedsKey = true, KeyHint = "OMDb API key",
                Note = "IMDb and Rotten Tomatoes ratings. Free tier available."
            },
            new AgentDef()
            {
                Id = "local", Name = "Local Media Assets", Kind = "local",
                NeedsKey = false,
                Note = "NFO files and poster/fanart images sitting next to the media. Always available."
            }
        };

        /// <summary>
        /// Matching is exact and case sensitive. Returns null for an unknown id, including an empty
        /// one, and every caller skips null.
        /// </summary>
        public static AgentDef Find(string id)
        {
            foreach (AgentDef a in All)
                if (a.Id == id) return a;
            return null;
        }

        // The list as Flex will actually run it for this library type. Order
        // from the config wins, agents that don't serve this library type are
        // dropped, and an empty list runs every agent in the built in order.
        public static List<AgentDef> For(Config cfg, bool movies)
        {
            string csv = movies ? cfg.MovieAgents : cfg.ShowAgents;
            List<AgentDef> outgoing = new List<AgentDef>();
            HashSet<string> seen = new HashSet<string>();

            if (!string.IsNullOrWhiteSpace(csv))
            {
                foreach (string part in csv.Split(','))
                {
                    string id = part.Trim();
                    if (id == "") continue;
                    AgentDef a = Find(id);
                    if (a == null) continue;                // unknown: skipped
                    // Drops agents that do not serve this library type. TVDB sets Movies to false,
                    // so it never appears in the movie list, even when configured there.
                    if ((movies && !a.Movies) || (!movies && !a.Shows)) continue;
                    // The first mention wins and later repeats are ignored. For shows, "omdb,
                    // tvdb,omdb,xyz" gives omdb, tvdb, and then tmdb and local are added below.
                    if (seen.Add(id)) outgoing.Add(a);
                }
            }

            // Anything not listed still runs, after the configured ones, so a
            // new build agent is useful before anyone tells it to be.
            foreach (AgentDef a in All)
            {
                if ((movies && !a.Movies) || (!movies && !a.Shows)) continue;
                // Unlisted agents follow in the order of All. For movies, "tvdb,local" runs as
                // local, tmdb, omdb.
                if (!seen.Contains(a.Id)) outgoing.Add(a);
            }
            return outgoing;
        }

        // JSON for the admin page: what each library type uses, with whether
        // each key is present, and every agent this build knows about.
        public static string Json(Config cfg)
        {
            StringBuilder sb = new StringBuilder("{");
            // Each list is the resolved run order from For, not the raw saved text, so the page
            // shows unlisted agents too.
            sb.Append("\"movies\":").Append(ListJson(cfg, true));
            sb.Append(",\"shows\":").Append(ListJson(cfg, false));
            sb.Append(",\"available\":[");
            for (int i = 0; i < All.Count; i++)
            {
                if (i > 0) sb.Append(',');
                AgentDef a = All[i];
                sb.Append("{\"id\":\"").Append(a.Id).Append("\",\"name\":\"")
                  .Append(Esc(a.Name)).Append("\",\"kind\":\"").Append(a.Kind).Append("\"")
                  .Append(",\"movies\":").Append(a.Movies ? 1 : 0)
                  .Append(",\"shows\":").Append(a.Shows ? 1 : 0)
                  .Append(",\"needsKey\":").Append(a.NeedsKey ? 1 : 0)
                  .Append(",\"keyHint\":\"").Append(Esc(a.KeyHint))
                  .Append("\",\"note\":\"").Append(Esc(a.Note)).Append("\"}");
            }
            return sb.Append("]}").ToString();
        }

        static string ListJson(Config cfg, bool movies)
        {
            List<AgentDef> list = For(cfg, movies);
            StringBuilder sb = new StringBuilder("[");
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0) sb.Append(',');
                AgentDef a = list[i];
                sb.Append("{\"id\":\"").Append(a.Id).Append("\",\"name\":\"")
                  .Append(Esc(a.Name)).Append("\",\"kind\":\"").Append(a.Kind).Append("\"")
                  .Append(",\"needsKey\":").Append(a.NeedsKey ? 1 : 0)
                  .Append(",\"hasKey\":").Append(HasKey(cfg, a) ? 1 : 0).Append("}");
            }
            return sb.Append(']').ToString();
        }

        public static bool HasKey(Config cfg, AgentDef a)
        {
            switch (a.Kind)
            {
                // Uses the effective key rather than a stored one, so TMDB reports a key even with
                // nothing configured, as long as the effective key is not empty.
                case "tmdb": return cfg.EffectiveTmdbKey != "";
                case "tvdb": return cfg.TVDBKey != "";
                case "omdb": return cfg.OMDbKey != "";
                // Agents with no key, such as local, always report a key, so the admin page never
                // flags them.
                default: return true;
            }
        }

        static string Esc(string s)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char ch in s)
            {
                // Only quote and backslash are escaped. Characters below space are dropped rather
                // than escaped, so a note with a newline comes out on one line.
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch >= ' ') sb.Append(ch);
            }
            return sb.ToString();
        }

        // Persist one library type's agent order, dropping unknown ids and
        // anything that doesn't serve that type.
        public static void Save(Config cfg, bool movies, string csv)
        {
            StringBuilder sb = new StringBuilder();
            // A null csv saves an empty order, and For then runs every agent in the built in
            // order.
            foreach (string part in (csv ?? "").Split(','))
            {
                string id = part.Trim();
                AgentDef a = Find(id);
                // Blank parts from stray commas also land here, since no agent has an empty id.
                if (a == null) continue;
                if ((movies && !a.Movies) || (!movies && !a.Shows)) continue;
                if (sb.Length > 0) sb.Append(',');
                // Repeats are written as given. For keeps only the first when the order is read
                // back.
                sb.Append(id);
            }
            // Only the chosen library type's order changes. The other type's order is left as it
            // was.
            if (movies) cfg.MovieAgents = sb.ToString();
            else cfg.ShowAgents = sb.ToString();
        }
    }
}

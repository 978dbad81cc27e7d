/*
 * Builds the list of stream variants offered for one media item: an optional pass-through "orig"
 * entry first, then the fixed resolution table in ascending order, filtered by source height and a
 * bitrate cap.
 */
namespace Flex;

internal class Ladder {
    public class Rung {
        public long Height;
        public bool Copy;
        public long BitrateKbps;
        public long Bandwidth;
        public string Name = "";
        public string Label = "";
    }

    /// <summary>
    /// Searches the fixed table by name and returns the shared table entry itself, so changing its
    /// fields affects every later lookup and ladder; returns null when no entry has that name.
    /// </summary>
    public static Rung? Named(string n) {
        foreach (Rung r in BASE) {
            if (r.Name == n) return r;
        }
        return null;
    }

    private static readonly Rung[] BASE = new Rung[] {
        new Rung { Name = "240p", Height = 240, BitrateKbps = 600, Label = "240p" },
        new Rung { Name = "360p", Height = 360, BitrateKbps = 1000, Label = "360p" },
        new Rung { Name = "480p", Height = 480, BitrateKbps = 2000, Label = "480p" },
        new Rung { Name = "720p", Height = 720, BitrateKbps = 4500, Label = "720p" },
        new Rung { Name = "1080p", Height = 1080, BitrateKbps = 8000, Label = "1080p" },
        new Rung { Name = "1440p", Height = 1440, BitrateKbps = 16000, Label = "1440p" }
    };

    public class RungList {
        public List<Rung> Rungs = new List<Rung>();
        public IEnumerator<Rung> GetEnumerator() { return Rungs.GetEnumerator(); }
        public long Count() { return Rungs.Count; }
    }

    /// <summary>
    /// A source height or cap of zero disables that filter. Example: height 720 and cap 3000 give
    /// 240p, 360p and 480p, because 720p passes the height check but its 4500 exceeds the cap.
    /// </summary>
    public static RungList For(MediaBase i, long capKbps) {
        var list = new RungList();
        if (i.DirectPlayable && i.BitrateKbps > 0) {
            list.Rungs.Add(new Rung {
                Name = "orig",
                Copy = true,
                Height = 0,
                Bandwidth = (long) (i.BitrateKbps * 1150),
                Label = "Original"
            });
        }
        foreach (Rung r in BASE) {
            if (i.Height > 0 && r.Height > i.Height) continue;
            if (capKbps > 0 && r.BitrateKbps > capKbps) continue;
            list.Rungs.Add(r);
        }
        return list;
    }
}

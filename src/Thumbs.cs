/*
 * Makes width-scaled JPEG thumbnails of images in the data directory's art folder and caches them
 * in cache/thumbs, named by source stem and width. The invalidate methods delete cached
 * thumbnails, either all of them or those for one item id.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Flex;

internal static class Thumbs {
    private static readonly object _gate = new object();

    public static long InvalidateAll(string dataDir) {
        long removed = 0;
        try {
            string dir = Path.Combine(dataDir, "cache", "thumbs");
            if (!Directory.Exists(dir)) return 0;
            foreach (string f in Directory.GetFiles(dir)) {
                try { File.Delete(f); removed++; } catch {}
            }
        } catch {}
        return removed;
    }

    public static void InvalidateItem(string dataDir, long itemId) {
        try {
            string dir = Path.Combine(dataDir, "cache", "thumbs");
            if (!Directory.Exists(dir)) return;
            // Deletes thumbnails whose names start with the id and an underscore. For example,
            // source 42.jpg at width 200 is cached as 42_200.jpg.
            foreach (string f in Directory.GetFiles(dir, itemId + "_*.jpg")) {
                try { File.Delete(f); } catch {}
            }
        } catch {}
    }

    public static string Get(string dataDir, string sourceName, int width) {
        // Any width outside 1 to 1024 falls back to 200.
        if (width <= 0 || width > 1024) width = 200;
        string src = Path.Combine(dataDir, "art", sourceName);
        if (!File.Exists(src)) return "";
        string outDir = Path.Combine(dataDir, "cache", "thumbs");
        Directory.CreateDirectory(outDir);
        string outName = Path.GetFileNameWithoutExtension(sourceName) + "_" + width + ".jpg";
        string outPath = Path.Combine(outDir, outName);
        // A cached thumbnail is reused only if it is not older than its source, so replacing the
        // art makes the next call regenerate it.
        if (File.Exists(outPath) && File.GetLastWriteTimeUtc(outPath) >= File.GetLastWriteTimeUtc(src)) return outPath;
        // One lock serializes all generation. The repeated check returns a thumbnail that another
        // caller finished while this one waited.
        lock (_gate) {
            if (File.Exists(outPath) && File.GetLastWriteTimeUtc(outPath) >= File.GetLastWriteTimeUtc(src)) return outPath;
            try {
                using (Image img = Image.FromFile(src)) {
                    // Height keeps the aspect ratio and is truncated: an 800x450 source at width
                    // 200 gives k 0.25 and height 112. Max keeps it at least 1.
                    double k = (double) width / img.Width;
                    int h = Math.Max(1, (int) (img.Height * k));
                    using (var bmp = new Bitmap(width, h)) {
                        using (Graphics g = Graphics.FromImage(bmp)) {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            g.DrawImage(img, 0, 0, width, h);
                        }
                        string tmp = outPath + ".tmp";
                        // Saving to a temporary name and then moving it means readers never get a
                        // partly written JPEG at the cached name.
                        bmp.Save(tmp, ImageFormat.Jpeg);
                        File.Move(tmp, outPath, true);
                    }
                }
            } catch (Exception) {
                return "";
            }
        }
        return outPath;
    }
}

/*
 * Checks a data URL's header, decodes its base64, caps the result at 1 MB and requires PNG or JPEG
 * magic bytes. It then writes the file under art/users/<id>. It returns a Result with either an
 * error message or a URL for the new file.
 */
namespace Flex;

/// <summary>
/// Stores a user's avatar from a data URL as art/users/&lt;id&gt;/avatar.png or .jpg.
/// </summary>
internal static class AvatarImage {
    public class Result { public bool Ok; public string Error = "", Url = ""; }

    private const int MAX_BYTES = 1024 * 1024;

    public static Result Save(string data, string userId, string dataUrl) {
        int comma = (dataUrl ?? "").IndexOf(',');
        if (comma < 0 || !dataUrl!.StartsWith("data:image/") || !dataUrl.Substring(0, comma).EndsWith(";base64"))
            return new Result { Error = "not an image data URL" };
        byte[] bytes;
        try { bytes = Convert.FromBase64String(dataUrl.Substring(comma + 1)); }
        catch (FormatException) { return new Result { Error = "bad base64" }; }
        if (bytes.Length > MAX_BYTES) return new Result { Error = "image larger than 1 MB" };
        // The extension comes from the decoded bytes, not from the MIME type named in the URL.
        bool png = bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G';
        bool jpg = bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
        if (!png && !jpg) return new Result { Error = "only PNG or JPEG images" };
        string ext = png ? "png" : "jpg";
        string dir = Path.Combine(Art.Root(data), "users", userId);
        try {
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "avatar." + ext), bytes);
            // Removes the avatar with the other extension, so a switch between PNG and JPEG leaves
            // one file.
            File.Delete(Path.Combine(dir, png ? "avatar.jpg" : "avatar.png"));
        } catch (Exception e) { return new Result { Error = e.Message }; }
        // The tick count in the query changes the URL on every upload.
        return new Result { Ok = true, Url = "/art/users/" + userId + "/avatar." + ext + "?v=" + DateTime.UtcNow.Ticks };
    }
}

/*
 * Checks that the root and index paths serve the same HTML page and that an unknown path under app
 * returns 404.
 */
namespace Flex.Tests;

public class WebTests {
    [Fact]
    public void ServesThePageAndNothingElseUnderApp() {
        using var s = new Server();
        var page = s.Get("/");
        Assert.Equal(200, page.Status);
        // StartsWith lets the header carry a charset suffix after the media type.
        Assert.StartsWith("text/html", page.Raw.Content.Headers.ContentType!.ToString());
        Assert.Contains("/auth/login", page.Body);
        Assert.Equal(page.Body, s.Get("/index.html").Body);
        Assert.Equal(404, s.Get("/app/nothing.js").Status);
    }
}

/*
 * Tests accounts and settings from the outside, through the HTTP API of a running Server fixture.
 * Most tests share one server and its owner token. The lockout and settings tests start their own
 * servers, because a lock or a restart would disturb the others. The shared server is started only
 * after a flat art file is placed, so the startup move into typed folders can be checked.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Flex.Tests;

/// <summary>Sign-in, users, settings, identity, avatar, art folders and autostart.</summary>
public class AccountTests : IClassFixture<AccountTests.Shared> {
    public class Shared : IDisposable {
        public readonly Server S;
        public Shared() {
            // An image left flat in art/ by an older build, for Migrate at the start.
            var s = new Server(start: false);
            Directory.CreateDirectory(Path.Combine(s.Data, "art"));
            File.WriteAllBytes(Path.Combine(s.Data, "art", "4242_poster.jpg"), Jpeg());
            s.Start();
            S = s;
        }
        public void Dispose() => S.Dispose();
    }

    private readonly Server s;
    public AccountTests(Shared f) { s = f.S; }

    public static byte[] Jpeg() {
        var f = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
        // Needs ffmpeg at /usr/bin/ffmpeg. It writes one 200x300 test-pattern frame as a JPEG.
        Media.Run("/usr/bin/ffmpeg", new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc=size=200x300", "-frames:v", "1", f });
        var b = File.ReadAllBytes(f); File.Delete(f); return b;
    }

    [Fact]
    public void OwnerSignsInWithTheSetupPassword() {
        var user = s.Api("/api/user");
        Assert.Equal("owner", user["name"]!.GetValue<string>());
        Assert.Equal("admin", user["role"]!.GetValue<string>());
        // No token, and a token that matches no user, both give 401.
        Assert.Equal(401, s.Get("/api/user").Status);
        Assert.Equal(401, s.Get("/api/user", "not-a-token").Status);
    }

    [Fact]
    public void BadCredentialsThenLockAfterFiveFailures() {
        // Uses its own server, because the lock it triggers would block sign-ins from the same
        // address in the other tests.
        using var own = new Server();
        for (int i = 0; i < 5; i++) {
            var r = own.Post("/auth/login", new JsonObject { ["user"] = "owner", ["password"] = "wrong" });
            Assert.Equal("bad credentials", r.Json["error"]!.GetValue<string>());
        }
        // Once five failures lock the address, even the correct password gets 429.
        var locked = own.Post("/auth/login", new JsonObject { ["user"] = "owner", ["password"] = own.OwnerPassword });
        Assert.Equal(429, locked.Status);
    }

    [Fact]
    public void OwnerManagesUsers() {
        var a = s.Post("/api/users", new JsonObject { ["name"] = "ann", ["password"] = "pw-ann", ["maxKbps"] = 1000 }, s.Owner);
        var b = s.Post("/api/users", new JsonObject { ["name"] = "kid", ["pin"] = "1234" }, s.Owner);
        string annId = a.Json["id"]!.GetValue<string>(), kidId = b.Json["id"]!.GetValue<string>();
        // Gives 400 for a name already taken and for a user with neither password nor PIN.
        Assert.Equal(400, s.Post("/api/users", new JsonObject { ["name"] = "ann", ["password"] = "x" }, s.Owner).Status);
        Assert.Equal(400, s.Post("/api/users", new JsonObject { ["name"] = "nobody" }, s.Owner).Status);

        // The PIN is sent in the password field, and the reply flags it with pin = 1.
        var kid = s.Post("/auth/login", new JsonObject { ["user"] = "kid", ["password"] = "1234" }).Json;
        Assert.Equal(1, kid["pin"]!.GetValue<int>());
        string ann = s.Login("ann", "pw-ann");
        Assert.Equal(403, s.Get("/api/users", ann).Status);

        // The id is upper-cased here, yet the update still reaches the user.
        var put = s.Send(HttpMethod.Put, "/api/users/" + annId.ToUpperInvariant(), "{\"name\":\"anna\",\"maxKbps\":2000,\"allowDelete\":1}", s.Owner);
        Assert.Equal(200, put.Status);
        var list = s.Api("/api/users").AsArray();
        var anna = list.First(u => u!["id"]!.GetValue<string>() == annId)!;
        Assert.Equal("anna", anna["name"]!.GetValue<string>());
        Assert.Equal(2000, anna["maxKbps"]!.GetValue<long>());
        Assert.Equal(1, anna["allowDelete"]!.GetValue<int>());
        // Fields left out of an update keep their values.
        s.Send(HttpMethod.Put, "/api/users/" + annId, "{\"name\":\"annie\"}", s.Owner);
        var annie = s.Api("/api/users").AsArray().First(u => u!["id"]!.GetValue<string>() == annId)!;
        Assert.Equal(("annie", 2000L, 1), (annie["name"]!.GetValue<string>(), annie["maxKbps"]!.GetValue<long>(), annie["allowDelete"]!.GetValue<int>()));

        Assert.Equal(200, s.Send(HttpMethod.Delete, "/api/users/" + kidId, null, s.Owner).Status);
        Assert.DoesNotContain(s.Api("/api/users").AsArray(), u => u!["id"]!.GetValue<string>() == kidId);
        // Deleting the same user again gives 404.
        Assert.Equal(404, s.Send(HttpMethod.Delete, "/api/users/" + kidId, null, s.Owner).Status);
    }

    [Fact]
    public void SettingsAreSavedAndReadBackAfterARestart() {
        using var own = new Server();
        // A request carrying only tvdbKey is refused with 400. The request that succeeds also sets
        // providerAccepted.
        var refused = own.Post("/api/settings", new JsonObject { ["tvdbKey"] = "tv-key" }, own.Owner);
        Assert.Equal(400, refused.Status);
        var ok = own.Post("/api/settings", new JsonObject {
            ["name"] = "Den", ["omdbKey"] = "om-key", ["providerAccepted"] = 1, ["maxTranscodes"] = 3, ["movieAgents"] = "local,tmdb" }, own.Owner);
        Assert.Equal(200, ok.Status);
        Assert.Contains("\"Den\"", File.ReadAllText(Path.Combine(own.Data, "config.json")));
        // After a restart the settings come back from config.json, not from memory.
        own.Restart();
        var st = own.Api("/api/settings");
        Assert.Equal("Den", st["name"]!.GetValue<string>());
        Assert.Equal("om-key", st["omdbKey"]!.GetValue<string>());
        Assert.Equal(3, st["maxTranscodes"]!.GetValue<int>());
        Assert.Equal("local,tmdb", st["movieAgents"]!.GetValue<string>());
        // providerAccepted = 1 comes back as a non-empty providerTermsAccepted string.
        Assert.NotEqual("", st["providerTermsAccepted"]!.GetValue<string>());
    }

    [Fact]
    public void IdentitySignatureVerifiesAgainstItsKey() {
        var r = s.Get("/api/identity?nonce=abcdef123456").Json;
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(r["pub"]!.GetValue<string>()), out _);
        Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes("abcdef123456"), Convert.FromBase64String(r["sig"]!.GetValue<string>()),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // The same signature fails for a different nonce, so it covers the nonce's bytes.
        Assert.False(rsa.VerifyData(Encoding.UTF8.GetBytes("another-nonce"), Convert.FromBase64String(r["sig"]!.GetValue<string>()),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // A nonce as short as "short" is refused with 400, while the 12-character nonce above is
        // accepted.
        Assert.Equal(400, s.Get("/api/identity?nonce=short").Status);
    }

    [Fact]
    public void AvatarIsSetAndServed() {
        var jpeg = Jpeg();
        var r = s.Post("/api/avatar", new JsonObject { ["url"] = "data:image/jpeg;base64," + Convert.ToBase64String(jpeg) }, s.Owner).Json;
        string url = r["avatar"]!.GetValue<string>();
        Assert.StartsWith("/art/users/", url);
        var served = s.Get(url);
        Assert.Equal(200, served.Status);
        // The served bytes must equal the uploaded JPEG exactly.
        Assert.Equal(jpeg, served.Bytes);
        // The URL claims PNG but the bytes are plain text, so the magic-byte check fails.
        var bad = s.Post("/api/avatar", new JsonObject { ["url"] = "data:image/png;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes("not an image at all")) }, s.Owner);
        Assert.NotNull(bad.Json["error"]);
    }

    [Fact]
    public void FlatArtIsMovedIntoItsTypedFolderAndServed() {
        // The flat file from the fixture is already moved by the time the tests run.
        Assert.False(File.Exists(Path.Combine(s.Data, "art", "4242_poster.jpg")));
        Assert.True(File.Exists(Path.Combine(s.Data, "art", "posters", "4242_poster.jpg")));
        Assert.Equal(200, s.Get("/art/posters/4242_poster.jpg", s.Owner).Status);
        Assert.Equal(401, s.Get("/art/posters/4242_poster.jpg").Status);
        // A folder outside the known art folders gives 403 even with a valid token.
        Assert.Equal(403, s.Get("/art/secrets/4242_poster.jpg", s.Owner).Status);
    }

    [Fact]
    public void AutostartTurnsOnAndOff() {
        var on = s.Post("/api/autostart", new JsonObject { ["enabled"] = 1 }, s.Owner).Json;
        Assert.Equal(1, on["enabled"]!.GetValue<int>());
        // The entry is looked for under the fixture's home folder, the path used when the platform
        // is not Windows.
        var entry = Path.Combine(s.Home, ".config", "autostart", "flex-server.desktop");
        Assert.Contains("--tray", File.ReadAllText(entry));
        var off = s.Post("/api/autostart", new JsonObject { ["enabled"] = 0 }, s.Owner).Json;
        Assert.Equal(0, off["enabled"]!.GetValue<int>());
        Assert.False(File.Exists(entry));
    }
}

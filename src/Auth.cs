/*
 * Handles password and PIN hashing, sign-in tokens, user records and a per-address sign-in
 * lockout. Users, hashes and tokens are changed on the shared Store's lists and written with
 * store.Save() after each change. Failure counts stay only in this object, so a restart clears
 * every lock. Bootstrap gives a new install its first admin, but only while the user list is
 * empty.
 */
using System.Security.Cryptography;

namespace Flex;

/// <summary>
/// Users, passwords, PINs and sign-in tokens. Users live in the store; failed sign-ins are
/// counted per address in memory only.
/// </summary>
internal class Auth {
    private const int ITERATIONS = 100_000;
    private const int MAX_FAILURES = 5;
    private static readonly TimeSpan LOCK_TIME = TimeSpan.FromMinutes(15);

    private readonly Store store;
    private readonly object gate = new object();
    /// <summary>
    /// Keyed by client address; a missing entry means no failures and no lock. Every read and write
    /// goes through gate.
    /// </summary>
    private readonly Dictionary<string, (int failures, DateTime lockedUntil)> logins = new();

    public Auth(Config cfg, Store store) { this.store = store; }

    /// <summary>
    /// First run: creates the owner with a random password and writes both to FlexSetup.txt.
    /// </summary>
    public bool Bootstrap() {
        if (store.Users.Count > 0) return false;
        // 6 random bytes give a 12-character lower-case hex password.
        string pw = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
        var owner = new UserRec { Id = NewUserId(), Name = "owner", Role = Role.Admin, PasswordHash = Hash(pw) };
        store.Users.Add(owner);
        store.Save();
        File.WriteAllText(Path.Combine(store.DataDir, "FlexSetup.txt"),
            "Flex Server owner sign-in" + Environment.NewLine + "user: " + owner.Name + Environment.NewLine + "password: " + pw + Environment.NewLine);
        return true;
    }

    public UserRec? FindUser(string nameOrId) {
        if (string.IsNullOrEmpty(nameOrId)) return null;
        // A match on Id is tried before any match on Name, and both ignore case, so an upper-cased
        // id still finds its user.
        return store.Users.Find(u => u.Id.Equals(nameOrId, StringComparison.OrdinalIgnoreCase))
            ?? store.Users.Find(u => u.Name.Equals(nameOrId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An empty secret fails before PBKDF2 runs. A user who has no stored hash also fails, because
    /// Verify needs exactly one ':'.
    /// </summary>
    public bool CheckPassword(UserRec u, string pw) => pw != "" && Verify(pw, u.PasswordHash);
    public bool CheckPin(UserRec u, string pin) => pin != "" && Verify(pin, u.PinHash);

    public string NewToken(UserRec u) {
        // 24 random bytes give a 48-character hex token. Its issue time in milliseconds is kept
        // beside it.
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        u.Tokens.Add(token);
        u.TokenIssued[token] = store.NowMs();
        store.Save();
        return token;
    }

    public UserRec? Authenticate(string token) {
        if (string.IsNullOrEmpty(token)) return null;
        // Iterates a copy of the user list rather than the live list.
        foreach (var u in store.Users.ToList()) if (u.Tokens.Contains(token)) return u;
        return null;
    }

    public UserRec? CreateUser(string name, string pw, string pin, long maxKbps, bool allowDelete) {
        name = (name ?? "").Trim();
        // FindUser also matches ids, so a name that equals an existing id is refused. A user needs
        // at least a password or a PIN.
        if (name == "" || FindUser(name) != null || (string.IsNullOrEmpty(pw) && string.IsNullOrEmpty(pin))) return null;
        var u = new UserRec { Id = NewUserId(), Name = name, Role = Role.Standard, MaxBitrateKbps = maxKbps, AllowDelete = allowDelete };
        if (!string.IsNullOrEmpty(pw)) u.PasswordHash = Hash(pw);
        if (!string.IsNullOrEmpty(pin)) u.PinHash = Hash(pin);
        store.Users.Add(u);
        store.Save();
        return u;
    }

    public bool Allowed(UserRec u, long libraryId) => store.AllowedLibraries(u).Contains(libraryId);

    public void SetPin(UserRec u, string pin) { u.PinHash = Hash(pin); store.Save(); }

    public void DeleteUser(UserRec u) { store.Users.Remove(u); store.Save(); }

    public bool LoginLocked(string ip) {
        lock (gate) return logins.TryGetValue(ip, out var s) && s.lockedUntil > DateTime.UtcNow;
    }

    /// <summary>The fifth failure in a row locks the address for fifteen minutes.</summary>
    public void LoginFailed(string ip) {
        lock (gate) {
            // A new address starts at (0, DateTime.MinValue). For example, failures 1 to 4 only
            // count up. The fifth sets the lock to now plus 15 minutes and resets the count to 0,
            // so after the lock ends it takes five more failures to lock again.
            logins.TryGetValue(ip, out var s);
            s.failures++;
            if (s.failures >= MAX_FAILURES) { s.lockedUntil = DateTime.UtcNow + LOCK_TIME; s.failures = 0; }
            logins[ip] = s;
        }
    }

    public void LoginSucceeded(string ip) { lock (gate) logins.Remove(ip); }

    private string NewUserId() {
        string id;
        // 8 random bytes give 16 lower-case hex characters, the form Art.IsSafeUserId accepts. The
        // loop redraws on a collision with an existing id.
        do id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        while (store.Users.Exists(u => u.Id == id));
        return id;
    }

    // "salt:hash", both base64; PBKDF2 with SHA-256.
    private static string Hash(string secret) {
        // Each call draws a fresh 16-byte salt, so hashing the same secret twice gives two
        // different strings.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(secret, salt, ITERATIONS, HashAlgorithmName.SHA256, 32);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
    }

    private static bool Verify(string secret, string stored) {
        var parts = (stored ?? "").Split(':');
        if (parts.Length != 2) return false;
        try {
            byte[] salt = Convert.FromBase64String(parts[0]), want = Convert.FromBase64String(parts[1]);
            // The derived length follows the stored hash. The comparison takes the same time
            // wherever the bytes differ.
            byte[] got = Rfc2898DeriveBytes.Pbkdf2(secret, salt, ITERATIONS, HashAlgorithmName.SHA256, want.Length);
            return CryptographicOperations.FixedTimeEquals(got, want);
        } catch (FormatException) { return false; }
    }
}

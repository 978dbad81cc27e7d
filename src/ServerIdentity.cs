using System.Security.Cryptography;
using System.Text;

namespace Flex;

/// <summary>
/// Server keypair for P2P login. The CLIENT proves it talked to THIS server by
/// checking our signature over a nonce it chose; a relay in the middle that re-signs
/// with its own key fails that check.
///
/// The private key is generated once and stored next to the settings; deleting the
/// file rotates the identity, which invalidates every pinned fingerprint clients hold
/// — they will be asked to re-pair, which is the point of a pin.
/// </summary>
internal class ServerIdentity
{
    private readonly RSA rsa;
    /// <summary>SubjectPublicKeyInfo, base64 — travels in /appinfo.</summary>
    public string PublicKeyB64 { get; }
    /// <summary>SHA-256 of the public key, hex — registered with the relay.</summary>
    public string Fingerprint { get; }
    private readonly string dataDir;
    private const string FileName = "identity.json";

    public ServerIdentity(string dir)
    {
        dataDir = dir;
        var path = Path.Combine(dir, FileName);
        var pem = Load(path);
        if (pem != null)
        {
            rsa = RSA.Create();
            // A file that is not a readable PEM key is replaced with a fresh key, which changes
            // the fingerprint clients have pinned.
            try { rsa.ImportFromPem(pem.AsSpan()); }
            catch (CryptographicException) { rsa.Dispose(); rsa = RSA.Create(2048); Save(path); }
        }
        else { rsa = RSA.Create(2048); Save(path); }

        // The fingerprint is computed over the exported public key bytes, so it depends only on
        // the key, not on how the file is formatted.
        PublicKeyB64 = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        using var sha = SHA256.Create();
        Fingerprint = Convert.ToHexString(sha.ComputeHash(Convert.FromBase64String(PublicKeyB64))).ToLowerInvariant();
    }

    private string? Load(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch { return null; }
    }

    private void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(dataDir);
            // Written without a byte-order mark. If the write fails the key lives only in memory
            // and a new identity is made on the next start.
            File.WriteAllText(path, rsa.ExportRSAPrivateKeyPem(), new UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>Base64 RSA-PKCS1 signature over the nonce's bytes. A null nonce is signed as empty.</summary>
    public string Sign(string nonce)
    {
        // The nonce is signed as UTF-8 with SHA-256 and PKCS#1 v1.5 padding; a verifier must use
        // the same encoding and scheme.
        var data = Encoding.UTF8.GetBytes(nonce ?? "");
        return Convert.ToBase64String(rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
}

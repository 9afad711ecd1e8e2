using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GaldeLio.Core;

/// <summary>
/// What's published on the release feed, and the trust that holds it.
/// The server only stores bytes — every claim about a build is checked here, on
/// the computer that's about to install it.
///
/// Trust comes from a signed envelope: the manifest (a JSON of the build and its
/// files) is signed, and the app verifies that signature before anything else is
/// read.
///
/// On top of the signature, every file is still fetched and the bytes are still
/// compared to the manifest's SHA-256 (a wrong or truncated file is refused).
/// </summary>
public static class UpdateFeed
{
    public const string LatestUrl = "https://service.example/releases/latest.json";

    /// <summary>
    /// Fetch the signed envelope, prove the signature against the given public
    /// key, and only then hand the manifest back. Every URL in it must sit under
    /// the feed's own site, and every file needs a checksum.
    /// </summary>
    public static async Task<ReleaseManifest> FetchAsync(HttpClient http, string feedUrl,
                                                         ECParameters publicKey,
                                                         CancellationToken cancel = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, feedUrl);
        // Asks caches on the way not to answer from a stored copy, so an old manifest isn't taken
        // for the latest release.
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var resp = await http.SendAsync(req, cancel);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"The update server answered {(int)resp.StatusCode}.");

        var manifest = Verify(await resp.Content.ReadAsStringAsync(cancel), publicKey);
        var site = new Uri(feedUrl).GetLeftPart(UriPartial.Authority) + "/";
        // These URLs are tested only after Verify accepted the signature, so they are the signed
        // values.
        foreach (var f in manifest.Files.Values)
            if (!f.Url.StartsWith(site, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("The update names a file on another site, so it was refused.");
        return manifest;
    }

    /// <summary>
    /// The signature over the manifest bytes is verified first, with the P-256
    /// key — only then are the bytes parsed. Accepts the raw 64-byte (r||s)
    /// signature, and falls back to ASN.1/DER for anything else.
    /// </summary>
    public static ReleaseManifest Verify(string envelopeJson, ECParameters publicKey)
    {
        byte[] payload, signature;
        try {
            var envelope = JsonNode.Parse(envelopeJson) as JsonObject
                ?? throw new UpdateException("The update information is damaged.");
            payload   = Convert.FromBase64String((string?)envelope["manifest"]  ?? "");
            signature = Convert.FromBase64String((string?)envelope["signature"] ?? "");
        } catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException) {
            throw new UpdateException("The update information is damaged.");
        }

        // Nothing in the payload is parsed until this block has accepted the signature.
        using (var ecdsa = ECDsa.Create(publicKey)) {
            // A raw P-256 signature is r and s at 32 bytes each, so 32 + 32 = 64 bytes. Any other
            // length is read as DER.
            var format = signature.Length == 64 ? DSASignatureFormat.IeeeP1363FixedFieldConcatenation
                                                : DSASignatureFormat.Rfc3279DerSequence;
            bool valid;
            try { valid = ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, format); }
            catch (CryptographicException) { valid = false; }
            if (!valid)
                throw new UpdateException("The update information isn't signed by GaldeLio's key, so it was refused.");
        }

        try {
            var node = JsonNode.Parse(payload) as JsonObject
                ?? throw new UpdateException("The update information is damaged.");
            if ((string?)node["product"] != "GaldeLio")
                throw new UpdateException("The update information is for another product.");

            var files = new Dictionary<string, ReleaseFile>();
            // An entry missing its URL, a 64-character checksum or its size is dropped on its own,
            // without failing the whole manifest.
            if (node["files"] is JsonObject fo)
                foreach (var (kind, value) in fo)
                    if (value is JsonObject f
                        && (string?)f["url"] is { } url
                        && (string?)f["sha256"] is { Length: 64 } sha
                        && (long?)f["size"] is { } size)
                        files[kind] = new ReleaseFile(url, sha.ToLowerInvariant(), size);

            // The build number is the only required field. A missing version, unparseable date or
            // absent notes fall back to defaults.
            var build = (int?)node["build"] ?? throw new UpdateException("The update information has no build number.");
            return new ReleaseManifest(
                build,
                (string?)node["version"] ?? "",
                DateTimeOffset.TryParse((string?)node["published"], out var published) ? published : DateTimeOffset.MinValue,
                files,
                (node["notes"] as JsonArray ?? new JsonArray())
                    .Select(n => (string?)n ?? "").Where(n => n.Length > 0).ToList());
        } catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException) {
            throw new UpdateException("The update information is damaged.");
        }
    }

    /// <summary>
    /// Stream one file from the feed to <paramref name="destination"/>, hashing as
    /// it goes, and refuse it on a wrong byte count or on a hash that doesn't
    /// match the manifest.
    /// </summary>
    public static async Task DownloadVerifiedAsync(HttpClient http, ReleaseFile file,
                                                   string destination,
                                                   IProgress<(long Done, long Total)>? progress = null,
                                                   CancellationToken cancel = default)
    {
        using var resp = await http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, cancel);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"The download answered {(int)resp.StatusCode}.");

        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var src = await resp.Content.ReadAsStreamAsync(cancel))
        await using (var dst = File.Create(destination)) {
            var buffer = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buffer, cancel)) > 0) {
                done += n;
                // The excess bytes are neither hashed nor written. The size check below then
                // deletes the partial file.
                if (done > file.Size) break;            // more than the manifest says: stop early
                sha.AppendData(buffer, 0, n);
                await dst.WriteAsync(buffer.AsMemory(0, n), cancel);
                progress?.Report((done, file.Size));
            }
            if (done != file.Size) {
                // This block still holds the file open, so it is closed before the delete.
                dst.Close();
                File.Delete(destination);
                throw new UpdateException("The download didn't have the expected size, so it was refused.");
            }
        }
        // Compared as lowercase hex, the same form Verify stored.
        if (Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != file.Sha256) {
            File.Delete(destination);
            throw new UpdateException("The download doesn't match the published checksum, so it was refused.");
        }
    }

    /// <summary>
    /// Build the verification key from its base64url coordinates.
    /// </summary>
    public static ECParameters PublicKey(string xBase64Url, string yBase64Url) => new() {
        Curve = ECCurve.NamedCurves.nistP256,
        Q = new ECPoint { X = FromBase64Url(xBase64Url), Y = FromBase64Url(yBase64Url) },
    };

    private static byte[] FromBase64Url(string s)
    {
        var b = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding base64url strips. A 43-character coordinate gets (4 - 3) % 4 = 1
        // '=', and a length already divisible by 4 gets none.
        return Convert.FromBase64String(b.PadRight(b.Length + (4 - b.Length % 4) % 4, '='));
    }
}

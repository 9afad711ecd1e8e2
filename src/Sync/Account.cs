using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace GaldeLio.Core.Sync;

/// <summary>Signed-in account: which provider it came from and its e-mail.</summary>
public sealed record AccountInfo(string Provider, string Email);

/// <summary>
/// One-shot local HTTP server catching the browser redirect on
/// http://127.0.0.1:port/callback (RFC 8252 loopback redirect).
/// </summary>
public sealed class LoopbackListener : IDisposable
{
    /// <summary>
    /// The OS picks the port when Start runs, so the redirect URI has to be built from Port after
    /// construction.
    /// </summary>
    private readonly TcpListener _listener =
        new(IPAddress.Loopback, 0); // 0 = any free port

    public LoopbackListener() => _listener.Start();

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Wait for the browser's redirect and return its query params.</summary>
    public async Task<Dictionary<string, string>> WaitForCallbackAsync(
        TimeSpan timeout, CancellationToken ct)
    {
        // The linked source lets the timeout be told apart from the caller's cancellation. The
        // timeout covers all accepts together, including ignored favicon hits.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(cts.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new SyncException("Signing in took too long. Try again.");
            }
            // Each accepted client is disposed at the end of its iteration, including on continue.
            using var _ = client;
            var stream = client.GetStream();
            var buf = new byte[16 * 1024];
            int n;
            // A single read of up to 16 KiB is taken. The request line is expected to arrive in
            // it. A connection that sends nothing for a few seconds, such as a browser's
            // speculative one, is dropped so the next one is served.
            using var read = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
            read.CancelAfter(TimeSpan.FromSeconds(2));
            try { n = await stream.ReadAsync(buf, read.Token); }
            catch (IOException) { continue; }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { continue; }
            var requestLine = Encoding.ASCII
                .GetString(buf, 0, n).Split("\r\n")[0].Split(' ');
            // A malformed request line yields an empty target, which is answered with 404.
            var target = requestLine is { Length: >= 2 } ? requestLine[1] : "";
            var isCallback = target.StartsWith("/callback?", StringComparison.Ordinal)
                             || target == "/callback";
            // Serve a page on every hit — including favicon.ico,
            // which never includes the params.
            var body = isCallback
                ? "<!doctype html><meta charset=utf-8><title>GaldeLio</title>"
                  + "<h1>You can close this tab</h1>"
                  + "<p>Go back to GaldeLio to finish.</p>"
                : "<!doctype html><meta charset=utf-8><title>GaldeLio</title>"
                  + "<p>Not found.</p>";
            // Content-Length must count UTF-8 bytes, not characters.
            var bodyBytes = Encoding.UTF8.GetBytes(body);
            var header = $"HTTP/1.1 {(isCallback ? "200 OK" : "404 Not Found")}\r\n"
                         + "Content-Type: text/html; charset=utf-8\r\n"
                         + $"Content-Length: {bodyBytes.Length}\r\n"
                         + "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
            try
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes(header), cts.Token);
                await stream.WriteAsync(bodyBytes, cts.Token);
            }
            catch (IOException) { /* browser closed early */ }
            if (!isCallback) continue; // skip the favicon request; keep waiting

            // Everything after the first '?' is the query.
            var query = target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : "";
            var dict = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // The split limit of 2 keeps any further '=' in the value, such as base64 padding.
                // A key without '=' maps to an empty string. A repeated key keeps its last value.
                var kv = pair.Split('=', 2);
                // '+' becomes a space before unescaping, so an encoded plus survives: "a+b%2B"
                // gives "a b+".
                dict[Uri.UnescapeDataString(kv[0].Replace('+', ' '))] =
                    kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            }
            return dict;
        }
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>
/// The sync key and its verifier. Key = PBKDF2-HMAC-SHA256(NFC(passphrase),
/// saltBytes, 600 000, 32). Locked value = base64(nonce ‖ ct ‖ tag),
/// nonce 12, tag 16. Purpose is bound as AAD.
/// </summary>
public static class SyncCrypto
{
    public const int Iterations = 600_000;
    public const string CheckText = "GaldeLio sync passphrase check";

    /// <summary>
    /// 16 random bytes encode as 24 base64 characters.
    /// </summary>
    public static string NewSalt() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    public static byte[] Key(string passphrase, string salt)
    {
        byte[] saltBytes;
        try { saltBytes = Convert.FromBase64String(salt); }
        catch (FormatException) { throw new SyncException("The account's passphrase salt is damaged."); }
        // NFC makes composed and decomposed forms of the same passphrase derive the same key. The
        // UTF-8 copy is wiped afterwards.
        var pw = Encoding.UTF8.GetBytes(passphrase.Normalize(NormalizationForm.FormC));
        try
        {
            return Rfc2898DeriveBytes.Pbkdf2(
                pw, saltBytes, Iterations, HashAlgorithmName.SHA256, outputLength: 32);
        }
        finally { CryptographicOperations.ZeroMemory(pw); }
    }

    public static string Lock(byte[] plain, byte[] key, string purpose)
    {
        // A fresh random nonce is drawn on every Lock, because reusing a nonce under one GCM key
        // breaks its security.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ct = new byte[plain.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(key, 16))
            gcm.Encrypt(nonce, plain, ct, tag, Aad(purpose));
        // The output is 12 + plain.Length + 16 bytes. A 20-byte plaintext gives 48 bytes, or 64
        // base64 characters.
        return Convert.ToBase64String([.. nonce, .. ct, .. tag]);
    }

    /// <summary>null = wrong key or tampered data (GCM tag failure).</summary>
    public static byte[]? Unlock(string locked, byte[] key, string purpose)
    {
        byte[] raw;
        try { raw = Convert.FromBase64String(locked); }
        catch (FormatException) { return null; }
        // 28 bytes is the minimum length, and it holds an empty plaintext.
        if (raw.Length < 12 + 16) return null;
        var nonce = raw.AsSpan(0, 12);
        var tag = raw.AsSpan(raw.Length - 16);
        var ct = raw.AsSpan(12, raw.Length - 12 - 16);
        var plain = new byte[ct.Length];
        try
        {
            using var gcm = new AesGcm(key, 16);
            // A different purpose changes the AAD, so this also fails and returns null. A value
            // locked under one purpose cannot be unlocked as another.
            gcm.Decrypt(nonce, ct, tag, plain, Aad(purpose));
            return plain;
        }
        catch (CryptographicException) { return null; }
    }

    /// <summary>
    /// The check lets a wrong passphrase be detected before any item is decrypted.
    /// </summary>
    public static string MakeCheck(byte[] key) =>
        Lock(Encoding.UTF8.GetBytes(CheckText), key, "check");

    public static bool IsRight(byte[] key, string check)
    {
        var plain = Unlock(check, key, "check");
        return plain is not null && Encoding.UTF8.GetString(plain) == CheckText;
    }

    private static byte[] Aad(string purpose) =>
        Encoding.UTF8.GetBytes("galdelio-sync:" + purpose);
}

/// <summary>
/// Failure the user needs to hear — "wrong passphrase", "signed out".
/// <paramref name="signedOut"/> routes the app back to the account screen.
/// </summary>
public sealed class SyncException(string message, bool signedOut = false)
    : Exception(message)
{
    public bool SignedOut { get; } = signedOut;
}

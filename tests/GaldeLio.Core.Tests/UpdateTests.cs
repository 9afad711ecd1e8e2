/*
 * Checks the update path end to end. A manifest must be signed by the feed's ECDSA P-256 key and
 * name this product, feeds and downloads must come from the feed's own site, downloads must match
 * the listed size and SHA-256, and the installer swaps the program and cleans up. A fresh signing
 * key is made per test instance, and a local HttpListener serves the feed. The temporary directory
 * is removed in Dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using GaldeLio.Core;

namespace GaldeLio.Core.Tests;

public sealed class UpdateTests : IDisposable
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _dir = Directory.CreateTempSubdirectory("galdelio-update").FullName;
    private static readonly byte[] Program = Encoding.UTF8.GetBytes("the new program");

    public void Dispose() { _key.Dispose(); Directory.Delete(_dir, true); }

    private ECParameters PublicKey()
    {
        // Only the public point is exported. X and Y are passed as unpadded Base64url, the form
        // UpdateFeed.PublicKey reads.
        var q = _key.ExportParameters(false).Q;
        static string Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return UpdateFeed.PublicKey(Url(q.X!), Url(q.Y!));
    }

    /// <summary>
    /// Besides the valid "windows" entry, the manifest holds a "broken" file entry and an empty
    /// note, and the verified result must leave both of them out.
    /// </summary>
    private static string Manifest(string fileUrl, string product = "GaldeLio", int? build = 42) => new JsonObject
    {
        ["product"] = product, ["build"] = build, ["version"] = "1.2.0", ["published"] = "2026-12-01T10:00:00Z",
        ["files"] = new JsonObject
        {
            ["windows"] = new JsonObject { ["url"] = fileUrl, ["sha256"] = Convert.ToHexString(SHA256.HashData(Program)), ["size"] = Program.Length },
            ["broken"] = new JsonObject { ["url"] = fileUrl, ["sha256"] = "00", ["size"] = 1 },
        },
        ["notes"] = new JsonArray("Faster sync", ""),
    }.ToJsonString();

    /// <summary>
    /// The signature is made over the exact manifest bytes, or over `signed` when that is given, so
    /// a test can pair a manifest with a signature made for other text.
    /// </summary>
    private string Envelope(string manifest, DSASignatureFormat format = DSASignatureFormat.IeeeP1363FixedFieldConcatenation, string? signed = null)
    {
        var bytes = Encoding.UTF8.GetBytes(manifest);
        var signature = _key.SignData(Encoding.UTF8.GetBytes(signed ?? manifest), HashAlgorithmName.SHA256, format);
        return new JsonObject { ["manifest"] = Convert.ToBase64String(bytes), ["signature"] = Convert.ToBase64String(signature) }.ToJsonString();
    }

    [Fact]
    public void OnlySignedManifestsOfThisProductAreRead()
    {
        // DER signatures are accepted as well as the default fixed-field format.
        var m = UpdateFeed.Verify(Envelope(Manifest("https://x/f"), DSASignatureFormat.Rfc3279DerSequence), PublicKey());
        Assert.Equal((42, "1.2.0"), (m.Build, m.Version));
        Assert.Equal(["Faster sync"], m.Notes);
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero), m.Published);
        Assert.Equal(["windows"], m.Files.Keys);
        Assert.Equal(42, UpdateFeed.Verify(Envelope(Manifest("https://x/f")), PublicKey()).Build);

        // The manifest bytes differ from the signed text, so verification fails even though both
        // are valid manifests.
        Assert.Contains("isn't signed", Assert.Throws<UpdateException>(() => UpdateFeed.Verify(Envelope(Manifest("https://evil/f"), signed: Manifest("https://x/f")), PublicKey())).Message);
        Assert.Contains("another product", Assert.Throws<UpdateException>(() => UpdateFeed.Verify(Envelope(Manifest("https://x/f", "Other")), PublicKey())).Message);
        Assert.Contains("no build", Assert.Throws<UpdateException>(() => UpdateFeed.Verify(Envelope(Manifest("https://x/f", build: null)), PublicKey())).Message);
        // An envelope that is not a JSON object is reported as damaged.
        Assert.Contains("damaged", Assert.Throws<UpdateException>(() => UpdateFeed.Verify("[]", PublicKey())).Message);
    }

    [Fact]
    public async Task FeedAndDownloadsComeFromTheFeedsOwnSite()
    {
        var port = FreePort();
        var site = $"http://127.0.0.1:{port}/";
        using var server = new HttpListener();
        server.Prefixes.Add(site);
        server.Start();
        var pages = new Dictionary<string, byte[]>
        {
            ["/latest.json"] = Encoding.UTF8.GetBytes(Envelope(Manifest(site + "app.exe"))),
            ["/elsewhere.json"] = Encoding.UTF8.GetBytes(Envelope(Manifest("http://localhost:1/app.exe"))),
            ["/app.exe"] = Program,
        };
        // The serving loop runs in the background and answers unknown paths with 404. It stops
        // once the listener is disposed at the end of the test.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var body = pages.GetValueOrDefault(context.Request.Url!.AbsolutePath);
                context.Response.StatusCode = body is null ? 404 : 200;
                if (body is not null) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        using var http = new HttpClient();

        var manifest = await UpdateFeed.FetchAsync(http, site + "latest.json", PublicKey());
        // This manifest's file lives on another host, so the whole feed is refused.
        await Assert.ThrowsAsync<UpdateException>(() => UpdateFeed.FetchAsync(http, site + "elsewhere.json", PublicKey()));
        // A 404 response surfaces as HttpRequestException, not UpdateException.
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateFeed.FetchAsync(http, site + "missing.json", PublicKey()));

        var file = manifest.Files["windows"];
        var target = Path.Combine(_dir, "app.exe.download");
        await UpdateFeed.DownloadVerifiedAsync(http, file, target);
        Assert.Equal(Program, File.ReadAllBytes(target));
        // A size that is one byte larger or one byte smaller, or a wrong hash, fails the download,
        // and each failure deletes the partly written target.
        await Assert.ThrowsAsync<UpdateException>(() => UpdateFeed.DownloadVerifiedAsync(http, file with { Size = file.Size + 1 }, target));
        Assert.False(File.Exists(target));
        await Assert.ThrowsAsync<UpdateException>(() => UpdateFeed.DownloadVerifiedAsync(http, file with { Size = file.Size - 1 }, target));
        Assert.False(File.Exists(target));
        await Assert.ThrowsAsync<UpdateException>(() => UpdateFeed.DownloadVerifiedAsync(http, file with { Sha256 = new string('0', 64) }, target));
        Assert.False(File.Exists(target));
    }

    [Fact]
    public void InstallerSwapsTheProgramAndPutsItBackOnFailure()
    {
        var exe = Path.Combine(_dir, "app");
        File.WriteAllText(exe, "old");
        File.WriteAllText(exe + ".new", "new");
        // The current program is kept as ".old" and the ".new" file takes its place.
        UpdateInstaller.Install(exe + ".new", exe, null);
        Assert.Equal(("new", "old"), (File.ReadAllText(exe), File.ReadAllText(exe + ".old")));

        // When the source is missing, the call throws and the program already in place is left as
        // it was.
        Assert.Throws<FileNotFoundException>(() => UpdateInstaller.Install(exe + ".missing", exe, null));
        Assert.Equal("new", File.ReadAllText(exe));

        File.WriteAllText(exe + ".download", "partial");
        // CleanUp removes the ".old" and ".download" leftovers. The ".new" file was already
        // consumed by Install, so only the program remains.
        UpdateInstaller.CleanUp(exe);
        Assert.Equal(["app"], Directory.GetFiles(_dir).Select(Path.GetFileName));
    }

    internal static int FreePort()
    {
        // Binding port 0 lets the operating system pick a free port. The port is released when the
        // probe is disposed, so it is only free at that moment.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}

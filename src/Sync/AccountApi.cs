using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GaldeLio.Core.Sync;

/// <summary>
/// The website's side of the account: sign-in through the sign-in page that
/// lives there, and a generic signed call.
/// </summary>
public sealed class AccountApi(string token, HttpClient? http = null)
{
    public static Uri BaseUrl { get; set; } = new("https://service.example/api/account/");

    /// <summary>
    /// Calls share one client unless a caller passes its own. The shared one times out after 30
    /// seconds.
    /// </summary>
    private readonly HttpClient _http = http ?? Shared;
    private readonly string _token = token;
    private static readonly HttpClient Shared = NewClient();

    internal static HttpClient NewClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("GaldeLio-Windows/1.0");
        return client;
    }

    /// <summary>Signed call. GET/DELETE pass no body; PATCH/POST pass JSON.</summary>
    /// <exception cref="SyncException">Auth problems carry SignedOut=true so the UI
    /// can drop back to the sign-in card.</exception>
    public async Task<JsonObject> CallAsync(HttpMethod method, string path,
                                            JsonNode? body = null, CancellationToken ct = default)
    {
        // One retry (~1s) for transport failures only: skipped on user cancellation
        // and never for 4xx, so a flaky network heals without re-entering a sign-in.
        HttpResponseMessage res;
        for (var attempt = 1; ; attempt++)
        {
            // A fresh request is built for each attempt, since HttpClient refuses to send the same
            // HttpRequestMessage twice.
            using var req = new HttpRequestMessage(method, new Uri(BaseUrl, path));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            req.Headers.Accept.ParseAdd("application/json");
            if (body is not null)
                req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            // A TaskCanceledException while the caller's token is still live is the client's own
            // timeout, not a user cancel.
            try { res = await _http.SendAsync(req, ct); }
            catch (HttpRequestException) when (attempt == 1 && !ct.IsCancellationRequested) { await Task.Delay(1000, ct); continue; }
            catch (HttpRequestException e) { throw new SyncException("service.example couldn't be reached: " + (e.InnerException is { } ie ? $"{e.Message} ({ie.Message})" : e.Message), false); }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new SyncException("service.example didn't answer in time.", false); }
            break;
        }
        using (res) {
            var text = await res.Content.ReadAsStringAsync(ct);
            JsonObject? json = null;
            // A body that isn't a JSON object leaves json null. Errors then fall back to the
            // status code, and success returns an empty object.
            try { json = JsonNode.Parse(text) as JsonObject; } catch (System.Text.Json.JsonException) { }
            // 401 is tested before the general failure, so only it marks this PC as signed out.
            if (res.StatusCode == HttpStatusCode.Unauthorized)
                throw new SyncException("This PC was signed out of your GaldeLio account. Sign in again.", signedOut: true);
            if (!res.IsSuccessStatusCode)
                throw new SyncException(json?["error"]?.ToString() ?? $"service.example answered {(int)res.StatusCode}.", false);
            return json ?? new JsonObject();
        }
    }

    // ---------- Sign-in (public, unauthenticated) ----------

    /// <summary>The sign-in providers the website offers, or Microsoft and Google
    /// when it can't be asked.</summary>
    public static async Task<IReadOnlyList<string>> ProvidersAsync()
    {
        try
        {
            var json = await Shared.GetStringAsync(new Uri(BaseUrl, "providers"));
            var names = JsonNode.Parse(json)?["providers"]
                            ?.AsArray().Select(p => p!.ToString()).ToList();
            // A reply without a "providers" list gives the same default as an unreachable site.
            return names ?? new List<string> { "microsoft", "google" };
        }
        catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            return ["microsoft", "google"];
        }
    }

    /// <summary>
    /// Open the website's sign-in page in the default browser, catch the one
    /// localhost redirect it comes back on, and trade the one-time code for this
    /// PC's token. The PKCE verifier never leaves this function — only its challenge
    /// travels to the browser. Returns the new token and who it belongs to.
    /// </summary>
    public static async Task<(string Token, AccountInfo Account)> SignInAsync(
        string provider, string device, Action<Uri> openBrowser, CancellationToken ct = default)
    {
        // 48 random bytes give a 64-character verifier. Its SHA-256 (32 bytes) gives a
        // 43-character challenge once the padding is stripped.
        var verifier  = RandomText(48);
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state     = RandomText(24);

        using var listener = new LoopbackListener();
        // The challenge is base64url, whose characters need no escaping in a query.
        var page = new Uri(BaseUrl, "login?"
            + string.Join("&", $"provider={Uri.EscapeDataString(provider)}",
                               $"port={listener.Port}",
                               $"state={Uri.EscapeDataString(state)}",
                               $"challenge={challenge}"));
        openBrowser(page);

        var cb = await listener.WaitForCallbackAsync(TimeSpan.FromMinutes(10), ct);
        // State is compared first, so a callback from another sign-in is refused even when it
        // carries an error.
        if (cb.GetValueOrDefault("state") != state)
            throw new SyncException("The sign-in answer didn't belong to this sign-in. Try again.", false);
        if (cb.ContainsKey("error"))
            throw new SyncException("Signing in was cancelled.", false);
        var code = cb.GetValueOrDefault("code");
        if (string.IsNullOrEmpty(code))
            throw new SyncException("The sign-in didn't finish. Try again.", false);

        var body = new JsonObject { ["code"] = code, ["verifier"] = verifier, ["device"] = device };
        // The code is exchanged on the shared client with no bearer header, since no token exists
        // yet.
        using var res = await Shared.PostAsync(new Uri(BaseUrl, "token"),
            new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), ct);
        JsonObject? json = null;
        // A body that isn't JSON, such as a gateway's error page, leaves json null, as in CallAsync.
        try { json = JsonNode.Parse(await res.Content.ReadAsStringAsync(ct)) as JsonObject; } catch (System.Text.Json.JsonException) { }

        var token = json?["token"]?.ToString();
        if (!res.IsSuccessStatusCode || string.IsNullOrEmpty(token))
            throw new SyncException(json?["error"]?.ToString() ?? "service.example didn't finish the sign-in.", false);
        var acc = json?["account"] as JsonObject;
        return (token, new AccountInfo(acc?["provider"]?.ToString() ?? provider,
                                       acc?["email"]?.ToString() ?? ""));
    }

    internal static string RandomText(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));
    internal static string Base64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

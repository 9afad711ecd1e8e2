/*
 * Connects the app to an Azure Cloud Shell terminal in a fixed order: RunAsync signs in, reads the
 * account's cloud console settings, creates or fetches the console, polls until it has an address,
 * starts a terminal and then reads the terminal's socket until it closes. Sign-in first tries a
 * stored refresh token and otherwise runs the OAuth device-code flow, saving the new refresh token
 * through the token store. Every HTTP call goes through SendRawAsync and ReadJsonAsync, and
 * delays, requests, socket calls and prompts all listen to one cancellation source that Disconnect
 * trips. Keystrokes arrive through SendAsync, which writes to the socket once it is open and,
 * before that, feeds a small line editor that answers prompts raised during sign-in. Progress and
 * outcomes are reported through the Output, Connected, Closed and SignInCode events.
 */
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GaldeLio.Core;

/// <summary>
/// Talks to the Azure Cloud Shell: sign the user in with Azure's device-code
/// flow, make sure the account has a Cloud Shell console, start a terminal, and
/// connect to the socket that carries its output. The shell runs in Microsoft's
/// sandbox container, so none of this depends on what version of Windows your
/// PC runs.
/// </summary>
public sealed class CloudShellClient : IDisposable
{
    /// <summary>The client id used for the device-code sign-in.</summary>
    public const string ClientId = "00000000-0000-0000-0000-000000000000";
    /// <summary>
    /// Sent as the resource parameter on every device-code, token and refresh request, so each
    /// access token is issued for the same audience.
    /// </summary>
    private const string Resource = "https://management.core.windows.net/";

    private readonly Connection _connection;
    private readonly ICloudShellTokenStore _tokens;
    private readonly CloudShellEndpoints _endpoints;
    private readonly HttpClient _http;
    /// <summary>
    /// Null until RunAsync connects; SendAsync and IsConnected use its state to tell typing meant
    /// for the shell from typing meant for a prompt.
    /// </summary>
    private ClientWebSocket? _socket;
    private string _accessToken = "";
    private string _refreshToken = "";
    private string _tenant = "";
    /// <summary>
    /// When the current access token stops being usable; ResizeAsync refreshes once the clock is
    /// within five minutes of this.
    /// </summary>
    private DateTimeOffset _accessExpires;
    /// <summary>
    /// Set with exactly one trailing slash, so paths such as terminals/... can be appended
    /// directly.
    /// </summary>
    private string _consoleUri = "";
    /// <summary>
    /// Empty until a terminal is created; ResizeAsync does nothing while it is empty.
    /// </summary>
    private string _terminalId = "";
    /// <summary>
    /// Starting size only; RunAsync replaces both with its clamped arguments.
    /// </summary>
    private int _cols = 120;
    private int _rows = 30;
    /// <summary>
    /// Cancelled by Disconnect; delays, HTTP sends, socket calls and a pending prompt listen to it,
    /// and the catch filters in RunAsync check it to tell a requested stop from a failure.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Lets one socket send run at a time, since a WebSocket accepts only one outstanding send.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Set by ReadLineAsync while a prompt waits for a typed line, and completed by SendAsync when
    /// Enter arrives.
    /// </summary>
    private TaskCompletionSource<string>? _lineWaiter;
    /// <summary>
    /// The answer being typed at a prompt, edited character by character in SendAsync.
    /// </summary>
    private readonly StringBuilder _line = new();

    public CloudShellClient(Connection connection, ICloudShellTokenStore tokens, CloudShellEndpoints? endpoints = null, HttpMessageHandler? handler = null)
    {
        _connection = connection;
        _tokens = tokens;
        _endpoints = endpoints ?? CloudShellEndpoints.Azure;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("GaldeLio/1.0");
        // A timeout surfaces as TaskCanceledException while _stop is not cancelled, so RunAsync
        // reports it through Closed with its message.
        _http.Timeout = TimeSpan.FromSeconds(100);
    }

    /// <summary>Fires with whatever the shell printed, as text.</summary>
    public event Action<string>? Output;
    public event Action? Connected;
    /// <summary>Fires once when the shell session ends, with the reason (null if it just ended).</summary>
    public event Action<string?>? Closed;
    /// <summary>Fires while signing in with the code Azure wants typed.</summary>
    public event Action<string, string>? SignInCode;

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    /// <summary>
    /// Completes only after the socket closes or a step fails; expected failures become a Closed
    /// event rather than an exception, while exception types not caught below still reach the
    /// caller.
    /// </summary>
    public async Task RunAsync(int cols, int rows)
    {
        // Small sizes are raised to a floor: asking for 10 columns by 3 rows starts a 20 by 5
        // terminal.
        _cols = Math.Max(cols, 20);
        _rows = Math.Max(rows, 5);
        try
        {
            await SignInAsync();
            Say("Requesting Cloud Shell…");
            // allowError hands back an error answer as JSON instead of throwing, so the check
            // below can turn it into setup advice.
            var settings = await GetJsonAsync($"{_endpoints.Management}providers/Microsoft.Portal/userSettings/cloudconsole?api-version=2023-02-01-preview", allowError: true);
            if (settings?["error"] is not null || settings is null)
            {
                Closed?.Invoke("Cloud Shell isn't set up for this account yet. Open https://shell.azure.com once in your browser to set it up, then reconnect.");
                return;
            }
            var shell = ChooseShell(_connection.CloudScope, Str(settings["properties"]?["preferredShellType"]));
            var consoleUrl = $"{_endpoints.Management}providers/Microsoft.Portal/consoles/default?api-version=2023-02-01-preview";
            // The answer to this PUT can lack an address, which the loop below waits out.
            var console = await SendJsonAsync(HttpMethod.Put, consoleUrl, """{"properties":{"osType":"linux"}}""");
            // Polls every 2 seconds for at most 60 tries, about two minutes, until the console
            // reports its uri; a still-missing address throws on the next line.
            for (var tries = 0; tries < 60 && Str(console["properties"]?["uri"]) is null; tries++)
            {
                await Task.Delay(2000, _stop.Token);
                console = await GetJsonAsync(consoleUrl) ?? [];
            }
            // Trimming and then adding one slash gives a single trailing slash whatever the
            // service sent.
            _consoleUri = (Str(console["properties"]?["uri"]) ?? throw new CloudShellException("Azure didn't return a Cloud Shell address.")).TrimEnd('/') + "/";
            Say($"Starting a {(shell == "pwsh" ? "PowerShell" : "Bash")} terminal…");
            // The console address also goes out as the Referer header of this request.
            var terminal = await SendJsonAsync(HttpMethod.Post, $"{_consoleUri}terminals?cols={_cols}&rows={_rows}&version=2019-01-01&shell={shell}", "{}", _consoleUri);
            _terminalId = Str(terminal["id"]) ?? throw new CloudShellException("Cloud Shell didn't return a terminal.");
            var socketUrl = SocketUri(_consoleUri, Str(terminal["socketUri"]), _terminalId);
            _socket = new ClientWebSocket();
            await _socket.ConnectAsync(new Uri(socketUrl), _stop.Token);
            // A blank line separates the status messages from the shell's first output, and it is
            // written before Connected fires.
            Output?.Invoke("\r\n");
            Connected?.Invoke();
            // Returns only when the socket closes; ReceiveLoopAsync raises Closed for that itself.
            await ReceiveLoopAsync(_socket);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            // A stop requested through Disconnect ends quietly with a null reason.
            Closed?.Invoke(null);
        }
        catch (CloudShellException error)
        {
            Closed?.Invoke(error.Message);
        }
        catch (ObjectDisposedException) when (_stop.IsCancellationRequested)
        {
            // Disconnect tore the client down mid-request; there's nothing to report.
        }
        catch (Exception error) when (error is HttpRequestException or WebSocketException or JsonException or IOException or TaskCanceledException)
        {
            // TaskCanceledException lands here when the HTTP timeout fires without Disconnect,
            // because the first filter requires _stop to be cancelled.
            Closed?.Invoke("Cloud Shell: " + error.Message);
        }
    }

    // ---- sign-in ----

    private async Task SignInAsync()
    {
        // A stored refresh token is tried first; only a SignInExpired failure deletes it and falls
        // through to a fresh device-code sign-in, while any other error propagates.
        var saved = _tokens.Load(_connection.Id);
        if (saved is { } loaded)
        {
            try
            {
                _tenant = loaded.Tenant;
                _refreshToken = loaded.Refresh;
                await RefreshAsync();
                return;
            }
            catch (CloudShellException error) when (error.SignInExpired)
            {
                _tokens.Delete(_connection.Id);
                Say("Your saved Azure sign-in has expired — sign in again.");
            }
        }
        var account = _connection.CloudAccount.Trim();
        // An empty account signs in against the common endpoint, and the directory is chosen after
        // sign-in.
        var tenant = account.Length > 0 ? account : "common";
        var device = await PostFormAsync($"{_endpoints.Login}{Uri.EscapeDataString(tenant)}/oauth2/devicecode", new Dictionary<string, string>
        {
            ["client_id"] = ClientId,
            ["resource"] = Resource
        }, allowError: true);
        // allowError returns the error body, so Azure's own description becomes the message.
        if (Str(device["error"]) is { } deviceError)
        {
            throw new CloudShellException("Sign-in didn't start: " + (Str(device["error_description"]) ?? deviceError));
        }
        // Both spellings of the verification field are accepted, with a fixed device-login page as
        // the last fallback.
        var url = Str(device["verification_url"]) ?? Str(device["verification_uri"]) ?? "https://microsoft.com/devicelogin";
        var code = Str(device["user_code"]) ?? throw new CloudShellException("Azure didn't return a sign-in code.");
        var deviceCode = Str(device["device_code"]) ?? throw new CloudShellException("Azure didn't return a sign-in code.");
        // Missing values default to a 5-second interval and a 900-second lifetime; the interval is
        // kept at one second or more.
        var interval = Math.Max(NumberOf(device["interval"], 5), 1);
        var expires = NumberOf(device["expires_in"], 900);
        Say($"To sign in to Azure, open {url} and enter the code \x1b[1;92m{code}\x1b[0m");
        Say("(GaldeLio opened the page and copied the code for you. It waits up to 15 minutes.)");
        SignInCode?.Invoke(url, code);
        // The polling deadline is computed from the expires_in Azure returned.
        var deadline = DateTime.UtcNow.AddSeconds(expires);
        JsonObject? token = null;
        while (DateTime.UtcNow < deadline)
        {
            // Each round waits before polling, so the first poll comes one interval after the code
            // is shown; cancelling _stop throws out of the wait.
            await Task.Delay(TimeSpan.FromSeconds(interval), _stop.Token);
            var poll = await PostFormAsync($"{_endpoints.Login}{Uri.EscapeDataString(tenant)}/oauth2/token", new Dictionary<string, string>
            {
                ["grant_type"] = "device_code",
                ["client_id"] = ClientId,
                ["resource"] = Resource,
                ["code"] = deviceCode
            }, allowError: true);
            if (Str(poll["error"]) is { } pollError)
            {
                // These answers mean the user hasn't finished yet, so polling continues;
                // "slow_down" asks for five more seconds between polls.
                if (pollError is "authorization_pending" or "slow_down")
                {
                    // For example an interval of 5 seconds becomes 10 and stays raised for the
                    // rest of the polling.
                    if (pollError == "slow_down") interval += 5;
                    continue;
                }
                // Any other error ends sign-in with Azure's description when one is given.
                throw new CloudShellException("Sign-in didn't work: " + (Str(poll["error_description"]) ?? pollError));
            }
            token = poll;
            break;
        }
        if (token is null)
        {
            throw new CloudShellException("The sign-in code expired. Reconnect to get a new one.");
        }
        Say("Signed in.");
        _refreshToken = Str(token["refresh_token"]) ?? "";
        // This device-flow access token is what the tenant listing below is sent with.
        SetAccess(token);
        // A named account is itself the tenant.
        if (tenant != "common")
        {
            _tenant = tenant;
        }
        else
        {
            // The account didn't name a directory.
            var tenants = (await GetJsonAsync($"{_endpoints.Management}tenants?api-version=2020-01-01"))?["value"] as JsonArray ?? [];
            // Entries without a tenantId are dropped; the label falls back from displayName to
            // defaultDomain to empty text.
            var choices = tenants.Select(t => (
                Id: Str(t?["tenantId"]) ?? "",
                Name: Str(t?["displayName"]) ?? Str(t?["defaultDomain"]) ?? "")).Where(t => t.Id.Length > 0).ToList();
            if (choices.Count == 0)
            {
                throw new CloudShellException("This account has no Azure tenants (directories).");
            }
            if (choices.Count == 1)
            {
                _tenant = choices[0].Id;
            }
            else
            {
                // Listed from 1, which the answer check maps back to a 0-based index: typing 2
                // picks choices[1].
                for (var i = 0; i < choices.Count; i++)
                {
                    Say($"  {i + 1}. {choices[i].Name}  ({choices[i].Id})");
                }
                // Asks again until the answer is a whole number in range; with five choices, 0, 7
                // or abc all prompt again.
                while (true)
                {
                    var answer = await ReadLineAsync("Type the number of the directory to use, then Enter: ");
                    if (int.TryParse(answer.Trim(), out var chosen) && chosen >= 1 && chosen <= choices.Count)
                    {
                        _tenant = choices[chosen - 1].Id;
                        break;
                    }
                    Say("Please type one of the numbers above.");
                }
            }
        }
        // Re-issues tokens for the chosen tenant and saves them; this is how a fresh sign-in gets
        // stored.
        await RefreshAsync();
    }

    /// <summary>
    /// Trades _refreshToken for a new access token at _tenant's token endpoint, then saves tenant
    /// and refresh token so a later run can skip the device flow.
    /// </summary>
    private async Task RefreshAsync()
    {
        var token = await PostFormAsync($"{_endpoints.Login}{Uri.EscapeDataString(_tenant)}/oauth2/token", new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = ClientId,
            ["resource"] = Resource,
            ["refresh_token"] = _refreshToken
        }, allowError: true);
        if (Str(token["error"]) is { } error)
        {
            throw new CloudShellException("Azure sign-in: " + (Str(token["error_description"]) ?? error))
            {
                // Only these two errors mark the saved sign-in as unusable, which is what makes
                // SignInAsync delete it and start over.
                SignInExpired = error is "invalid_grant" or "interaction_required"
            };
        }
        // An answer without a new refresh token keeps the previous one.
        if (Str(token["refresh_token"]) is { Length: > 0 } refresh)
        {
            _refreshToken = refresh;
        }
        SetAccess(token);
        _tokens.Save(_connection.Id, _tenant, _refreshToken);
    }

    private void SetAccess(JsonObject token)
    {
        _accessToken = Str(token["access_token"]) ?? throw new CloudShellException("Azure didn't return an access token.");
        // A missing expires_in counts as 3600 seconds; with that, ResizeAsync refreshes from 55
        // minutes on.
        _accessExpires = DateTimeOffset.UtcNow.AddSeconds(NumberOf(token["expires_in"], 3600));
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket)
    {
        var buffer = new byte[16 * 1024];
        // One decoder lives for the whole loop, so a multi-byte UTF-8 character split across two
        // receives is held back and finished on the next one instead of being garbled.
        var decoder = new UTF8Encoding(false).GetDecoder();
        // The spare room beyond the byte buffer covers bytes carried over from the previous chunk.
        var chars = new char[buffer.Length + 4];
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, _stop.Token);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                break;
            }
            // Message boundaries are ignored: each received chunk is decoded and passed on as soon
            // as it arrives.
            var produced = decoder.GetChars(buffer, 0, result.Count, chars, 0);
            if (produced > 0)
            {
                Output?.Invoke(new string(chars, 0, produced));
            }
        }
        // Reached on a Close frame or when the socket leaves the Open state.
        Closed?.Invoke("Cloud Shell ended (it also stops by itself after 20 minutes without typing).");
    }

    /// <summary>Typing. Before the shell has started, the first line typed is the
    /// answer to a prompt we asked for (like which of several tenants to use).</summary>
    public async Task SendAsync(string text)
    {
        // With an open socket the text goes to the shell unchanged as one text message; send
        // failures are dropped, and the end of the session is reported by the receive loop.
        if (_socket is { State: WebSocketState.Open } socket)
        {
            var data = Encoding.UTF8.GetBytes(text);
            await _sendLock.WaitAsync();
            try
            {
                await socket.SendAsync(data, WebSocketMessageType.Text, true, _stop.Token);
            }
            catch (Exception error) when (error is WebSocketException or OperationCanceledException or ObjectDisposedException)
            {
            }
            finally
            {
                _sendLock.Release();
            }
            return;
        }
        // Before the shell starts, text typed while no prompt waits is discarded.
        if (_lineWaiter is null)
        {
            return;
        }
        foreach (var c in text)
        {
            // Enter finishes the answer; any characters after it in the same text are discarded.
            if (c is '\r' or '\n')
            {
                Output?.Invoke("\r\n");
                var line = _line.ToString();
                _line.Clear();
                // The waiter is cleared before it completes, so a new prompt started from the
                // continuation keeps its own waiter.
                var waiter = _lineWaiter;
                _lineWaiter = null;
                waiter?.TrySetResult(line);
                return;
            }
            // Backspace and DEL remove the last character; the echoed backspace, space, backspace
            // erases that cell on the terminal.
            if (c is '\b' or (char)127)
            {
                if (_line.Length > 0)
                {
                    _line.Length--;
                    Output?.Invoke("\b \b");
                }
                continue;
            }
            // Other control characters never enter the answer.
            if (char.IsControl(c))
            {
                continue;
            }
            _line.Append(c);
            Output?.Invoke(c.ToString());
        }
    }

    private Task<string> ReadLineAsync(string prompt)
    {
        Output?.Invoke("\x1b[33m" + prompt + "\x1b[0m");
        _line.Clear();
        // RunContinuationsAsynchronously keeps SignInAsync's continuation from running inside the
        // SendAsync call that completes it.
        var waiter = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _lineWaiter = waiter;
        // Disconnect during a prompt cancels the wait, which RunAsync reports as a quiet close.
        _stop.Token.Register(() => waiter.TrySetCanceled());
        return waiter.Task;
    }

    public async Task ResizeAsync(int cols, int rows)
    {
        _cols = cols;
        _rows = rows;
        // Without a live terminal there is nothing to resize, so the new size is only remembered.
        if (!IsConnected || _terminalId.Length == 0)
        {
            return;
        }
        try
        {
            // Refreshes when less than five minutes of the access token remain, since this request
            // carries the bearer token.
            if (DateTimeOffset.UtcNow > _accessExpires.AddMinutes(-5))
            {
                await RefreshAsync();
            }
            // allowEmpty lets an empty success body count as done.
            await SendJsonAsync(HttpMethod.Post, $"{_consoleUri}terminals/{_terminalId}/size?cols={cols}&rows={rows}&version=2019-01-01", "", allowEmpty: true);
        }
        catch (Exception error) when (error is HttpRequestException or CloudShellException or JsonException or TaskCanceledException)
        {
            // Cosmetic; the next resize will try again.
        }
    }

    public void Disconnect()
    {
        // Cancelling first lets pending delays, requests and a waiting prompt end through
        // RunAsync's cancellation paths; Abort then drops the socket without a closing handshake.
        _stop.Cancel();
        try
        {
            _socket?.Abort();
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        Disconnect();
        _socket?.Dispose();
        // Disposing the HttpClient mid-request throws ObjectDisposedException in RunAsync, which
        // it ignores because Disconnect has already cancelled _stop.
        _http.Dispose();
    }

    /// <summary>
    /// Status lines go out in cyan and end with CRLF, through the same Output event as shell text.
    /// </summary>
    private void Say(string line) => Output?.Invoke("\x1b[36m" + line + "\x1b[0m\r\n");

    // ---- pure pieces, kept separate so they can be unit-tested ----

    /// <summary>Which shell to start: the connection's setting if it's set, otherwise what the Cloud Shell account prefers.</summary>
    public static string ChooseShell(string configured, string? preferred)
    {
        // A configured bash or pwsh wins regardless of case or spacing, so " Bash " gives bash;
        // anything else defers to the account's preference, and when that is unknown too the
        // answer is pwsh.
        var wanted = configured.Trim().ToLowerInvariant();
        if (wanted is "bash" or "pwsh")
        {
            return wanted;
        }
        var fromAccount = (preferred ?? "").Trim().ToLowerInvariant();
        return fromAccount is "bash" or "pwsh" ? fromAccount : "pwsh";
    }

    /// <summary>
    /// The terminal's socket address. A console on a <c>servicebus</c> host gets
    /// the returned socket address rebuilt as <c>{host}/$hc{path}/terminals/{id}</c>;
    /// any other console is reached on its own host at <c>terminals/{id}</c>.
    /// </summary>
    public static string SocketUri(string consoleUri, string? socketUri, string terminalId)
    {
        var console = consoleUri.EndsWith('/') ? consoleUri : consoleUri + "/";
        if (!console.Contains("servicebus", StringComparison.OrdinalIgnoreCase))
        {
            // Not a relay address: the console's own host, turned into the terminal's path.
            var origin = console[(console.IndexOf("://", StringComparison.Ordinal) + 3)..];
            var scheme = console.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "ws" : "wss";
            return $"{scheme}://{origin}terminals/{terminalId}";
        }
        if (socketUri is null)
        {
            throw new CloudShellException("Cloud Shell didn't return a terminal address.");
        }
        // Splits the returned address just after its first .net: {host}.net/p/q/abc keeps
        // {host}.net, takes /p/q as the prefix, drops abc and gives
        // {host}.net/$hc/p/q/terminals/t1.
        var dotNet = socketUri.IndexOf(".net", StringComparison.OrdinalIgnoreCase);
        var lastSlash = socketUri.LastIndexOf('/');
        // With no .net, or no slash at or after its end, the address can't be split;
        // {host}.net/abc still works and gives {host}.net/$hc/terminals/t1.
        if (dotNet < 0 || lastSlash < dotNet + 4)
        {
            throw new CloudShellException("Cloud Shell returned an unexpected terminal address.");
        }
        var host = socketUri[..(dotNet + 4)];
        var prefix = socketUri[(dotNet + 4)..lastSlash];
        if (!prefix.EndsWith('/'))
        {
            prefix += "/";
        }
        return $"{host}/$hc{prefix}terminals/{terminalId}";
    }

    /// <summary>
    /// Only JSON string values count; a number, object or missing node gives null.
    /// </summary>
    private static string? Str(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// Accepts a JSON number or a numeric string, so 900 and "900" both give 900; null or
    /// non-numeric text gives the fallback.
    /// </summary>
    private static int NumberOf(JsonNode? node, int fallback)
    {
        if (node is null)
        {
            return fallback;
        }
        if (node.GetValueKind() == JsonValueKind.Number)
        {
            return node.GetValue<int>();
        }
        return int.TryParse(Str(node), out var parsed) ? parsed : fallback;
    }

    // ---- HTTP ----

    private async Task<JsonObject> PostFormAsync(string url, Dictionary<string, string> form, bool allowError = false)
    {
        // Token requests go without a bearer header, and an empty success body becomes an empty
        // object.
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) };
        using var response = await SendRawAsync(request, withToken: false);
        return await ReadJsonAsync(response, allowError) ?? [];
    }

    private async Task<JsonObject?> GetJsonAsync(string url, bool allowError = false)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        using var response = await SendRawAsync(request);
        return await ReadJsonAsync(response, allowError);
    }

    private async Task<JsonObject> SendJsonAsync(HttpMethod method, string url, string body, string? referer = null, bool allowEmpty = false)
    {
        using var request = new HttpRequestMessage(method, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (referer is not null)
        {
            request.Headers.Referrer = new Uri(referer);
        }
        using var response = await SendRawAsync(request);
        return await ReadJsonAsync(response, false, allowEmpty) ?? [];
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpRequestMessage request, bool withToken = true)
    {
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (withToken)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        }
        // _stop's token makes Disconnect abandon requests in flight.
        return await _http.SendAsync(request, _stop.Token);
    }

    private static async Task<JsonObject?> ReadJsonAsync(HttpResponseMessage response, bool allowError, bool allowEmpty = false)
    {
        // An empty body becomes an empty object on success and fails with the status code and
        // reason otherwise.
        var text = await response.Content.ReadAsStringAsync();
        if (text.Trim().Length == 0)
        {
            return response.IsSuccessStatusCode && allowEmpty
                ? []
                : response.IsSuccessStatusCode
                    ? []
                    : throw new CloudShellException($"Azure answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        }
        // A body that is not a JSON object is rejected even on success.
        var node = JsonNode.Parse(text) as JsonObject ?? throw new CloudShellException("Azure sent an unexpected answer.");
        // With allowError the error body is handed back so the caller can read its error field.
        if (!response.IsSuccessStatusCode && !allowError)
        {
            // Tries the management-style error.message, then the token endpoint's
            // error_description, then a plain error string, then the HTTP reason phrase.
            var message = Str((node["error"] as JsonObject)?["message"]) ?? Str(node["error_description"]) ?? Str(node["error"]) ?? response.ReasonPhrase;
            throw new CloudShellException("Azure: " + message);
        }
        return node;
    }
}

/// <summary>A problem the user should actually read.</summary>
public sealed class CloudShellException(string message) : Exception(message)
{
    /// <summary>
    /// Set by RefreshAsync when the saved refresh token was refused, telling SignInAsync to start a
    /// new sign-in.
    /// </summary>
    public bool SignInExpired { get; init; }
}

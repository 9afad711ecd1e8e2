// Stands in for Azure's sign-in service and the Cloud Shell management and console services (a sign-in service and a
// cloud host are not rebuilt): device-code sign-in approved on a small page, tokens, the tenants and console settings
// named in its settings, and terminals whose shell runs on this machine in place of Azure's container. Settings:
// Azure:Tenants ("id=Name,id=Name"; one tenant when unset), Azure:SetUp (false: the account has no Cloud Shell yet).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace GaldeLio.Stubs;

public sealed class AzureCloudShell(IConfiguration settings)
{
    private sealed class DeviceCode(string userCode)
    {
        public readonly string UserCode = userCode;
        public bool Approved;
    }

    private readonly ConcurrentDictionary<string, DeviceCode> _devices = new();
    private readonly ConcurrentDictionary<string, bool> _refreshTokens = new(), _accessTokens = new(), _terminals = new();

    /// <summary>The last size each terminal was given, by terminal id.</summary>
    public ConcurrentDictionary<string, (int Cols, int Rows)> Sizes { get; } = new();

    public void Map(WebApplication app)
    {
        app.MapPost("/azure/login/{tenant}/oauth2/devicecode", (HttpRequest request) =>
        {
            var device = new DeviceCode(Convert.ToHexString(RandomNumberGenerator.GetBytes(4)));
            var deviceCode = Random();
            _devices[deviceCode] = device;
            return Results.Json(new
            {
                user_code = device.UserCode, device_code = deviceCode, interval = 1, expires_in = 900,
                verification_uri = $"{request.Scheme}://{request.Host}/azure/login/device",
            });
        });
        app.MapGet("/azure/login/device", (string? code) =>
        {
            if (string.IsNullOrEmpty(code))
                return Results.Content("<!doctype html><title>Sign in</title><form><label>Code <input name=code></label><button>Next</button></form>", "text/html");
            var device = _devices.Values.FirstOrDefault(d => d.UserCode == code.Trim().ToUpperInvariant());
            if (device is null) return Results.Content("That code wasn't recognised.", "text/plain", statusCode: 400);
            device.Approved = true;
            return Results.Content("You're signed in. You can close this page.", "text/plain");
        });
        app.MapPost("/azure/login/{tenant}/oauth2/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["grant_type"] == "device_code")
            {
                if (!_devices.TryGetValue(form["code"].ToString(), out var device)) return Error("expired_token", "The code expired.");
                if (!device.Approved) return Error("authorization_pending", "Waiting for the user to sign in.");
                _devices.TryRemove(form["code"].ToString(), out _);
            }
            else if (!_refreshTokens.TryRemove(form["refresh_token"].ToString(), out _))
                return Error("invalid_grant", "The refresh token isn't valid.");
            var (access, refresh) = (Random(), Random());
            _accessTokens[access] = true;
            _refreshTokens[refresh] = true;
            return Results.Json(new { token_type = "Bearer", access_token = access, refresh_token = refresh, expires_in = 3600 });
        });

        var management = app.MapGroup("/azure/management").AddEndpointFilter(async (context, next) =>
            _accessTokens.ContainsKey(context.HttpContext.Request.Headers.Authorization.ToString().Replace("Bearer ", ""))
                ? await next(context)
                : Results.Json(new { error = new { code = "InvalidAuthenticationToken", message = "The access token is invalid." } }, statusCode: 401));
        management.MapGet("/tenants", () => Results.Json(new
        {
            value = (settings["Azure:Tenants"] ?? "00000000-0000-0000-0000-0000000000aa=Default Directory").Split(',')
                .Select(t => t.Split('=')).Select(t => new { tenantId = t[0].Trim(), displayName = t[^1].Trim() }),
        }));
        management.MapGet("/providers/Microsoft.Portal/userSettings/cloudconsole", () => settings["Azure:SetUp"] == "false"
            ? Results.Json(new { error = new { code = "NotFound", message = "User settings not found." } }, statusCode: 404)
            : Results.Json(new { properties = new { preferredShellType = "bash", preferredOsType = "Linux" } }));
        management.MapMethods("/providers/Microsoft.Portal/consoles/default", ["GET", "PUT"], (HttpRequest request) => Results.Json(new
        {
            properties = new { osType = "linux", provisioningState = "Succeeded", uri = $"{request.Scheme}://{request.Host}/azure/console/" },
        }));

        app.MapPost("/azure/console/terminals", (HttpRequest request, int cols, int rows) =>
        {
            var id = Random();
            _terminals[id] = request.Query["shell"] == "bash";
            Sizes[id] = (cols, rows);
            return Results.Json(new { id, socketUri = $"ws://{request.Host}/azure/console/terminals/{id}" });
        });
        app.MapPost("/azure/console/terminals/{id}/size", (string id, int cols, int rows) =>
        {
            if (!_terminals.ContainsKey(id)) return Results.NotFound();
            Sizes[id] = (cols, rows);
            return Results.Ok();
        });
        app.Map("/azure/console/terminals/{id}", (HttpContext http, string id) => TerminalAsync(http, id));
    }

    private static IResult Error(string error, string description) => Results.Json(new { error, error_description = description }, statusCode: 400);

    private static string Random() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    // The terminal: typed text goes to the shell's input, everything it prints comes back as text.
    private async Task TerminalAsync(HttpContext http, string id)
    {
        if (!http.WebSockets.IsWebSocketRequest || !_terminals.TryGetValue(id, out var bash)) { http.Response.StatusCode = 404; return; }
        using var socket = await http.WebSockets.AcceptWebSocketAsync();
        var info = new ProcessStartInfo(bash ? "/bin/bash" : "/bin/sh") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var shell = Process.Start(info)!;
        var sendLock = new SemaphoreSlim(1, 1);
        async Task Pump(StreamReader from)
        {
            var buffer = new char[4096];
            int count;
            while ((count = await from.ReadAsync(buffer)) > 0)
            {
                await sendLock.WaitAsync();
                try { await socket.SendAsync(Encoding.UTF8.GetBytes(buffer, 0, count), WebSocketMessageType.Text, true, default); }
                catch (WebSocketException) { return; }
                finally { sendLock.Release(); }
            }
        }
        var output = Task.WhenAll(Pump(shell.StandardOutput), Pump(shell.StandardError));
        var typed = new byte[4096];
        try
        {
            while (!shell.HasExited)
            {
                var received = await socket.ReceiveAsync(typed, default);
                if (received.MessageType == WebSocketMessageType.Close) break;
                await shell.StandardInput.BaseStream.WriteAsync(typed.AsMemory(0, received.Count));
                await shell.StandardInput.BaseStream.FlushAsync();
            }
        }
        catch (Exception e) when (e is WebSocketException or IOException) { }
        try { shell.Kill(true); } catch (InvalidOperationException) { }
        await output;
    }
}

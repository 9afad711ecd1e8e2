// Stands in for the product's relay: pairs a viewer with a computer's agent (an installed computer waiting under its id,
// or the agent that joins an invite by its code), tells each side, then forwards every message whole without reading it.
// The two sides seal what they send end to end.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace GaldeLio.Stubs;

public sealed class Relay(AccountSite accounts)
{
    private sealed class Side(WebSocket socket, string name = "", string email = "")
    {
        public readonly WebSocket Socket = socket;
        public readonly string Name = name, Email = email;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public readonly TaskCompletionSource<Side> Peer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly ConcurrentDictionary<string, Side> _hosts = new();
    private readonly ConcurrentDictionary<string, Side> _invites = new();

    public void Map(WebApplication app)
    {
        app.Map("/relay/host/{hostId}", (HttpContext http, string hostId) => WaitAsync(http, _hosts, hostId, false));
        app.Map("/relay/invite", (Delegate)((HttpContext http) => WaitAsync(http, _invites, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4)), true)));
        app.Map("/relay/computer/{hostId}", (HttpContext http, string hostId) => PairAsync(http, _hosts, hostId, true));
        app.Map("/relay/join/{code}", (HttpContext http, string code) => PairAsync(http, _invites, code, false));
    }

    // One side waits under a key until the other arrives; a viewer's invite is told its code first.
    private async Task<IResult> WaitAsync(HttpContext http, ConcurrentDictionary<string, Side> waiting, string key, bool viewer)
    {
        if (!http.WebSockets.IsWebSocketRequest) return Results.BadRequest();
        var email = accounts.EmailOf(http.Request);
        if (viewer && email is null) return Results.Unauthorized();
        var side = new Side(await http.WebSockets.AcceptWebSocketAsync(), http.Request.Query["name"].ToString(), email ?? "");
        waiting[key] = side;
        if (viewer) await SendAsync(side, JsonSerializer.SerializeToUtf8Bytes(new { type = "invite", code = key }), WebSocketMessageType.Text);
        await ForwardAsync(side, () => waiting.TryRemove(new(key, side)));
        return Results.Empty;
    }

    // The other side arrives: the agent learns who is connecting (the viewer's name and account), the viewer that it is paired.
    private async Task<IResult> PairAsync(HttpContext http, ConcurrentDictionary<string, Side> waiting, string key, bool viewerArrives)
    {
        if (!http.WebSockets.IsWebSocketRequest) return Results.BadRequest();
        var email = accounts.EmailOf(http.Request);
        if (viewerArrives && email is null) return Results.Unauthorized();
        var side = new Side(await http.WebSockets.AcceptWebSocketAsync(), http.Request.Query["name"].ToString(), email ?? "");
        if (!waiting.TryRemove(key, out var other))
        {
            await side.Socket.CloseAsync((WebSocketCloseStatus)4404, "Nobody is waiting there.", CancellationToken.None);
            return Results.Empty;
        }
        var (viewer, agent) = viewerArrives ? (side, other) : (other, side);
        await SendAsync(agent, JsonSerializer.SerializeToUtf8Bytes(new { type = "paired", viewer = viewer.Name, email = viewer.Email }), WebSocketMessageType.Text);
        await SendAsync(viewer, """{"type":"paired"}"""u8.ToArray(), WebSocketMessageType.Text);
        side.Peer.SetResult(other);
        other.Peer.SetResult(side);
        await ForwardAsync(side, () => { });
        return Results.Empty;
    }

    // Everything one side sends goes whole to its peer; when it leaves, the peer's session is ended too.
    private static async Task ForwardAsync(Side side, Action leftUnpaired)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var received = await side.Socket.ReceiveAsync(buffer, CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage) continue;
                await SendAsync(await side.Peer.Task, message.ToArray(), received.MessageType);
                message.SetLength(0);
            }
        }
        catch (WebSocketException) { }
        if (side.Peer.Task.IsCompleted) await CloseAsync(side.Peer.Task.Result, "The session ended.");
        else leftUnpaired();
        await CloseAsync(side, "");
    }

    private static async Task SendAsync(Side side, byte[] message, WebSocketMessageType type)
    {
        await side.SendLock.WaitAsync();
        try { if (side.Socket.State == WebSocketState.Open) await side.Socket.SendAsync(message, type, true, CancellationToken.None); }
        catch (WebSocketException) { }
        finally { side.SendLock.Release(); }
    }

    private static async Task CloseAsync(Side side, string reason)
    {
        await side.SendLock.WaitAsync();
        try
        {
            if (side.Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await side.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { side.SendLock.Release(); }
    }
}

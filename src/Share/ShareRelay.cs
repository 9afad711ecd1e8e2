using System.Net;
using System.Net.WebSockets;
using System.Text.Json;

namespace GaldeLio.Core.Share;

// The ways into the relay on galdelio.net. Each opens the WebSocket one side of a meeting waits
// on; the relay pairs the two sides, then forwards every message whole.
public static class ShareRelay
{
    /// <summary>How every relay message is written.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The owner's viewer reaches an installed computer that waits under its id.</summary>
    public static Task<RelayLink> ConnectInstalledLinkAsync(Uri site, string deviceToken, string hostId, string viewerName, CancellationToken stop) =>
        OpenAsync(site, $"relay/computer/{hostId}?name={Uri.EscapeDataString(viewerName)}", deviceToken, stop);

    /// <summary>An installed computer's agent waits for its owner.</summary>
    public static Task<RelayLink> HostInstalledLinkAsync(Uri site, string hostId, CancellationToken stop) =>
        OpenAsync(site, $"relay/host/{hostId}", null, stop);

    /// <summary>A viewer opens an invite; the relay's first message carries its code.</summary>
    public static Task<RelayLink> InviteLinkAsync(Uri site, string deviceToken, string viewerName, CancellationToken stop) =>
        OpenAsync(site, $"relay/invite?name={Uri.EscapeDataString(viewerName)}", deviceToken, stop);

    /// <summary>The other computer's agent joins an invite by its code.</summary>
    public static Task<RelayLink> JoinInviteLinkAsync(Uri site, string code, CancellationToken stop) =>
        OpenAsync(site, $"relay/join/{Uri.EscapeDataString(code)}", null, stop);

    private static async Task<RelayLink> OpenAsync(Uri site, string path, string? deviceToken, CancellationToken stop)
    {
        var address = new UriBuilder(new Uri(site, path));
        address.Scheme = address.Scheme == "https" ? "wss" : "ws";
        var ws = new ClientWebSocket();
        ws.Options.CollectHttpResponseDetails = true;
        if (deviceToken is not null) ws.Options.SetRequestHeader("Authorization", "Bearer " + deviceToken);
        try { await ws.ConnectAsync(address.Uri, stop); }
        catch (WebSocketException e)
        {
            var status = ws.HttpStatusCode;
            ws.Dispose();
            throw new ShareException(status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? "galdelio.net didn't accept this PC's sign-in. Sign in to your GaldeLio account again."
                : "Couldn't reach galdelio.net: " + e.Message);
        }
        return new RelayLink(ws);
    }
}

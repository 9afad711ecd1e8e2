using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace GaldeLio.Core.Share;

// Everything the two sides say to each other, over the WebSocket that this client already has
// open to galdelio.net. Once the key handshake is done, what the relay carries is sealed.

// A live connection to galdelio.net. Opening it and disposing it are the whole story of when the
// meeting is running; everything else in this namespace is called in between.
public sealed class RelayLink : IAsyncDisposable
{
    /// <summary>
    /// The kind byte is sealed with each payload. ReadMessageAsync accepts only KindMessage and
    /// ReceiveSealedDataAsync accepts only KindStream, so control messages and stream bytes can
    /// never be taken for each other.
    /// </summary>
    private const byte KindMessage = 1;
    private const byte KindStream = 2;

    private readonly ClientWebSocket _ws;
    private bool _streamTaken;
    private SecureSession? _secure;
    // Only releases after the WebSocket Send task has completed, so concurrent senders can't overlap
    // on the same ClientWebSocket.
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    internal RelayLink(ClientWebSocket ws) => _ws = ws;

    public string? CheckCode => _secure?.CheckCode;

    // The next message the other side sends, parsed as JSON.
    public async Task<JsonElement> ReadMessageAsync(CancellationToken stop)
    {
        if (_secure is { } secure)
        {
            // Once sealed, messages arrive as Binary and may reach 64 KiB. Before the handshake
            // they are Text and limited to 16 KiB.
            var sealed_ = await ReceiveWholeAsync(WebSocketMessageType.Binary, 64 * 1024, stop);
            var (kind, data) = secure.Open(sealed_);
            if (kind != KindMessage) throw new ShareException("The other side sent something unexpected.");
            return Parse(data);
        }
        return Parse(await ReceiveWholeAsync(WebSocketMessageType.Text, 16 * 1024, stop));
    }

    // A frame that isn't JSON is reported as the same ShareException as every other unexpected
    // message.
    private static JsonElement Parse(ReadOnlyMemory<byte> json)
    {
        // Clone is needed because the document is disposed on return, and its RootElement would no
        // longer be usable.
        try { using var document = JsonDocument.Parse(json); return document.RootElement.Clone(); }
        catch (JsonException) { throw new ShareException("The other side sent something unexpected."); }
    }

    private async Task<byte[]> ReceiveWholeAsync(WebSocketMessageType expected, int limit, CancellationToken stop, bool installedHello = false)
    {
        // Start at 16 KiB and double up to the limit for longer messages.
        var buffer = new byte[Math.Min(limit, 16 * 1024)];
        var total = 0;
        ValueWebSocketReceiveResult result;
        do
        {
            // The buffer grows only when it is full and the message goes on. With a 64 KiB limit
            // it goes 16, 32, 64 KiB, and one more fragment after that throws.
            if (total == buffer.Length)
            {
                if (buffer.Length >= limit) throw new ShareException("A message from the relay was too long.");
                Array.Resize(ref buffer, Math.Min(limit, buffer.Length * 2));
            }
            try { result = await _ws.ReceiveAsync(buffer.AsMemory(total), stop); }
            catch (WebSocketException) { throw new ShareException("The connection to galdelio.net was lost."); }
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // 4404 is the relay's "not online". During an installed computer's hello, a normal
                // close with "The session ended." means the same thing.
                if (_ws.CloseStatus == (WebSocketCloseStatus)4404 ||
                    installedHello && _ws.CloseStatus == WebSocketCloseStatus.NormalClosure && _ws.CloseStatusDescription == "The session ended.")
                {
                    // If the caller cancelled, cancellation is reported instead of "not online".
                    stop.ThrowIfCancellationRequested();
                    throw new ShareException("This computer isn't online right now. Try again in a minute.", true);
                }
                throw new ShareException(string.IsNullOrWhiteSpace(_ws.CloseStatusDescription)
                    ? "The other side ended the session." : _ws.CloseStatusDescription);
            }
            total += result.Count;
        } while (!result.EndOfMessage);
        // The type is checked only after the whole message has been read, so a wrong-type message
        // is fully consumed before throwing.
        if (result.MessageType != expected) throw new ShareException("The other side sent something unexpected.");
        return buffer[..total];
    }

    public async Task SendMessageAsync(object message, CancellationToken stop)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(message, ShareRelay.Json);
        // Before the handshake, JSON goes out as plain Text. After it, it goes out sealed as
        // Binary.
        if (_secure is null) await _ws.SendAsync(json, WebSocketMessageType.Text, true, stop);
        else await SendSealedAsync(KindMessage, json, stop);
    }

    internal async Task SendSealedAsync(byte kind, ReadOnlyMemory<byte> payload, CancellationToken stop)
    {
        // Sealing and sending both happen under the lock, so sealed frames leave in the same order
        // they were sealed.
        await _sendLock.WaitAsync(stop);
        try { await _ws.SendAsync(_secure!.Seal(kind, payload.Span), WebSocketMessageType.Binary, true, stop); }
        finally { _sendLock.Release(); }
    }

    // null is the normal way the receiving side learns the sealed stream ended (the other side
    // left); SecureStream turns it into the end of the stream.
    internal async Task<byte[]?> ReceiveSealedDataAsync(CancellationToken stop)
    {
        byte[] sealed_;
        // Stream writes are sealed in pieces of at most 1 MiB, well under this 8 MiB limit.
        try { sealed_ = await ReceiveWholeAsync(WebSocketMessageType.Binary, 8 * 1024 * 1024, stop); }
        catch (ShareException) when (_ws.State != WebSocketState.Open) { return null; }
        var (kind, data) = _secure!.Open(sealed_);
        if (kind != KindStream) throw new ShareException("The other side sent something unexpected.");
        return data;
    }

    // After this, SendMessageAsync/TakeStream carry everything sealed under the exchanged key.
    public async Task SecureAsViewerAsync(string? expectedHostId, CancellationToken stop)
    {
        using var key = E2E.NewKey();
        var mine = E2E.PublicBytes(key);
        await SendMessageAsync(new { type = "secure", v = 1, pub = Convert.ToBase64String(mine) }, stop);
        // An expected id means an installed computer. That changes the timeout error and how a
        // normal close is read.
        var hello = await ReadHelloAsync(stop, expectedHostId is null
                ? "Their GaldeLio Agent is out of date (from before encryption). Ask them to download it again from the link, then make a new invite."
                : "This computer's GaldeLio Agent sent an unsupported encryption handshake. Update the installed agent, then reconnect.",
            installedComputer: expectedHostId is not null);
        var theirs = Key(hello, "pub") ?? throw new ShareException("The other side's encryption key couldn't be read.");
        var theirsStatic = Key(hello, "static");
        // An installed computer sends its own static public key in the handshake; if that doesn't
        // lead to the expected id, this is a different computer.
        if (expectedHostId is not null && (theirsStatic is null || Unattended.HostId(E2E.HostSecret(theirsStatic)) != expectedHostId))
            throw new ShareException("The computer couldn't prove it is the one you set up. Nothing was shared.");
        byte[] secret;
        if (theirsStatic is not null)
        {
            // With a static key, the agreement with it is appended to the ephemeral one.
            secret = [.. E2E.Agree(key, theirs), .. E2E.Agree(key, theirsStatic)];
        }
        else secret = E2E.Agree(key, theirs);
        // Both sides pass the viewer's ephemeral key first and the agent's second, so the two
        // Session calls describe the same exchange.
        _secure = E2E.Session(true, secret, mine, theirs, theirsStatic);
    }

    // The agent's side of the handshake; an installed computer also sends its static public key.
    public async Task SecureAsAgentAsync(ECDiffieHellman? staticKey, CancellationToken stop)
    {
        using var key = E2E.NewKey();
        var mine = E2E.PublicBytes(key);
        var myStatic = staticKey is null ? null : E2E.PublicBytes(staticKey);
        // The static field is present only for an installed computer.
        await SendMessageAsync(myStatic is null
                ? new { type = "secure", v = 1, pub = Convert.ToBase64String(mine) }
                : new { type = "secure", v = 1, pub = Convert.ToBase64String(mine), @static = Convert.ToBase64String(myStatic) },
            stop);
        var hello = await ReadHelloAsync(stop,
            "The GaldeLio that is connecting is out of date (from before encryption): it needs the latest version from galdelio.net.");
        var theirs = Key(hello, "pub") ?? throw new ShareException("The other side's encryption key couldn't be read.");
        byte[] secret = staticKey is null
            ? E2E.Agree(key, theirs)
            // Same order as the viewer: the ephemeral agreement first, then the one with the static key.
            : [.. E2E.Agree(key, theirs), .. E2E.Agree(staticKey, theirs)];
        _secure = E2E.Session(false, secret, theirs, mine, myStatic);
    }

    private async Task<JsonElement> ReadHelloAsync(CancellationToken stop, string outdated, bool installedComputer = false)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // The hello gets 30 seconds in all. Because the source is linked, the caller's own token
        // still cancels it.
        wait.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            // _secure is not set yet, so the hello is always plain Text.
            var hello = Parse(await ReceiveWholeAsync(WebSocketMessageType.Text, 16 * 1024, wait.Token, installedComputer));
            // v must be present, an integer, and exactly 1. Anything else counts as outdated.
            if (Unattended.Field(hello, "type") != "secure" || !hello.TryGetProperty("v", out var version) ||
                !version.TryGetInt32(out var versionNumber) || versionNumber != 1) throw new ShareException(outdated);
            return hello;
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            throw installedComputer
                ? new ShareException("The GaldeLio Agent stopped responding. The computer may be asleep or disconnected.", true)
                : new ShareException(outdated);
        }
    }

    /// <summary>
    /// Only a base64 value that decodes to exactly 65 bytes is accepted. Anything else yields null,
    /// so a missing "static" simply means there is no static key.
    /// </summary>
    private static byte[]? Key(JsonElement m, string name) =>
        Unattended.TryBase64(Unattended.Field(m, name)) is { Length: 65 } key ? key : null;

    // Hand this link over as a Stream: bytes in both directions, WriteAsync may run concurrently
    // with ReadAsync.
    public Stream TakeStream()
    {
        // This must be set before handing the stream out, so that DisposeAsync then leaves the
        // socket and session to the stream.
        _streamTaken = true;
        // The third argument makes the WebSocketStream own the socket.
        return _secure is null ? WebSocketStream.Create(_ws, WebSocketMessageType.Binary, true) : new SecureStream(this, _ws);
    }

    // After TakeStream the stream owns the WebSocket, so disposing the link leaves it alone.
    public async ValueTask DisposeAsync()
    {
        if (_streamTaken) return;
        // Only the output side is closed, with at most 2 seconds' wait. Failures are swallowed so
        // the socket and session are always disposed.
        try
        {
            if (_ws.State == WebSocketState.Open)
                await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None)
                    .WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch { /* already dead: that is what this is for */ }
        _ws.Dispose();
        _secure?.Dispose();
    }

    private sealed class SecureStream : Stream
    {
        private readonly RelayLink _link;
        private readonly ClientWebSocket _ws;
        /// <summary>
        /// Starting empty makes the first read fetch a message.
        /// </summary>
        private byte[] _buffer = [];
        private int _offset;

        public SecureStream(RelayLink link, ClientWebSocket ws) { _link = link; _ws = ws; }

        public override async ValueTask<int> ReadAsync(Memory<byte> destination, CancellationToken token = default)
        {
            // This is a loop rather than an if, so an empty sealed payload is skipped instead of
            // returning 0, which callers would read as end of stream.
            while (_offset >= _buffer.Length)
            {
                var data = await _link.ReceiveSealedDataAsync(token);
                if (data is null) return 0;
                _buffer = data;
                _offset = 0;
            }
            // Unread bytes stay for the next call. A 100-byte payload read 40 bytes at a time
            // returns 40, 40, then 20.
            var count = Math.Min(destination.Length, _buffer.Length - _offset);
            _buffer.AsMemory(_offset, count).CopyTo(destination);
            _offset += count;
            return count;
        }
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> source, CancellationToken token = default)
        {
            // Each write goes out as sealed messages of at most 1 MiB.
            const int fragment = 1024 * 1024;
            // A 2.5 MiB write goes out as 1, 1 and 0.5 MiB. An empty write sends nothing.
            for (var offset = 0; offset < source.Length; offset += fragment)
                await _link.SendSealedAsync(KindStream, source.Slice(offset, Math.Min(fragment, source.Length - offset)), token);
        }
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) =>
            ReadAsync(buffer.AsMemory(offset, count), token).AsTask();
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token) =>
            WriteAsync(buffer.AsMemory(offset, count), token).AsTask();
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        /// <summary>
        /// Every write is already sent by the time WriteAsync completes, so there is nothing to
        /// flush.
        /// </summary>
        public override Task FlushAsync(CancellationToken token) => Task.CompletedTask;
        public override void Flush() { }
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override async ValueTask DisposeAsync()
        {
            try
            {
                if (_ws.State == WebSocketState.Open)
                    await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None)
                        .WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch { }
            _ws.Dispose();
            _link._secure?.Dispose();
            await base.DisposeAsync();
        }
        protected override void Dispose(bool disposing)
        {
            // Synchronous disposal sends no close frame; it only releases the socket and the
            // session.
            if (disposing) { _ws.Dispose(); _link._secure?.Dispose(); }
            base.Dispose(disposing);
        }
    }
}

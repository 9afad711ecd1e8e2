using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace GaldeLio.Core.Share;

// What arrives before the first frame cannot be something somebody only checks
// once it has gone wrong: everything downstream (sizing, input mapping) was
// reasoned about only for what the primary can be.
public static class AgentDisplay
{
    // What the primary can be. Used before any frame has a measured size.
    public sealed record Viewport(int Width, int Height);

    // A TCP peer gets to name both fields, and nothing narrower than a phone
    // can be one.
    public static Viewport? ValidViewport(int width, int height)
    {
        // Out-of-range sizes are refused, not clamped; an accepted 5000×3000 becomes 3840×2160
        // below.
        if (width is < 320 or > 8192 || height is < 200 or > 4320)
            return null;
        // What it then gets to ask the computer's renderer for gets capped too.
        return new(Math.Min(width, 3840), Math.Min(height, 2160));
    }

    // Heights you can ask for; anything else means no cap.
    public static IReadOnlyList<int> Heights { get; } = [1080, 720, 480];

    /// <summary>
    /// Null or an unlisted height means no cap; with 720, a 1366×768 frame becomes 1281×720, the
    /// width rounded half up.
    /// </summary>
    public static int? ValidHeight(int? height) => height is { } h && Heights.Contains(h) ? h : null;

    // What a frame is after the cap — exactly what the capture loop sends, so the
    // size a viewer asks about is the size it then gets.
    public static (int Width, int Height) Size(int width, int height, int? maxHeight) =>
        ValidHeight(maxHeight) is { } h && height > h && width > 0
            ? (Math.Max(1, (int)(((long)width * h + height / 2) / height)), h)
            : (width, height);

    // A viewer asks for an absolute position in stream pixels; this maps it onto
    // the screen so that the last stream pixel lands on the last screen pixel.
    public static int ScreenCoordinate(int pixel, int streamLength, int screenLength)
    {
        var last = Math.Max(0, streamLength - 1);
        // Long arithmetic avoids overflow, and dividing by at least 1 covers streams one pixel
        // wide. With stream 1280 and screen 2560, pixel 1279 maps to 2559 and 640 to 1280,
        // truncated.
        return (int)((long)Math.Clamp(pixel, 0, last) * Math.Max(0, screenLength - 1) / Math.Max(1, last));
    }
}

// Wake on LAN: the magic packet is plain UDP, broadcast on every local network
// the Mac could be on.
public static class AgentWake
{
    // Colon-separated upper-case form, or null if it's not a valid address.
    public static string? NormalizeMacAddress(string? address)
    {
        var bytes = ParseAddress(address);
        // The result is always upper-case hex pairs joined by colons.
        return bytes is null ? null : BitConverter.ToString(bytes).Replace('-', ':');
    }

    private static byte[]? ParseAddress(string? address)
    {
        if (!PhysicalAddress.TryParse(address?.Trim(), out var parsed)) return null;
        var bytes = parsed.GetAddressBytes();
        // A multicast or all-zero MAC is not a device you could wake, however it parses.
        return bytes.Length == 6 && (bytes[0] & 1) == 0 && bytes.Any(b => b != 0) ? bytes : null;
    }

    internal static byte[] MagicPacket(string address)
    {
        var mac = ParseAddress(address) ?? throw new ArgumentException("Enter a valid MAC address.", nameof(address));
        // Six 0xFF bytes, then the MAC sixteen times: 102 bytes. ParseAddress guarantees six
        // bytes, so the loop fills it exactly.
        var packet = new byte[6 + 16 * 6];
        packet.AsSpan(0, 6).Fill(0xff);
        for (var offset = 6; offset < packet.Length; offset += mac.Length)
            mac.CopyTo(packet, offset);
        return packet;
    }

    // Without a MAC address this is just the connect. With one, a computer that
    // doesn't answer is sent a magic packet and then tried again every few
    // seconds, until it answers or the 30-second window runs out.
    public static Task<T> ConnectAsync<T>(string? address, Func<CancellationToken, Task<T>> connect,
        CancellationToken stop)
    {
        // A missing or malformed address means no waking at all, just one plain connect.
        var mac = NormalizeMacAddress(address);
        return mac is null ? connect(stop)
            : ConnectAsync(mac, connect, SendAsync, TimeSpan.FromSeconds(3),
                TimeSpan.FromSeconds(30), stop);
    }

    internal static async Task<T> ConnectAsync<T>(string mac, Func<CancellationToken, Task<T>> connect,
        Func<string, CancellationToken, Task> wake, TimeSpan interval, TimeSpan window, CancellationToken stop)
    {
        // A computer that answers needs no waking.
        try { return await connect(stop); }
        catch (ShareException e) when (e.ComputerUnavailable) { }
        // If the user stopped during the first attempt, nothing is woken.
        stop.ThrowIfCancellationRequested();

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop);
        deadline.CancelAfter(window);
        try
        {
            await wake(mac, deadline.Token);
            // Ten attempts 3 seconds apart already fill the 30-second window, so the window
            // usually ends the loop first.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                // Waiting before each attempt gives the computer time to wake; the delay is cut
                // short if the window ends.
                await Task.Delay(interval, deadline.Token);
                // Any failure other than "unavailable" ends the retries at once.
                try { return await connect(deadline.Token); }
                catch (ShareException e) when (e.ComputerUnavailable) { }
            }
        }
        // "It's still asleep" and "the user gave up" both end the window early,
        // and only one of them is an error we report.
        catch (OperationCanceledException) when (deadline.IsCancellationRequested && !stop.IsCancellationRequested) { }

        // A user stop surfaces as cancellation, not as the offline message.
        stop.ThrowIfCancellationRequested();
        throw new ShareException(
            "This Mac is still offline after Wake on LAN. Check that this computer is on the same network and that Wake for network access is enabled on the Mac.",
            false);
    }

    // Broadcasts go out as their own sockets, one bound to each interface that
    // could reach the Mac's network, whatever the routing table would otherwise say.
    public static async Task SendAsync(string address, CancellationToken stop = default)
    {
        // An invalid address throws ArgumentException from MagicPacket, which is not caught here.
        try { await BroadcastAsync(address, stop); }
        // Network failures become a message the user can read.
        catch (Exception e) when (e is System.Net.Sockets.SocketException or NetworkInformationException)
        {
            throw new ShareException("Couldn't send Wake on LAN from this computer: " + e.Message, false);
        }
    }

    private static async Task BroadcastAsync(string address, CancellationToken stop)
    {
        var packet = MagicPacket(address);
        var sent = false;
        foreach (var (local, broadcast) in LocalBroadcasts())
        {
            stop.ThrowIfCancellationRequested();
            try
            {
                // Binding to the interface's own address, on any free port, is what sends the
                // packet out of that interface.
                using var udp = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(local, 0))
                    { EnableBroadcast = true };
                await udp.SendAsync(packet, new System.Net.IPEndPoint(broadcast, 9), stop);
                sent = true;
            }
            // One interface that refuses to send isn't worth missing the others over.
            catch (System.Net.Sockets.SocketException) { }
        }
        if (sent) return;

        // No interface sent it. Fall back to the default route rather than
        // reporting success for a packet that never left.
        using var fallback = new System.Net.Sockets.UdpClient(System.Net.Sockets.AddressFamily.InterNetwork)
            { EnableBroadcast = true };
        // A socket failure here reaches SendAsync and is reported to the user.
        await fallback.SendAsync(packet, new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, 9), stop);
    }

    // The directed broadcast of every IPv4 network an interface is actually on.
    // 255.255.255.255 alone goes wherever the routing table sends it, which need
    // not be the network the Mac is on.
    private static IEnumerable<(System.Net.IPAddress Local, System.Net.IPAddress Broadcast)> LocalBroadcasts()
    {
        // This runs lazily, so interface errors surface during BroadcastAsync's loop, inside
        // SendAsync's catch.
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Down, loopback, tunnel and IPv4-less interfaces can't reach a Mac on the LAN.
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            if (!nic.Supports(NetworkInterfaceComponent.IPv4)) continue;

            foreach (var address in nic.GetIPProperties().UnicastAddresses)
            {
                if (address.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                var mask = address.IPv4Mask.GetAddressBytes();
                // Masks starting with zero are skipped, and so are /31 and /32
                // networks, which have no broadcast address of their own.
                if (mask[0] == 0 || mask[3] >= 254) continue;

                var broadcast = address.Address.GetAddressBytes();
                for (var i = 0; i < broadcast.Length; i++) broadcast[i] |= (byte)~mask[i];
                yield return (address.Address, new System.Net.IPAddress(broadcast));
            }
        }
    }
}

// Seals and opens the frames of one connection, with its own key and counter
// for each direction.
public sealed class SecureSession : IDisposable
{
    private readonly AesGcm _send;
    private readonly AesGcm _receive;
    private ulong _sent, _received;
    // What the two computers see, once each. Comparing them over the phone is
    // what tells you the connection has not been handed to somebody else.
    public string CheckCode { get; }

    public SecureSession(byte[] sendKey, byte[] receiveKey, string checkCode)
    {
        _send = new(sendKey, 16);
        _receive = new(receiveKey, 16);
        CheckCode = checkCode;
    }

    /// <summary>
    /// Post-increment: the first frame goes out under counter 0, and each direction has its own
    /// key, so both sides can start at 0 without reusing a nonce under one key.
    /// </summary>
    public byte[] Seal(byte kind, ReadOnlySpan<byte> payload) => E2E.Seal(_send, _sent++, kind, payload);

    public (byte Kind, byte[] Payload) Open(ReadOnlySpan<byte> frame)
    {
        // 17 is the 16-byte tag plus the kind byte every sealed frame carries, so anything shorter
        // cannot be one.
        if (frame.Length < 17) throw Tampered();
        var payload = new byte[frame.Length - 16];
        // The receive counter is never sent, so frames must arrive in order and exactly once; a
        // dropped, repeated or reordered frame fails authentication here and closes the
        // connection.
        try { _receive.Decrypt(E2E.Nonce(_received), frame[..^16], frame[^16..], payload); }
        catch (CryptographicException) { throw Tampered(); }
        // The counter only advances after a frame authenticates, so it stays in step with the
        // sender's counter.
        _received++;
        return (payload[0], payload[1..]);
    }

    private static ShareException Tampered() => new(
        "The encrypted connection was interrupted or changed on the way, so it was closed. Try again.", false);
    public void Dispose() { _send.Dispose(); _receive.Dispose(); }
}

// End-to-end encryption: P-256 key agreement, HKDF-derived keys for each
// direction, AES-GCM frames, and a six-digit check code both sides can read out.
public static class E2E
{
    private static readonly byte[] Label = "rd-e2e-v1"u8.ToArray();

    public static ECDiffieHellman NewKey() =>
        ECDiffieHellman.Create(
            ECCurve.NamedCurves.nistP256);

    // Uncompressed SEC1 point.
    public static byte[] PublicBytes(ECDiffieHellman key)
    {
        var q = key.ExportParameters(false).Q;
        // 1 + 32 + 32 = 65 bytes for P-256.
        return [0x04, .. q.X!, .. q.Y!];
    }

    // The private scalar (fixed-width) and the uncompressed public point.
    public static ECDiffieHellman ImportPrivate(byte[] d, byte[] public65)
    {
        if (d.Length != 32 || public65 is not [0x04, _, .., _] || public65.Length != 65)
            throw new CryptographicException("not a P-256 key");
        return ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = d,
            Q = new() { X = public65[1..33], Y = public65[33..] }
        });
    }

    public static byte[] Agree(ECDiffieHellman mine, byte[] theirPublic65)
    {
        // Only an uncompressed P-256 point is accepted, and one the import
        // refuses is reported the same way as a malformed one.
        if (theirPublic65.Length != 65 || theirPublic65[0] != 4)
            throw new ShareException("The other side's encryption key couldn't be read.", false);
        try
        {
            using var peer = ECDiffieHellman.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new() { X = theirPublic65[1..33], Y = theirPublic65[33..] }
            });
            // The raw shared secret is used only as HKDF input in DeriveKeys.
            return mine.DeriveRawSecretAgreement(peer.PublicKey);
        }
        catch (CryptographicException)
        {
            throw new ShareException("The other side's encryption key couldn't be read.", false);
        }
    }

    public static (byte[] Viewer, byte[] Agent, string CheckCode) DeriveKeys(
        byte[] ikm, byte[] viewerPub, byte[] agentPub, byte[]? agentStatic)
    {
        var list = new List<byte>();
        list.AddRange(Label);
        list.AddRange(viewerPub);
        list.AddRange(agentPub);
        list.AddRange(agentStatic ?? []);
        // Both ephemeral keys and the agent's static key go into the salt in this order, so both
        // sides must pass them in the same roles or keys and code differ. A null static key counts
        // as empty.
        var salt = SHA256.HashData([.. list]);
        // 68 bytes: 0–31 viewer key, 32–63 agent key, 64–67 check code.
        var okm = HKDF.DeriveKey(
            HashAlgorithmName.SHA256, ikm, 68, salt, Label);
        // The last four bytes, big-endian, modulo one million: 0x0012D687 is 1,234,567, shown as
        // "234 567"; 5,042 shows as "005 042".
        var code = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(okm.AsSpan(64, 4)) % 1_000_000;
        return (okm[..32], okm[32..64], $"{code / 1000:000} {code % 1000:000}");
    }

    // Which of the two derived secrets this side sends with — the one the
    // other side receives with — plus the check code, agreed independently
    // by both.
    internal static SecureSession Session(bool viewer, byte[] ikm,
        byte[] viewerPub, byte[] agentPub, byte[]? agentStatic)
    {
        var (v, a, code) = DeriveKeys(ikm, viewerPub, agentPub, agentStatic);
        // The viewer sends with the viewer key and receives with the agent key, and the agent does
        // the reverse, so each side's send key is the other's receive key.
        return new SecureSession(viewer ? v : a, viewer ? a : v, code);
    }

    /// <summary>
    /// The caller owns the counter here; sealing twice with one key and counter repeats a nonce.
    /// </summary>
    public static byte[] Seal(byte[] key, ulong counter, byte kind, ReadOnlySpan<byte> payload)
    {
        using var aes = new AesGcm(key, 16);   // 16-byte tag
        return Seal(aes, counter, kind, payload);
    }

    internal static byte[] Nonce(ulong counter)
    {
        var n = new byte[12];
        // Four zero bytes, then the counter big-endian: counter 1 gives eleven zero bytes and a
        // final 01.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(n.AsSpan(4), counter);
        return n;
    }

    internal static byte[] Seal(AesGcm aes, ulong counter, byte kind, ReadOnlySpan<byte> payload)
    {
        var plaintext = new byte[payload.Length + 1];
        plaintext[0] = kind;
        payload.CopyTo(plaintext.AsSpan(1));
        var box = new byte[plaintext.Length + 16];
        // The output is the ciphertext followed by the 16-byte tag, the layout Open splits on.
        aes.Encrypt(Nonce(counter), plaintext, box.AsSpan(0, plaintext.Length), box.AsSpan(plaintext.Length));
        return box;
    }

    // The host secret: a hash of the agent's long-lived public key, so the key
    // itself needn't be passed around.
    public static string HostSecret(byte[] staticPublic65)
    {
        ReadOnlySpan<byte> tag = "rd-host-v1"u8;
        var input = new byte[tag.Length + staticPublic65.Length];
        tag.CopyTo(input);
        staticPublic65.AsSpan().CopyTo(input.AsSpan(tag.Length));
        return Convert.ToHexStringLower(SHA256.HashData(input));
    }
}

// Keyboard events carry X11 keysyms.
public static class KeySyms
{
    private static readonly Dictionary<uint, VirtualKey> Special = Build();

    public readonly record struct VirtualKey(ushort Code, bool Extended);

    // X keysym → Windows virtual key, for keys that don't type a character.
    private static Dictionary<uint, VirtualKey> Build()
    {
        var table = new Dictionary<uint, VirtualKey>
        {
            [0xff08] = new(0x08, false), [0xff09] = new(0x09, false), [0xfe20] = new(0x09, false),
            [0xff0d] = new(0x0d, false), [0xff1b] = new(0x1b, false), [0xff13] = new(0x13, false),
            [0xff14] = new(0x91, false), [0xff61] = new(0x2c, true), [0xff63] = new(0x2d, true),
            [0xffff] = new(0x2e, true), [0xff50] = new(0x24, true), [0xff57] = new(0x23, true),
            [0xff55] = new(0x21, true), [0xff56] = new(0x22, true), [0xff51] = new(0x25, true),
            [0xff52] = new(0x26, true), [0xff53] = new(0x27, true), [0xff54] = new(0x28, true),
            [0xff67] = new(0x5d, true), [0xffe1] = new(0xa0, false), [0xffe2] = new(0xa1, false),
            [0xffe3] = new(0xa2, false), [0xffe4] = new(0xa3, true), [0xffe9] = new(0xa4, false),
            [0xffea] = new(0xa5, true), [0xffe7] = new(0xa4, false), [0xffe8] = new(0xa5, true),
            [0xfe03] = new(0xa5, true), [0xffeb] = new(0x5b, true), [0xffec] = new(0x5c, true),
            [0xffe5] = new(0x14, false), [0xff7f] = new(0x90, true), [0xff8d] = new(0x0d, true),
            [0xff95] = new(0x24, false), [0xff96] = new(0x25, false), [0xff97] = new(0x26, false),
            [0xff98] = new(0x27, false), [0xff99] = new(0x28, false), [0xff9a] = new(0x21, false),
            [0xff9b] = new(0x22, false), [0xff9c] = new(0x23, false), [0xff9d] = new(0x0c, false),
            [0xff9e] = new(0x2d, false), [0xff9f] = new(0x2e, false),
            [0xffaa] = new(0x6a, false), [0xffab] = new(0x6b, false), [0xffac] = new(0x6c, false),
            [0xffad] = new(0x6d, false), [0xffae] = new(0x6e, false), [0xffaf] = new(0x6f, true),
        };
        // Ten consecutive keysyms from 0xffb0 map onto 0x60 upward.
        for (uint i = 0; i < 10; i++) table[0xffb0 + i] = new((ushort)(0x60 + i), false);
        // 24 consecutive keysyms from 0xffbe map onto 0x70 upward: 0xffc0 gives 0x72.
        for (uint i = 0; i < 24; i++) table[0xffbe + i] = new((ushort)(0x70 + i), false);
        return table;
    }

    /// <summary>
    /// Character keys return null here and go through ToChar instead.
    /// </summary>
    public static VirtualKey? ToVirtualKey(uint keysym) => Special.TryGetValue(keysym, out var key) ? key : null;

    // The character a Latin-1 or Unicode keysym types, or null.
    public static char? ToChar(uint keysym)
    {
        if ((keysym >= 0x20 && keysym <= 0x7e) || (keysym >= 0xa0 && keysym <= 0xff))
            return (char)keysym;
        // Unicode keysyms are 0x01000000 plus the code point. Only the range up to 0xffff fits a
        // char, and a lone surrogate half is not a character.
        if (keysym >= 0x01000100 && keysym <= 0x0100ffff)
        {
            var code = keysym - 0x01000000;
            return char.IsSurrogate((char)code) ? null : (char)code;
        }
        return null;
    }
}

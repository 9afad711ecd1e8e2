/*
 * Exercises the share layer's cryptography and the helpers around it. It covers the end-to-end
 * session between a viewer and an agent: key agreement, a shared check code, and ordered,
 * single-use frames. It also covers unattended-install offers, configs, key derivation and proofs,
 * the clamping of display sizes and coordinates, keysym mapping, and the wake-on-LAN retry loop.
 * Each test calls only static helpers with fixed inputs and asserts on the results, so nothing
 * from one test carries over to another.
 */
using System.Text;
using System.Text.Json;
using GaldeLio.Core.Share;

namespace GaldeLio.Core.Tests;

public class ShareCryptoTests
{
    [Fact]
    public void BothSidesDeriveOneSessionAndFramesOpenOnceInOrder()
    {
        // There are three key pairs: the viewer's, the agent's, and the host's long-lived one.
        using var viewer = E2E.NewKey();
        using var agent = E2E.NewKey();
        using var host = E2E.NewKey();
        byte[] v = E2E.PublicBytes(viewer), a = E2E.PublicBytes(agent), s = E2E.PublicBytes(host);
        // Each side concatenates two agreements in the same order, agent then host, and passes the
        // three public keys in the same order. The boolean tells the sides apart. The viewer uses
        // its one private key against both peers, while the agent side uses its agent key and host
        // key against the viewer.
        using var viewerSide = E2E.Session(true, [.. E2E.Agree(viewer, a), .. E2E.Agree(viewer, s)], v, a, s);
        using var agentSide = E2E.Session(false, [.. E2E.Agree(agent, v), .. E2E.Agree(host, v)], v, a, s);
        // The check code is two groups of three digits, and both sides must compute the same one.
        Assert.Matches("^[0-9]{3} [0-9]{3}$", viewerSide.CheckCode);
        Assert.Equal(viewerSide.CheckCode, agentSide.CheckCode);

        var first = viewerSide.Seal(1, "hello"u8);
        var second = viewerSide.Seal(2, "world"u8);
        // Opening the second frame before the first fails. It does not use up the second frame,
        // which opens without trouble later on.
        Assert.Throws<ShareException>(() => agentSide.Open(second));
        var (kind, payload) = agentSide.Open(first);
        Assert.Equal((1, "hello"), (kind, Encoding.UTF8.GetString(payload)));
        // A frame that has already been opened is refused when it comes again.
        Assert.Throws<ShareException>(() => agentSide.Open(first));
        var changed = (byte[])second.Clone();
        changed[0] ^= 1;
        // Flipping one bit of a frame makes it fail to open, and the failure does not disturb the
        // order kept for frames still to come.
        Assert.Throws<ShareException>(() => agentSide.Open(changed));
        Assert.Equal(2, agentSide.Open(second).Kind);
        // The agent can seal frames too, and the viewer opens them, so the session works in both
        // directions.
        Assert.Equal("back", Encoding.UTF8.GetString(viewerSide.Open(agentSide.Seal(1, "back"u8)).Payload));
        // A public key that is too short is rejected during agreement, before any session is
        // built.
        Assert.Throws<ShareException>(() => E2E.Agree(viewer, a[..64]));
    }

    [Fact]
    public void InstallOffersAndConfigs()
    {
        // The salt and key come back as Base64 text, next to the iteration count.
        var (salt, iterations, key) = Unattended.MakeVerifier("correct horse");
        JsonElement Offer(object o) => JsonSerializer.SerializeToElement(o);
        var offer = Unattended.ReadInstallOffer(Offer(new { type = "install", salt, iterations, key }))!.Value;
        // ReadInstallOffer is strict and returns null instead of throwing. It rejects a different
        // iteration count, an iteration count sent as a string, a different salt, a 31-byte key,
        // the wrong type and a JSON value that is not an object.
        Assert.Null(Unattended.ReadInstallOffer(Offer(new { type = "install", salt, iterations = 5000, key })));
        Assert.Null(Unattended.ReadInstallOffer(Offer(new { type = "install", salt, iterations = iterations.ToString(), key })));
        Assert.Null(Unattended.ReadInstallOffer(Offer(new { type = "install", salt = "c2hvcnQ=", iterations, key })));
        Assert.Null(Unattended.ReadInstallOffer(Offer(new { type = "install", salt, iterations, key = Convert.ToBase64String(new byte[31]) })));
        Assert.Null(Unattended.ReadInstallOffer(Offer(new { type = "allow", salt, iterations, key })));
        Assert.Null(Unattended.ReadInstallOffer(Offer(new[] { 1 })));

        var config = Unattended.NewConfig(offer, "owner@example.com", "Owner");
        Assert.True(config.IsComplete);
        Assert.True(Unattended.IsHostId(config.HostId));
        // The host id can be recomputed from the stored static public key, which ties the config's
        // identity to its key.
        Assert.Equal(config.HostId, Unattended.HostId(E2E.HostSecret(Convert.FromBase64String(config.StaticPub))));
        using (var opened = config.OpenStaticKey()) Assert.Equal(Convert.FromBase64String(config.StaticPub), E2E.PublicBytes(opened));
        // Once the host id no longer matches the static key, the config is no longer complete.
        config.HostId = Unattended.HostId(Unattended.NewSecret());
        Assert.False(config.IsComplete);
        // Host ids are case-sensitive, so the upper-cased form of a valid id is not accepted.
        Assert.False(Unattended.IsHostId(config.HostId.ToUpperInvariant()));

        var derived = Unattended.DeriveKey("correct horse", Convert.FromBase64String(salt), iterations);
        Assert.Equal(key, Convert.ToBase64String(derived));
        // The proof covers the role and both nonces, so the same MAC fails under another role,
        // under another key, or when the MAC is not Base64.
        var mac = Unattended.Proof(derived, "viewer", "agent-nonce", "viewer-nonce");
        Assert.True(Unattended.CheckProof(derived, "viewer", "agent-nonce", "viewer-nonce", mac));
        Assert.False(Unattended.CheckProof(derived, "agent", "agent-nonce", "viewer-nonce", mac));
        Assert.False(Unattended.CheckProof(new byte[32], "viewer", "agent-nonce", "viewer-nonce", mac));
        Assert.False(Unattended.CheckProof(derived, "viewer", "agent-nonce", "viewer-nonce", "not base64"));
    }

    [Fact]
    public void DisplaySizesAndKeys()
    {
        // Oversized viewports are clamped to 3840x2160, and ones that are too small give null.
        Assert.Equal(new AgentDisplay.Viewport(3840, 2160), AgentDisplay.ValidViewport(5000, 3000));
        Assert.Null(AgentDisplay.ValidViewport(100, 100));
        Assert.Equal((720, null), (AgentDisplay.ValidHeight(720), AgentDisplay.ValidHeight(700)));
        // The native width is scaled to the chosen height: 1366 × 720 / 768 = 1280.625, which
        // becomes 1281. A null height keeps the native size.
        Assert.Equal((1281, 720), AgentDisplay.Size(1366, 768, 720));
        Assert.Equal((1366, 768), AgentDisplay.Size(1366, 768, null));
        // The viewer's last pixel, 1279, lands on the screen's last pixel, 2559. The middle pixel,
        // 640, lands on 1280, and negative input is clamped to 0.
        Assert.Equal((2559, 1280, 0), (AgentDisplay.ScreenCoordinate(1279, 1280, 2560), AgentDisplay.ScreenCoordinate(640, 1280, 2560), AgentDisplay.ScreenCoordinate(-5, 1280, 2560)));

        // Special keysyms map to a virtual key plus an extended-key flag. A plain character such
        // as 'a' has no virtual key and is left to ToChar.
        Assert.Equal(new KeySyms.VirtualKey(0x0d, false), KeySyms.ToVirtualKey(0xff0d));
        Assert.Equal(new KeySyms.VirtualKey(0x72, false), KeySyms.ToVirtualKey(0xffc0));
        Assert.Equal(new KeySyms.VirtualKey(0x2e, true), KeySyms.ToVirtualKey(0xffff));
        Assert.Null(KeySyms.ToVirtualKey('a'));
        // Latin-1 keysyms map straight to their character. Keysyms in the 0x01000000 range carry a
        // Unicode code point, so 0x010020ac gives '€'. A surrogate code point in that range, and
        // special keys, give null.
        Assert.Equal(('A', 'é', '€'), (KeySyms.ToChar(0x41), KeySyms.ToChar(0xe9), KeySyms.ToChar(0x010020ac)));
        Assert.Null(KeySyms.ToChar(0x0100d800));
        Assert.Null(KeySyms.ToChar(0xff0d));
    }

    [Fact]
    public async Task WakingRetriesOnlyWhileTheComputerIsUnavailable()
    {
        // Addresses are trimmed and upper-cased, and dashes become colons. Multicast and all-zero
        // addresses are rejected.
        Assert.Equal("AA:BB:CC:DD:EE:FF", AgentWake.NormalizeMacAddress(" aa-bb-cc-dd-ee-ff "));
        Assert.Null(AgentWake.NormalizeMacAddress("01:00:5e:00:00:01"));
        Assert.Null(AgentWake.NormalizeMacAddress("00:00:00:00:00:00"));
        Assert.Null(AgentWake.NormalizeMacAddress("zz"));
        var packet = AgentWake.MagicPacket("AA:BB:CC:DD:EE:FF");
        // A magic packet is 6 bytes of 0xFF followed by 16 copies of the 6-byte address: 6 + 96 =
        // 102 bytes.
        Assert.Equal(102, packet.Length);
        Assert.All(packet[..6], b => Assert.Equal(0xff, b));
        Assert.Equal(new byte[] { 0xaa, 0xbb, 0xcc, 0xdd, 0xee, 0xff }, packet[96..]);

        var tries = 0;
        var wakes = new List<string>();
        Task Wake(string mac, CancellationToken _) { wakes.Add(mac); return Task.CompletedTask; }
        // The first two tries throw an "unavailable" ShareException, marked by the true argument,
        // and the third returns 3. The wake delegate runs only once even though there are two
        // retries.
        var answer = await AgentWake.ConnectAsync("AA:BB:CC:DD:EE:FF", _ => ++tries < 3 ? throw new ShareException("asleep", true) : Task.FromResult(tries),
            Wake, TimeSpan.FromMilliseconds(5), TimeSpan.FromSeconds(10), CancellationToken.None);
        Assert.Equal((3, 1), (answer, wakes.Count));

        // An error that is not marked unavailable is not retried and sends no wake packet, so the
        // wake count stays at one.
        await Assert.ThrowsAsync<ShareException>(() => AgentWake.ConnectAsync<int>("AA:BB:CC:DD:EE:FF", _ => throw new ShareException("bad password"),
            Wake, TimeSpan.FromMilliseconds(5), TimeSpan.FromSeconds(10), CancellationToken.None));
        Assert.Single(wakes);
        // When every try reports the computer as unavailable until the 100 ms limit runs out, the
        // error says it is still offline.
        var offline = await Assert.ThrowsAsync<ShareException>(() => AgentWake.ConnectAsync<int>("AA:BB:CC:DD:EE:FF", _ => throw new ShareException("asleep", true),
            Wake, TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(100), CancellationToken.None));
        Assert.Contains("still offline", offline.Message);
        // With an address that is not a valid MAC, this overload just runs the attempt and returns
        // its result.
        Assert.Equal(7, await AgentWake.ConnectAsync("not a mac", _ => Task.FromResult(7), CancellationToken.None));
    }
}

/*
 * Tests unattended access through the share relay, against the account stub server from the
 * account collection. A viewer and an agent first pair through an invite code, secure the link and
 * compare check codes. The viewer then installs the agent for unattended access. Later connections
 * go to the installed computer's host ID, where UnattendedGate checks the account, the password
 * and the attempt count before bytes flow. Each helper drives both ends in the order the exchange
 * needs, reading each message before the other side waits on a reply.
 */
using System.Text.Json;
using GaldeLio.Core.Share;

namespace GaldeLio.Core.Tests;

[Collection("account")]
public sealed class RelayTests(AccountServer account)
{
    private const string Password = "correct horse";
    private Uri Site => account.Site.Url;

    // The viewer invites, the other computer's agent joins and installs itself for unattended access.
    private async Task<InstalledAgentConfig> InstallAsync(string token)
    {
        // The viewer registers first, and its first message carries the code the agent joins with.
        await using var viewer = await ShareRelay.InviteLinkAsync(Site, token, "Ana's laptop", default);
        var invite = await viewer.ReadMessageAsync(default);
        Assert.Equal("invite", Unattended.Field(invite, "type"));
        await using var agent = await ShareRelay.JoinInviteLinkAsync(Site, Unattended.Field(invite, "code"), default);
        var paired = await agent.ReadMessageAsync(default);
        // The paired message gives the agent the viewer's name and account email, which NewConfig
        // later writes into the installed config.
        Assert.Equal(("Ana's laptop", "ana@example.com"), (Unattended.Field(paired, "viewer"), Unattended.Field(paired, "email")));
        Assert.Equal("paired", Unattended.Field(await viewer.ReadMessageAsync(default), "type"));
        // Both ends secure at the same time because each waits on the other's side of the
        // handshake; equal check codes confirm both reached the same result.
        await Task.WhenAll(viewer.SecureAsViewerAsync(null, default), agent.SecureAsAgentAsync(null, default));
        Assert.Equal(viewer.CheckCode, agent.CheckCode);

        // Not awaited yet, because it only completes after the agent answers the offer with the
        // installed message below.
        var installing = Unattended.InstallAsync(viewer, Password, default);
        var offer = Unattended.ReadInstallOffer(await agent.ReadMessageAsync(default))!.Value;
        var config = Unattended.NewConfig(offer, Unattended.Field(paired, "email"), Unattended.Field(paired, "viewer"));
        // @static escapes the C# keyword, so the JSON field is named static.
        await agent.SendMessageAsync(new { type = "installed", id = config.HostId, @static = config.StaticPub, name = "Lab PC", os = "Linux" }, default);
        Assert.Equal(new InstalledComputer(config.HostId, "Lab PC", "Linux"), await installing);
        Assert.True(config.IsComplete);
        return config;
    }

    // The installed computer's agent waits for its owner, who connects; the agent's gate checks who it is.
    private async Task<(Task<RelayLink> Viewer, RelayLink Agent, UnattendedGate.Result Result)> ConnectAsync(InstalledAgentConfig config, UnattendedGate gate, string token, string password, string action = "screen")
    {
        // The agent has to be waiting on the relay before the viewer connects; otherwise the
        // viewer gets the unavailable error shown in the last test.
        var agent = await ShareRelay.HostInstalledLinkAsync(Site, config.HostId, default);
        var viewer = Unattended.ConnectInstalledAsync(Site, token, config.HostId, password, "Ana's laptop", action, default);
        var paired = await agent.ReadMessageAsync(default);
        // The agent secures with the installed static key, which is disposed as soon as the
        // handshake ends.
        using (var key = config.OpenStaticKey()) await agent.SecureAsAgentAsync(key, default);
        // The viewer's task is returned unawaited, since it only finishes after the gate has
        // answered.
        return (viewer, agent, await gate.CheckAsync(agent, paired, default));
    }

    [Fact]
    public async Task InstallThenConnectAndShareBytes()
    {
        var (token, _) = await StubServer.SignInAsync("ana@example.com");
        var config = await InstallAsync(token);
        var (viewing, agent, result) = await ConnectAsync(config, new UnattendedGate(config), token, Password);
        Assert.Equal((true, "Ana's laptop", "screen"), (result.Allowed, result.Who, result.Action));
        await using var viewer = await viewing;
        await using var viewerStream = viewer.TakeStream();
        await using var agentStream = agent.TakeStream();
        // Once the gate allows the connection, each stream carries raw bytes to the other end, and
        // disposing the agent stream makes the viewer read 0, end of stream.
        await viewerStream.WriteAsync("keys"u8.ToArray());
        await agentStream.WriteAsync("frame"u8.ToArray());
        var buffer = new byte[16];
        Assert.Equal("keys", System.Text.Encoding.UTF8.GetString(buffer, 0, await agentStream.ReadAsync(buffer)));
        Assert.Equal("frame", System.Text.Encoding.UTF8.GetString(buffer, 0, await viewerStream.ReadAsync(buffer)));
        await agentStream.DisposeAsync();
        Assert.Equal(0, await viewerStream.ReadAsync(buffer));
    }

    [Fact]
    public async Task TheGateRefusesWrongPasswordsAndOtherAccounts()
    {
        var (token, _) = await StubServer.SignInAsync("ana@example.com");
        var config = await InstallAsync(token);
        var now = new DateTime(2026, 1, 1);
        // The injected clock lets the lockout expire without real waiting.
        var gate = new UnattendedGate(config, () => now);

        async Task<string> RefusedAsync(string who, string password)
        {
            var (viewing, agent, result) = await ConnectAsync(config, gate, who, password);
            await using (agent)
            {
                Assert.False(result.Allowed);
                // The viewer receives the gate's refusal reason as its ShareException message.
                Assert.Equal(result.Reason, (await Assert.ThrowsAsync<ShareException>(() => viewing)).Message);
                return result.Reason;
            }
        }
        // After five wrong passwords the gate locks, so the correct password is refused on the
        // next try.
        for (var i = 0; i < 5; i++) Assert.Equal("Wrong password for this computer.", await RefusedAsync(token, "wrong password"));
        Assert.StartsWith("Too many wrong passwords", await RefusedAsync(token, Password));
        // Moving the clock on 16 minutes ends the lockout, so the next refusal concerns the
        // account instead.
        now = now.AddMinutes(16);
        var (other, _) = await StubServer.SignInAsync("bob@example.com");
        // Another account with the correct password is refused, and the message names the viewer
        // that installed the computer.
        Assert.StartsWith("This computer only accepts the GaldeLio account that set it up (Ana's laptop)", await RefusedAsync(other, Password));

        // Uninstall is allowed for the owner, then confirmed through the gate on the agent link
        // before the viewer side finishes.
        var (uninstalling, agentLink, result) = await ConnectAsync(config, gate, token, Password, "uninstall");
        await using (agentLink)
        {
            Assert.Equal((true, "uninstall"), (result.Allowed, result.Action));
            await gate.ConfirmUninstallAsync(agentLink, default);
            await (await uninstalling).DisposeAsync();
        }
    }

    [Fact]
    public async Task ComputersThatArentWaitingAndUnknownTokens()
    {
        var (token, _) = await StubServer.SignInAsync("ana@example.com");
        // A host ID made from a fresh secret, which no agent is waiting on.
        var hostId = Unattended.HostId(Unattended.NewSecret());
        var offline = await Assert.ThrowsAsync<ShareException>(() => Unattended.ConnectInstalledAsync(Site, token, hostId, Password, "me", "screen", default));
        // ComputerUnavailable tells an absent computer apart from a refused sign-in, which instead
        // asks the user to sign in.
        Assert.True(offline.ComputerUnavailable);
        var refused = await Assert.ThrowsAsync<ShareException>(() => Unattended.ConnectInstalledAsync(Site, "not a token", hostId, Password, "me", "screen", default));
        Assert.False(refused.ComputerUnavailable);
        Assert.Contains("Sign in", refused.Message);
        await Assert.ThrowsAsync<ShareException>(() => ShareRelay.InviteLinkAsync(Site, "not a token", "me", default));
        // An unreachable relay address also surfaces as a ShareException.
        await Assert.ThrowsAsync<ShareException>(() => ShareRelay.InviteLinkAsync(new Uri("http://127.0.0.1:1/"), token, "me", default));
    }
}

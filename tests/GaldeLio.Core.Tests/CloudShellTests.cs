/*
 * Runs the whole Cloud Shell client against a StubServer that serves its login and management
 * endpoints. Session starts RunAsync in its constructor, collects printed text and turns the
 * client's events into task sources, so tests just await Connected, Closed or some text. Refresh
 * tokens live in the in-memory Tokens store, which lets a later Session on the same connection
 * skip signing in.
 */
using System.Text;
using GaldeLio.Core;
using GaldeLio.Stubs;
using Microsoft.Extensions.DependencyInjection;

namespace GaldeLio.Core.Tests;

public sealed class CloudShellTests
{
    /// <summary>
    /// Holds at most one (tenant, refresh token) per connection id; Save overwrites and Load
    /// returns null for an unknown id.
    /// </summary>
    private sealed class Tokens : ICloudShellTokenStore
    {
        public readonly Dictionary<Guid, (string Tenant, string Refresh)> Saved = [];
        public (string Tenant, string Refresh)? Load(Guid connectionId) => Saved.TryGetValue(connectionId, out var t) ? t : null;
        public void Save(Guid connectionId, string tenant, string refreshToken) => Saved[connectionId] = (tenant, refreshToken);
        public void Delete(Guid connectionId) => Saved.Remove(connectionId);
    }

    // One Cloud Shell session as the app runs it: the sign-in code is approved on the stand-in's page as a user would.
    private sealed class Session : IDisposable
    {
        private static readonly HttpClient Browser = new();
        /// <summary>
        /// Appended to from the Output event and read by WaitForAsync on another thread, hence the
        /// lock on both sides.
        /// </summary>
        private readonly StringBuilder _output = new();
        public readonly CloudShellClient Client;
        public readonly TaskCompletionSource<string?> Closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource Connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Counts the codes the client asked to have approved: 1 means a fresh sign-in, 0 means the
        /// saved token was used.
        /// </summary>
        public int Codes;
        public readonly Task Running;

        public Session(StubServer site, Connection connection, Tokens tokens)
        {
            Client = new CloudShellClient(connection, tokens, new CloudShellEndpoints(site.Url + "azure/login/", site.Url + "azure/management/"));
            Client.Output += text => { lock (_output) _output.Append(text); };
            Client.Closed += reason => Closed.TrySetResult(reason);
            Client.Connected += () => Connected.TrySetResult();
            // The GET isn't awaited, so the handler returns at once and approval happens in the
            // background.
            Client.SignInCode += (url, code) => { Codes++; _ = Browser.GetAsync(url + "?code=" + code); };
            Running = Client.RunAsync(100, 30);
        }

        public async Task<string> WaitForAsync(string text)
        {
            // Polls every 50 ms up to 200 times, about 10 seconds, and returns the whole buffer so
            // callers can check text near the match.
            for (var i = 0; i < 200; i++)
            {
                lock (_output) if (_output.ToString().Contains(text)) return _output.ToString();
                await Task.Delay(50);
            }
            throw new TimeoutException($"\"{text}\" never came; the shell printed: {_output}");
        }

        public void Dispose() => Client.Dispose();
    }

    [Fact]
    public async Task SignInStartAShellAndDisconnect()
    {
        await using var site = new StubServer();
        var tokens = new Tokens();
        var connection = new Connection { Kind = ConnectionKind.CloudShell };
        using (var first = new Session(site, connection, tokens))
        {
            await first.Connected.Task.WaitAsync(TimeSpan.FromSeconds(30));
            await first.Client.SendAsync("echo cloud-$((6*7))\n");
            await first.WaitForAsync("cloud-42");
            await first.Client.ResizeAsync(132, 43);
            Assert.Contains((132, 43), site.Services.GetRequiredService<AzureCloudShell>().Sizes.Values);
            // Disconnect closes with a null reason and lets RunAsync finish, which the next two
            // lines wait for.
            first.Client.Disconnect();
            Assert.Null(await first.Closed.Task);
            await first.Running;
            Assert.Equal(1, first.Codes);
        }

        // Same connection and same store, so the saved refresh token is used and no code is
        // raised.
        using (var second = new Session(site, connection, tokens))
        {
            await second.Connected.Task.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(0, second.Codes);
        }

        // With a token the site refuses, the client still connects, prints an expiry notice, signs
        // in with one new code and saves a new token in place of the old one.
        tokens.Save(connection.Id, "00000000-0000-0000-0000-0000000000aa", "refused");
        using var third = new Session(site, connection, tokens);
        await third.Connected.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Contains("has expired", await third.WaitForAsync("sign in again"));
        Assert.Equal(1, third.Codes);
        Assert.NotEqual("refused", tokens.Saved[connection.Id].Refresh);
    }

    [Fact]
    public async Task TheTypedNumberPicksADirectory()
    {
        await using var site = new StubServer("--Azure:Tenants=t-1=Contoso,t-2=Fabrikam");
        var tokens = new Tokens();
        var connection = new Connection { Kind = ConnectionKind.CloudShell };
        using var session = new Session(site, connection, tokens);
        var shown = await session.WaitForAsync("Type the number");
        Assert.Contains("  1. Contoso  (t-1)", shown);
        Assert.Contains("  2. Fabrikam  (t-2)", shown);
        // 7 is outside the listed range, so the client asks again; 2 picks the second tenant,
        // which is then saved with the token.
        await session.Client.SendAsync("7\r");
        await session.WaitForAsync("Please type one of the numbers");
        await session.Client.SendAsync("2\r");
        await session.Connected.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("t-2", tokens.Saved[connection.Id].Tenant);
    }

    [Fact]
    public async Task AnAccountWithoutCloudShellIsToldSo()
    {
        // With SetUp=false the site has no Cloud Shell for the account, so Closed gets a reason
        // and the session never connects.
        await using var site = new StubServer("--Azure:SetUp=false");
        using var session = new Session(site, new Connection { Kind = ConnectionKind.CloudShell, CloudAccount = "t-9" }, new Tokens());
        Assert.Contains("isn't set up for this account", await session.Closed.Task.WaitAsync(TimeSpan.FromSeconds(30)));
    }
}

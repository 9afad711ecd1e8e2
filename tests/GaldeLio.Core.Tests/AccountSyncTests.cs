using System.Web;
using GaldeLio.Core;
using GaldeLio.Core.Sync;

namespace GaldeLio.Core.Tests;

[Collection("account")]
public sealed class AccountSyncTests(AccountServer account)
{
    /// <summary>
    /// Each device gets its own store, so a password found in B's store can only have come through
    /// sync.
    /// </summary>
    private sealed class Secrets : ISyncSecrets
    {
        public readonly Dictionary<Guid, string> Passwords = [], Kubeconfigs = [];
        public string? Password(Guid id) => Passwords.GetValueOrDefault(id);
        public void SavePassword(Guid id, string password) => Passwords[id] = password;
        public string? Kubeconfig(Guid pastedId) => Kubeconfigs.GetValueOrDefault(pastedId);
        public void SaveKubeconfig(Guid pastedId, string text) => Kubeconfigs[pastedId] = text;
    }

    [Fact]
    public async Task SigningInGivesATokenForTheAccount()
    {
        var (token, who) = await StubServer.SignInAsync("ana@example.com");
        Assert.NotEmpty(token);
        Assert.Equal(new AccountInfo("email", "ana@example.com"), who);
        Assert.Equal(["email"], await AccountApi.ProvidersAsync());

        // The fake browser reads the port from the page's query and returns a state other than the
        // one issued, so sign-in must fail; the 30-second limit ends the test if the listener
        // hangs.
        var wrongState = await Assert.ThrowsAsync<SyncException>(() => AccountApi.SignInAsync("email", "d", page => _ = Task.Run(async () =>
        {
            var port = HttpUtility.ParseQueryString(page.Query)["port"];
            // This connection is opened and never used before the real callback, so the listener
            // must not wait on it.
            using var speculative = new System.Net.Sockets.TcpClient("127.0.0.1", int.Parse(port!));   // a browser's idle extra connection
            using var browser = new HttpClient();
            await browser.GetAsync($"http://127.0.0.1:{port}/callback?code=x&state=other");
        })).WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Contains("didn't belong", wrongState.Message);
    }

    [Fact]
    public async Task ConnectionsSyncBetweenTwoDevices()
    {
        var (token, _) = await StubServer.SignInAsync("sync@example.com");
        var salt = SyncCrypto.NewSalt();
        var key = SyncCrypto.Key("our passphrase", salt);
        Secrets aSecrets = new(), bSecrets = new();
        var a = new SyncEngine(new AccountApi(token), key, aSecrets);
        var b = new SyncEngine(new AccountApi(token), key, bSecrets);

        var kept = new Connection { Host = "db1", Username = "admin", HasPassword = true };
        var dropped = new Connection { Host = "old" };
        aSecrets.SavePassword(kept.Id, "s3cret");
        var (aList, aState, aResult) = await a.RunAsync([kept, dropped], new SyncState());
        // Result is (Received, Sent, RemovedHere): A's first run uploads both connections.
        Assert.Equal(new SyncEngine.Result(0, 2, 0), aResult);

        var (bList, bState, bResult) = await b.RunAsync([], new SyncState());
        Assert.Equal(new SyncEngine.Result(2, 0, 0), bResult);
        Assert.Equal(("db1", "admin", true), (bList[0].Host, bList[0].Username, bList[0].HasPassword));
        Assert.Equal("s3cret", bSecrets.Password(kept.Id));
        // Rerunning with the returned list and state finds nothing new.
        Assert.Equal(new SyncEngine.Result(0, 0, 0), (await b.RunAsync(bList, bState)).Result);

        // A deletes both; B edited one of them since the last sync, so only the other goes.
        (_, aState, aResult) = await a.RunAsync([], aState);
        Assert.Equal(2, aResult.Sent);
        bList.Single(c => c.Id == kept.Id).Notes = "edited on B";
        (bList, bState, bResult) = await b.RunAsync(bList, bState);
        // B's edit keeps "kept" alive and is sent (1), while "dropped" is removed on B (1).
        Assert.Equal((0, 1, 1), (bResult.Received, bResult.Sent, bResult.RemovedHere));
        (aList, aState, aResult) = await a.RunAsync([], aState);
        Assert.Equal("edited on B", Assert.Single(aList).Notes);

        // Both edit it again and B syncs first: A's edit since its last sync is kept and sent, not overwritten.
        aList[0].Notes = "edited on A";
        bList[0].Notes = "B again";
        (bList, bState, _) = await b.RunAsync(bList, bState);
        (aList, _, aResult) = await a.RunAsync(aList, aState);
        // A changed the note after its last sync, so A keeps its own text over B's, sends it, and
        // B then receives it.
        Assert.Equal(("edited on A", 1), (Assert.Single(aList).Notes, aResult.Sent));
        Assert.Equal("edited on A", Assert.Single((await b.RunAsync(bList, bState)).Connections).Notes);

        var wrongKey = SyncCrypto.Key("another passphrase", salt);
        // A key from another passphrase with the same salt can't open the stored data, so the run
        // throws.
        await Assert.ThrowsAsync<SyncException>(() => new SyncEngine(new AccountApi(token), wrongKey, new Secrets()).RunAsync([], new SyncState()));
        // An unknown token fails with SignedOut set.
        var signedOut = await Assert.ThrowsAsync<SyncException>(() => new SyncEngine(new AccountApi("unknown"), key, new Secrets()).RunAsync([], new SyncState()));
        Assert.True(signedOut.SignedOut);
    }
}

using GaldeLio.Core.Sync;
using Microsoft.AspNetCore.Builder;

namespace GaldeLio.Core.Tests;

/// <summary>The stubs/ site started in this process on a free 127.0.0.1 port, with the settings given.</summary>
public sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    public Uri Url { get; }

    public StubServer(params string[] settings)
    {
        _app = GaldeLio.Stubs.StubSite.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. settings]);
        _app.StartAsync().GetAwaiter().GetResult();
        Url = new Uri(_app.Urls.Single().TrimEnd('/') + "/");
    }

    public IServiceProvider Services => _app.Services;

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    /// <summary>Signs in through the account stand-in as a browser would: the form, then the e-mail address.</summary>
    public static async Task<(string Token, AccountInfo Account)> SignInAsync(string email)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        return await AccountApi.SignInAsync("email", "test device", page => _ = Task.Run(async () =>
        {
            Assert.Contains("name=email", await browser.GetStringAsync(page));
            using var answer = await browser.GetAsync(page + "&email=" + Uri.EscapeDataString(email));
            await browser.GetAsync(answer.Headers.Location);
        }));
    }
}

/// <summary>One account site for every test that signs in: AccountApi.BaseUrl is the whole process's.</summary>
public sealed class AccountServer : IAsyncDisposable
{
    public StubServer Site { get; } = new();

    public AccountServer() => AccountApi.BaseUrl = new Uri(Site.Url, "api/account/");

    public ValueTask DisposeAsync() => Site.DisposeAsync();
}

[CollectionDefinition("account")]
public sealed class AccountCollection : ICollectionFixture<AccountServer>;

// Stand-ins for the servers GaldeLio.Core talks to that can't be had here, all in one ASP.NET Core site:
// the account and sync site (AccountSite.cs), the remote-access relay (Relay.cs), a Kubernetes API server
// (KubeApi.cs) and Azure's sign-in and Cloud Shell services (AzureCloudShell.cs). Start it with
//   dotnet run --project stubs -- --urls http://127.0.0.1:5080
namespace GaldeLio.Stubs;

public static class StubSite
{
    /// <summary>The site with every stand-in mapped; settings come from the arguments (e.g. --Kube:Token=x).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<AccountSite>();
        builder.Services.AddSingleton<Relay>();
        builder.Services.AddSingleton<KubeApi>();
        builder.Services.AddSingleton<AzureCloudShell>();
        var app = builder.Build();
        app.UseWebSockets();
        app.Services.GetRequiredService<AccountSite>().Map(app);
        app.Services.GetRequiredService<Relay>().Map(app);
        app.Services.GetRequiredService<KubeApi>().Map(app);
        app.Services.GetRequiredService<AzureCloudShell>().Map(app);
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();
}

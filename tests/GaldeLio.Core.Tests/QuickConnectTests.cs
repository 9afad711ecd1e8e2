/*
 * Tests how Connection.ParseQuick turns quick-connect text into a connection. Also checks how
 * connection kinds supply display names, summaries, default ports, kind keys and web addresses.
 */
using GaldeLio.Core;

namespace GaldeLio.Core.Tests;

public class QuickConnectTests
{
    [Fact]
    public void QuickConnectTextBecomesAConnection()
    {
        // The host is split off at the last @, so the user name may itself contain @, and the port
        // follows the final colon.
        var c = Connection.ParseQuick("sftp a@b@files.example:2222")!;
        Assert.Equal((ConnectionKind.Sftp, "a@b", "files.example", 2222), (c.Kind, c.Username, c.Host, c.Port));
        Assert.Equal("SFTP · a@b@files.example:2222", c.Summary);
    }

    /// <summary>
    /// A URL scheme sets the kind and wins over a leading kind word. Missing ports take the kind's
    /// default, IPv6 hosts sit in brackets, a space after @ is allowed, and text with no kind word
    /// means SSH.
    /// </summary>
    [Theory]
    [InlineData("ssh admin@10.0.0.5", ConnectionKind.Ssh, "admin", "10.0.0.5", 22)]
    [InlineData("telnet://switch1", ConnectionKind.Telnet, "", "switch1", 23)]
    [InlineData("ssh ftp://u@h", ConnectionKind.Ftp, "u", "h", 21)]
    [InlineData("rdp [::1]:2222", ConnectionKind.Rdp, "", "::1", 2222)]
    [InlineData("admin@ host", ConnectionKind.Ssh, "admin", "host", 22)]
    public void KindWordsSchemesUsersAndPorts(string text, ConnectionKind kind, string user, string host, int port)
    {
        var c = Connection.ParseQuick(text)!;
        Assert.Equal((kind, user, host, port), (c.Kind, c.Username, c.Host, c.Port));
    }

    [Fact]
    public void BareWebAddressesAndTheWebWordOpenPages()
    {
        // A bare http or https address opens as Web, with the whole URL as Host and the host name
        // as Name; the web word adds https and a trailing slash.
        var bare = Connection.ParseQuick("https://intranet.example/app")!;
        Assert.Equal((ConnectionKind.Web, "https://intranet.example/app", "intranet.example", 0), (bare.Kind, bare.Host, bare.Name, bare.Port));
        var typed = Connection.ParseQuick("web router.lan")!;
        Assert.Equal((ConnectionKind.Web, "https://router.lan/"), (typed.Kind, typed.Host));
    }

    /// <summary>
    /// Empty text, a user with no host and an unclosed IPv6 bracket all give null.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("admin@")]
    [InlineData("[::1")]
    public void TextWithoutAHostGivesNothing(string text) => Assert.Null(Connection.ParseQuick(text));

    [Fact]
    public void NamesAndSummariesFollowTheKind()
    {
        // DisplayName uses the provider label for cloud CLIs, the trimmed context for Kubernetes,
        // and otherwise the host.
        Assert.Equal("AWS CLI", new Connection { Kind = ConnectionKind.CloudCli, CloudProvider = CloudProvider.Aws }.DisplayName);
        Assert.Equal("prod", new Connection { Kind = ConnectionKind.Kubernetes, ExtraArgs = " prod " }.DisplayName);
        Assert.Equal("h1", new Connection { Host = "h1" }.DisplayName);
        Assert.Equal("AWS CLI · default", new Connection { Kind = ConnectionKind.CloudCli, CloudProvider = CloudProvider.Aws }.Summary);
        Assert.Equal("Google Cloud CLI · proj", new Connection { Kind = ConnectionKind.CloudCli, CloudProvider = CloudProvider.Gcp, CloudAccount = "cfg", CloudScope = "proj" }.Summary);
        Assert.Equal("Azure Cloud Shell · your tenant", new Connection { Kind = ConnectionKind.CloudShell }.Summary);
        // Kubernetes summaries show the context, or current context when none is set, then the
        // server and the kubeconfig's file name; a pasted: host reads as pasted kubeconfig.
        Assert.Equal("Kubernetes · current context · https://k:6443 · config",
            new Connection { Kind = ConnectionKind.Kubernetes, KubeServer = "https://k:6443", Host = "/home/u/.kube/config" }.Summary);
        Assert.Equal("Kubernetes · dev · pasted kubeconfig", new Connection { Kind = ConnectionKind.Kubernetes, ExtraArgs = "dev", Host = "pasted:x" }.Summary);
        // The common port set is left out of IP scan summaries, while an explicit port list is
        // shown.
        Assert.Equal("IP Scan · 10.0.0.0/24", new Connection { Kind = ConnectionKind.IpScan, Host = "10.0.0.0/24", ExtraArgs = "common" }.Summary);
        Assert.Equal("IP Scan · 10.0.0.0/24 · ports 22,80", new Connection { Kind = ConnectionKind.IpScan, Host = "10.0.0.0/24", ExtraArgs = "22,80" }.Summary);
        Assert.Equal("GaldeLio Agent · Mac", new Connection { Kind = ConnectionKind.Agent, ExtraArgs = "mac" }.Summary);
        Assert.Equal("GaldeLio Agent · installed computer", new Connection { Kind = ConnectionKind.Agent }.Summary);
        Assert.Equal("Web · https://a/", new Connection { Kind = ConnectionKind.Web, Host = "https://a/" }.Summary);
        // For RDP the summary puts the username before the host, and the default port 3389 is not
        // shown.
        Assert.Equal("RDP · CORP@srv", new Connection { Kind = ConnectionKind.Rdp, Host = "srv", Username = "CORP", Port = 3389 }.Summary);
    }

    [Fact]
    public void KindWordsPortsAndWebAddresses()
    {
        // FromKey ignores case and knows the k8s alias, but gives null for unknown words and for
        // null.
        Assert.Equal(ConnectionKind.Kubernetes, ConnectionKinds.FromKey("K8S"));
        Assert.Null(ConnectionKinds.FromKey("kubeshell"));
        Assert.Null(ConnectionKinds.FromKey(null));
        Assert.Equal([22, 22, 21, 23, 3389, 5900, 0],
            new[] { ConnectionKind.Linux, ConnectionKind.Sftp, ConnectionKind.Ftp, ConnectionKind.Telnet, ConnectionKind.Rdp, ConnectionKind.Vnc, ConnectionKind.Web }.Select(k => k.DefaultPort()));
        // WebUrl trims the text and adds https plus a trailing slash. It keeps an explicit http
        // address with its port and path, and gives null for other schemes and for empty text.
        Assert.Equal("https://example.com/", ConnectionKinds.WebUrl(" example.com "));
        Assert.Equal("http://10.0.0.1:8080/x", ConnectionKinds.WebUrl("http://10.0.0.1:8080/x"));
        Assert.Null(ConnectionKinds.WebUrl("ftp://files"));
        Assert.Null(ConnectionKinds.WebUrl(""));
        // VNC and RDP open inside the app unless the connection asks for the external viewer.
        Assert.True(ConnectionKind.Vnc.OpensInApp(new Connection()));
        Assert.False(ConnectionKind.Vnc.OpensInApp(new Connection { VncExternal = true }));
        Assert.False(ConnectionKind.Rdp.OpensInApp(new Connection { RdpExternal = true }));
    }
}

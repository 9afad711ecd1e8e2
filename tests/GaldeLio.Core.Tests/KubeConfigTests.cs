/*
 * Tests KubeConfig, which reads a kubeconfig with the small MiniYaml parser and resolves a context
 * to a target: server URI, CA text, TLS name, token or exec plugin, and namespace. The constructor
 * writes the shared sample and its CA file into a per-test temp folder, so relative paths in the
 * sample resolve inside it. Other tests cover picking a context when none is current, server
 * addresses, pasted kubeconfigs read through KubeSourceText, and what YAML MiniYaml refuses or
 * supports.
 */
using GaldeLio.Core;
using GaldeLio.Core.Kube;

namespace GaldeLio.Core.Tests;

public sealed class KubeConfigTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("galdelio-kubeconfig").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The sample mixes quoted and plain keys and values, a trailing comment, a flow list, a block
    /// scalar, an env list, a context with a missing cluster and a user with auth-provider.
    /// </summary>
    private const string Contexts = """
        apiVersion: v1
        kind: Config
        current-context: dev
        clusters:
        - name: c1
          cluster:
            server: https://10.0.0.1:6443
            certificate-authority: certs/ca.crt
            tls-server-name: api.internal
        - name: "c2"
          cluster:
            "server": 'http://127.0.0.1:8001'
            insecure-skip-tls-verify: true
        contexts:
        - name: dev
          context:
            cluster: c1
            user: u1
            namespace: team   # trailing comment
        - name: other
          context:
            cluster: c2
            user: u2
        - name: broken
          context:
            cluster: missing
        - name: old
          context:
            cluster: c1
            user: legacy
        users:
        - name: u1
          user:
            token: abc
            tokenFile: token.txt
        - name: u2
          user:
            exec:
              apiVersion: client.authentication.k8s.io/v1beta1
              command: ./plugin.sh
              args: [get-token, "--x"]
              env:
              - name: A
                value: "1"
              installHint: |
                Install the plugin
                from the vendor.
        - name: legacy
          user:
            auth-provider:
              name: oidc
        """;

    [Fact]
    public void ContextsResolveToTargets()
    {
        var config = KubeConfig.Load(Path.Combine(_dir, "config"));
        // null picks current-context; relative certificate-authority and tokenFile paths are taken
        // from the config file's folder, and the CA file's text becomes CaPem.
        var dev = config.Resolve(null);
        Assert.Equal(("dev", "c1", "u1", "team"), (dev.ContextName, dev.ClusterName, dev.UserName, dev.Namespace));
        Assert.Equal((new Uri("https://10.0.0.1:6443"), "CA PEM", "api.internal", "abc", Path.Combine(_dir, "token.txt"), false),
            (dev.Server, dev.CaPem, dev.TlsServerName, dev.Token, dev.TokenFile, dev.Insecure));

        // Context names are trimmed before lookup.
        var other = config.Resolve(" other ");
        Assert.True(other.Insecure);
        var exec = other.Exec!;
        // The literal block scalar keeps its line breaks and a final newline; BaseDirectory is the
        // config file's folder.
        Assert.Equal(("./plugin.sh", "client.authentication.k8s.io/v1beta1", "Install the plugin\nfrom the vendor.\n", _dir), (exec.Command, exec.ApiVersion, exec.InstallHint, exec.BaseDirectory));
        Assert.Equal(["get-token", "--x"], exec.Args);
        Assert.Equal("1", exec.Env["A"]);
        Assert.Equal("exec: plugin.sh", other.AuthDescription);

        // A bare host given as override is read the way ParseServer reads it, with https and port
        // 6443.
        Assert.Equal(new Uri("https://192.168.1.5:6443"), config.Resolve("dev", "192.168.1.5").Server);
        Assert.Equal("http://127.0.0.1:8001", config.ServerOf("other"));
        // Null or empty means the current context; an unknown name gives null here, while Resolve
        // throws.
        Assert.Equal("https://10.0.0.1:6443", config.ServerOf(""));
        Assert.Null(config.ServerOf("nope"));
        Assert.Contains("no context named \"nope\"", Assert.Throws<KubeException>(() => config.Resolve("nope")).Message);
        Assert.Contains("cluster \"missing\"", Assert.Throws<KubeException>(() => config.Resolve("broken")).Message);
        Assert.Contains("auth-provider", Assert.Throws<KubeException>(() => config.Resolve("old")).Message);
        Assert.Contains("isn't a server address", Assert.Throws<KubeException>(() => config.Resolve("dev", "http://x")).Message);
        Assert.Contains("No kubeconfig file", Assert.Throws<KubeException>(() => KubeConfig.Load(Path.Combine(_dir, "absent"))).Message);
    }

    public KubeConfigTests()
    {
        File.WriteAllText(Path.Combine(_dir, "config"), Contexts);
        Directory.CreateDirectory(Path.Combine(_dir, "certs"));
        File.WriteAllText(Path.Combine(_dir, "certs", "ca.crt"), "CA PEM");
    }

    [Fact]
    public void WithoutACurrentContextTheFirstOneIsUsed()
    {
        // Without current-context, CurrentContext is null and an empty name resolves to the first
        // context in file order.
        var config = KubeConfig.Parse(Contexts.Replace("current-context: dev\n", ""), Path.Combine(_dir, "config"));
        Assert.Null(config.CurrentContext);
        Assert.Equal(["dev", "other", "broken", "old"], config.Contexts);
        Assert.Equal("dev", config.Resolve("").ContextName);
        // An empty quoted current-context counts as absent.
        var emptyCurrent = KubeConfig.Parse(Contexts.Replace("current-context: dev\n", "current-context: \"\"\n"), Path.Combine(_dir, "config"));
        Assert.Null(emptyCurrent.CurrentContext);
        Assert.Equal("https://10.0.0.1:6443", emptyCurrent.ServerOf(null));
        Assert.Contains("isn't a kubeconfig", Assert.Throws<KubeException>(() => KubeConfig.Parse("kind: Pod", "pod.yaml")).Message);
    }

    /// <summary>
    /// A bare host or bracketed IPv6 address gets https and port 6443, a full https URL keeps only
    /// scheme, host and port, and http or blank text gives null.
    /// </summary>
    [Theory]
    [InlineData("10.0.0.1", "https://10.0.0.1:6443/")]
    [InlineData("[::1]", "https://[::1]:6443/")]
    [InlineData("https://h:8443/k8s/", "https://h:8443/")]
    [InlineData("http://h", null)]
    [InlineData(" ", null)]
    public void ServerAddresses(string text, string? expected) => Assert.Equal(expected, KubeConfig.ParseServer(text)?.AbsoluteUri);

    [Fact]
    public void PastedKubeconfigsAreReadThroughTheApp()
    {
        var id = Guid.NewGuid();
        // ReadPasted is a static hook that returns the sample only for this id, so any other
        // pasted id reads as missing; being static, it stays set for later tests.
        KubeSourceText.ReadPasted = pasted => pasted == id ? Contexts : null;
        // PastedHost(id) in Host selects the pasted text, ExtraArgs names the context, and
        // KubeServer's host:port overrides the server with https.
        var target = KubeSourceText.Resolve(new Connection { Kind = ConnectionKind.Kubernetes, Host = KubeSourceText.PastedHost(id), ExtraArgs = "other", KubeServer = "k.example:7443" });
        Assert.Equal(("other", new Uri("https://k.example:7443")), (target.ContextName, target.Server));
        Assert.Equal("the pasted kubeconfig", KubeSourceText.Describe(KubeSourceText.PastedHost(id)));
        Assert.Contains("isn't on this PC", Assert.Throws<KubeException>(() => KubeSourceText.Load(KubeSourceText.PastedHost(Guid.NewGuid()))).Message);
        // A plain Host is read as a kubeconfig path and resolved with its current context.
        Assert.Equal("dev", KubeSourceText.Resolve(new Connection { Host = Path.Combine(_dir, "config") }).ContextName);
    }

    /// <summary>
    /// Each refused input reports its first offending line; KubeConfig.Parse turns the
    /// FormatException into a KubeException that keeps the line.
    /// </summary>
    [Theory]
    [InlineData("a: &x 1", 1, "anchors")]
    [InlineData("a:\n\tb: 1", 2, "tabs")]
    [InlineData("a: 1\nb: {c: 1}", 2, "mappings")]
    [InlineData("a: 1\n---\nb: 2", 2, "several YAML documents")]
    [InlineData("a: [1, [2]]", 1, "nested")]
    public void UnsupportedYamlIsRefusedWithItsLine(string yaml, int line, string why)
    {
        var error = Assert.Throws<FormatException>(() => MiniYaml.Parse(yaml));
        Assert.Contains($"line {line}:", error.Message);
        Assert.Contains(why, error.Message);
        Assert.Contains($"line {line}", Assert.Throws<KubeException>(() => KubeConfig.Parse(yaml, "/x/config")).Message);
    }

    [Fact]
    public void YamlListsScalarsAndComments()
    {
        // The sample starts with a document marker and has a flow list with quoted items, a block
        // list of a map and a scalar, a quoted key, a literal block and a folded block with two
        // blank lines.
        var node = MiniYaml.Parse("""
            ---
            list: [a, "b c", 'd']
            block:
              - x: 1
                y: two # comment
              - plain
            "quoted key": |
              line 1
              line 2
            folded: >
              one  two
              three


              four
            """)!;
        // All scalars come back as strings and comments are dropped; in the folded block a break
        // between text lines becomes a space while each blank line keeps one break. The two
        // Replace calls turn every newline, escaped or not, into the \n escape.
        Assert.Equal("""{"list":["a","b c","d"],"block":[{"x":"1","y":"two"},"plain"],"quoted key":"line 1\nline 2\n","folded":"one  two three\n\nfour\n"}""",
            node.ToJsonString().Replace("\\n", "\n").Replace("\n", "\\n"));
    }
}

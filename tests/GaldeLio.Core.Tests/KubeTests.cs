/*
 * Exercises the Kubernetes client end to end against a local stub API server. Each test writes a
 * kubeconfig into a per-instance temporary folder and resolves it through a connection whose Host
 * is that file's path. It then talks to the stub through KubeClient and KubeShellClient. The first
 * test drives an interactive pod shell through its Connected, Output and Closed events, then
 * checks plain GETs and refused exec calls. The second checks token, token-file and exec-plugin
 * credentials, and TLS trust rules, using certificates made on the fly. Every generated file lives
 * in the temporary folder, which Dispose deletes with all its contents.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GaldeLio.Core;
using GaldeLio.Core.Kube;

namespace GaldeLio.Core.Tests;

public sealed class KubeTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and never
    /// shares kubeconfig or certificate files with another.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("galdelio-kube").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The certificate-authority-data field of a kubeconfig holds base64 of the PEM text, so the CA
    /// PEM goes through this helper.
    /// </summary>
    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    // A kubeconfig as the app reads it, through the connection's HOST, for a server and a user section.
    private KubeClient Client(Uri server, string user, string cluster = "")
    {
        // A random file name on each call lets one test build several clients with different
        // credentials without overwriting each other's kubeconfig.
        var path = Path.Combine(_dir, "config-" + Guid.NewGuid().ToString("N"));
        // The user and cluster snippets are spliced in as raw, already-indented YAML lines.
        // Callers must therefore pass the leading spaces that place them under user: and cluster:.
        // The raw string's closing quotes set how much indentation is stripped.
        File.WriteAllText(path, $"""
            apiVersion: v1
            kind: Config
            current-context: test
            clusters:
            - name: stand-in
              cluster:
                server: {server}
            {cluster}
            contexts:
            - name: test
              context:
                cluster: stand-in
                user: me
            users:
            - name: me
              user:
            {user}
            """);
        return new KubeClient(KubeSourceText.Resolve(new Connection { Kind = ConnectionKind.Kubernetes, Host = path }));
    }

    [Fact]
    public async Task PodShellRunsAndEndsWithItsExitCode()
    {
        // The stub accepts one bearer token and knows two pods. The shell runs in web-1, web-2
        // shows up in listings, and any other pod name is reported as not found.
        await using var site = new StubServer("--Kube:Token=t0k3n", "--Kube:Pods=web-1,web-2");
        using var client = Client(site.Url, "    token: t0k3n");
        using var shell = new KubeShellClient(client, "default", "web-1", "main");
        var output = new StringBuilder();
        var closed = new TaskCompletionSource<string?>();
        // Output can arrive on another thread, so each append takes a lock on the builder.
        shell.Output += bytes => { lock (output) output.Append(Encoding.UTF8.GetString(bytes)); };
        shell.Closed += reason => closed.SetResult(reason);
        var connected = new TaskCompletionSource();
        shell.Connected += () => connected.SetResult();
        // Not awaited here, because RunAsync only completes once the shell closes; the test talks
        // to the shell through SendAsync in the meantime.
        var running = shell.RunAsync(100, 30);
        await connected.Task;
        // The arithmetic expansion makes hello-42 appear only if the remote shell evaluated the
        // line: 6*7 gives 42, whereas a plain echo of the input would show the expression.
        await shell.SendAsync("echo hello-$((6*7))\n");
        // Polls up to 100 times at 50 ms intervals, about five seconds in all, for the evaluated
        // output.
        for (var i = 0; i < 100 && !output.ToString().Contains("hello-42"); i++) await Task.Delay(50);
        Assert.Contains("hello-42", output.ToString());
        await shell.SendAsync("exit 3\n");
        // Closed carries a readable reason, and after a normal exit that reason includes the
        // shell's exit code.
        Assert.Equal("The shell ended with exit code 3.", await closed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await running;

        // The same client still serves plain REST calls after a shell session on it has ended.
        var list = await client.GetAsync("api/v1/namespaces/default/pods", default);
        Assert.True(list.Ok);
        Assert.Contains("\"web-2\"", list.Body);
        Assert.Equal("application/json", list.ContentType);

        var reasons = new List<string?>();
        using (var second = new KubeShellClient(client, "default", "web-2", "main"))
        {
            second.Closed += reasons.Add;
            var open = new TaskCompletionSource();
            second.Connected += () => open.SetResult();
            var run = second.RunAsync(80, 24);
            await open.Task;
            // Disposing while RunAsync is still active must end the run and raise Closed exactly
            // once, which the Single assert below checks.
            second.Dispose();
            await run;
        }
        Assert.Single(reasons);

        using var missing = new KubeShellClient(client, "default", "db-0", "main");
        string? why = null;
        missing.Closed += reason => why = reason;
        // For a pod the server does not know, RunAsync completes on its own, and Closed receives
        // the API server's message unchanged.
        await missing.RunAsync(80, 24);
        Assert.Equal("pods \"db-0\" not found", why);

        // The stub rejects this client's token. GetAsync reports 401 in its result, while
        // ExecAsync signals the same status by throwing KubeException.
        using var wrong = Client(site.Url, "    token: wrong");
        Assert.Equal(401, (await wrong.GetAsync("api/v1/namespaces/default/pods", default)).Status);
        Assert.Equal(401, (await Assert.ThrowsAsync<KubeException>(() => wrong.ExecAsync("default", "web-1", "main", ["sh"], default))).Status);
    }

    [Fact]
    public async Task CredentialsAndTls()
    {
        // Two unrelated CAs are made. The server presents a certificate signed by the first, so
        // the second is a CA that does not match it.
        var (caPem, certPath, keyPath) = Certificates("ca");
        var (otherCa, _, _) = Certificates("other");
        // Kestrel serves HTTPS on a random loopback port with the generated certificate and key.
        await using var site = new StubServer("--urls", "https://127.0.0.1:0", "--Kube:Token=t0k3n",
            "--Kestrel:Certificates:Default:Path=" + certPath, "--Kestrel:Certificates:Default:KeyPath=" + keyPath);
        const string pods = "api/v1/namespaces/default/pods";
        var trusted = "    certificate-authority-data: " + Base64(caPem);

        // With the matching CA data the request succeeds.
        using (var client = Client(site.Url, "    token: t0k3n", trusted)) Assert.True((await client.GetAsync(pods, default)).Ok);
        // With a CA that did not sign the server certificate, the TLS failure surfaces as a thrown
        // KubeException rather than as a failed result.
        using (var client = Client(site.Url, "    token: t0k3n", "    certificate-authority-data: " + Base64(otherCa)))
            await Assert.ThrowsAsync<KubeException>(() => client.GetAsync(pods, default));
        // insecure-skip-tls-verify lets the request through without any CA data.
        using (var client = Client(site.Url, "    token: t0k3n", "    insecure-skip-tls-verify: true")) Assert.True((await client.GetAsync(pods, default)).Ok);
        using (var client = Client(site.Url, "    token: t0k3n", trusted + "\n    tls-server-name: elsewhere.example"))
            await Assert.ThrowsAsync<KubeException>(() => client.GetAsync(pods, default));

        // The file sits in _dir next to the kubeconfig, and its trailing newline has to be dropped
        // for the token to match what the stub expects.
        File.WriteAllText(Path.Combine(_dir, "token"), "t0k3n\n");
        using (var client = Client(site.Url, "    tokenFile: token", trusted)) Assert.True((await client.GetAsync(pods, default)).Ok);

        var plugin = Path.Combine(_dir, "plugin.sh");
        // The plugin exits with an error unless KUBERNETES_EXEC_INFO mentions ExecCredential. It
        // prints a token built from its first argument plus TOKEN_TAIL, so success proves the
        // client passes the exec info, args and env.
        File.WriteAllText(plugin, """
            #!/bin/sh
            case "$KUBERNETES_EXEC_INFO" in *ExecCredential*) ;; *) exit 1 ;; esac
            echo "{\"apiVersion\":\"client.authentication.k8s.io/v1\",\"kind\":\"ExecCredential\",\"status\":{\"token\":\"$1$TOKEN_TAIL\"}}"
            """);
        // Makes the script executable so the client can start it as a command.
        File.SetUnixFileMode(plugin, (UnixFileMode)0b111_101_101);
        var exec = "      exec:\n        command: ./plugin.sh\n        args: [t0]\n        env:\n        - name: TOKEN_TAIL\n          value: k3n\n        installHint: Install the plugin first.";
        using (var client = Client(site.Url, exec, trusted)) Assert.True((await client.GetAsync(pods, default)).Ok);
        // When the command cannot be started, the thrown KubeException message includes the
        // kubeconfig's installHint.
        using (var client = Client(site.Url, exec.Replace("./plugin.sh", "./absent.sh"), trusted))
            Assert.Contains("Install the plugin first.", (await Assert.ThrowsAsync<KubeException>(() => client.GetAsync(pods, default))).Message);
    }

    // A CA and a server certificate for 127.0.0.1 that it signed, as PEM files for Kestrel and text for the kubeconfig.
    private (string CaPem, string CertPath, string KeyPath) Certificates(string name)
    {
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest("CN=" + name, caKey, HashAlgorithmName.SHA256);
        // The basic-constraints extension marks this certificate as a certificate authority, so it
        // can validate as the issuer of the server certificate.
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(System.Net.IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // Signed by the CA, with a validity window that opens an hour back to tolerate small clock
        // differences; the byte array is the serial number.
        using var cert = request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(12), [1, 2, 3, 4]);
        var certPath = Path.Combine(_dir, name + ".crt");
        var keyPath = Path.Combine(_dir, name + ".key");
        File.WriteAllText(certPath, cert.ExportCertificatePem());
        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        // Only the CA certificate comes back as text, for certificate-authority-data; the server
        // certificate and its key go to PEM files for Kestrel.
        return (ca.ExportCertificatePem(), certPath, keyPath);
    }
}

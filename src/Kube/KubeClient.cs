using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace GaldeLio.Core.Kube;

/// <summary>
/// Talks to one cluster's API server as a <see cref="KubeTarget"/> says: its address, the CA its certificate must chain to,
/// and the user's credentials (a token, a token file, basic auth, a client certificate or an exec credential plugin).
/// </summary>
public sealed class KubeClient : IDisposable
{
	private readonly KubeTarget _target;
	private readonly SocketsHttpHandler _handler;
	private readonly HttpClient _http;
	private readonly X509Certificate2Collection? _roots;
	private X509Certificate2? _clientCertificate;

	public KubeClient(KubeTarget target)
	{
		_target = target;
		if (target.CaPem is { Length: > 0 } ca)
		{
			_roots = [];
			_roots.ImportFromPem(ca);
		}
		_handler = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) };
		_handler.SslOptions.RemoteCertificateValidationCallback = CheckServerCertificate;
		// The handler's settings are fixed after its first request, and an exec plugin hands its certificate over later.
		_handler.SslOptions.LocalCertificateSelectionCallback = (_, _, _, _, _) => _clientCertificate!;
		_http = new HttpClient(_handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(60) };
	}

	/// <summary>GET of an API path such as "api/v1/namespaces/default/pods", whatever status it answers.</summary>
	public async Task<KubeResponse> GetAsync(string path, CancellationToken cancel)
	{
		using var request = new HttpRequestMessage(HttpMethod.Get, Address(path));
		request.Headers.Accept.ParseAdd("application/json");
		if (await AuthorizationAsync(cancel) is { } auth) request.Headers.Authorization = auth;
		try
		{
			using var response = await _http.SendAsync(request, cancel);
			return new KubeResponse((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancel),
				response.Content.Headers.ContentType?.MediaType ?? "");
		}
		catch (HttpRequestException ex) { throw Unreachable(ex); }
		catch (TaskCanceledException) when (!cancel.IsCancellationRequested) { throw new KubeException($"{_target.Server} didn't answer in time."); }
	}

	/// <summary>Opens the exec WebSocket of a pod's container, running <paramref name="command"/> on a terminal.</summary>
	public async Task<ClientWebSocket> ExecAsync(string ns, string pod, string container, string[] command, CancellationToken cancel)
	{
		var podPath = $"api/v1/namespaces/{Uri.EscapeDataString(ns)}/pods/{Uri.EscapeDataString(pod)}";
		var query = string.Concat(command.Select(c => "&command=" + Uri.EscapeDataString(c)));
		var address = new UriBuilder(Address($"{podPath}/exec?container={Uri.EscapeDataString(container)}{query}&stdin=true&stdout=true&stderr=true&tty=true"));
		address.Scheme = address.Scheme == "https" ? "wss" : "ws";
		var ws = new ClientWebSocket();
		ws.Options.AddSubProtocol("v4.channel.k8s.io");
		ws.Options.CollectHttpResponseDetails = true;
		if (await AuthorizationAsync(cancel) is { } auth) ws.Options.SetRequestHeader("Authorization", auth.ToString());
		try
		{
			await ws.ConnectAsync(address.Uri, new HttpMessageInvoker(_handler, disposeHandler: false), cancel);
			return ws;
		}
		catch (WebSocketException ex)
		{
			var status = (int)ws.HttpStatusCode;
			ws.Dispose();
			if (status == 0) throw Unreachable(ex);
			// The failed upgrade's body isn't readable here; the pod's own address answers with the API's Status object.
			var detail = await GetAsync(podPath, cancel);
			var message = detail.Ok ? null : StatusMessage(detail.Body);
			throw new KubeException(message ?? $"The cluster refused to open the shell (HTTP {status}).", status);
		}
	}

	private static string? StatusMessage(string body)
	{
		try { return JsonNode.Parse(body)?["message"]?.ToString(); }
		catch (System.Text.Json.JsonException) { return null; }
	}

	private Uri Address(string path) => new(_target.Server.AbsoluteUri.TrimEnd('/') + "/" + path.TrimStart('/'));

	private KubeException Unreachable(Exception ex) =>
		new($"Couldn't reach the cluster at {_target.Server}: {(ex.InnerException ?? ex).Message}");

	// A token file is read at every call, so a rotated token is picked up.
	private async Task<AuthenticationHeaderValue?> AuthorizationAsync(CancellationToken cancel)
	{
		string? certPem = _target.ClientCertPem, keyPem = _target.ClientKeyPem, token = _target.Token;
		if (_target.Exec is { } exec) (token, certPem, keyPem) = await RunPluginAsync(exec, cancel);
		UseClientCertificate(certPem, keyPem);
		if (token is null && _target.TokenFile is { } file)
		{
			try { token = (await File.ReadAllTextAsync(file, cancel)).Trim(); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new KubeException($"Couldn't read the token file {file}: {ex.Message}"); }
		}
		if (token is { Length: > 0 }) return new AuthenticationHeaderValue("Bearer", token);
		if (_target.BasicUser is { } user)
			return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + _target.BasicPassword)));
		return null;
	}

	private void UseClientCertificate(string? certPem, string? keyPem)
	{
		if (certPem is null || keyPem is null || _clientCertificate is not null) return;
		try
		{
			using var pem = X509Certificate2.CreateFromPem(certPem, keyPem);
			_clientCertificate = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
		}
		catch (System.Security.Cryptography.CryptographicException ex) { throw new KubeException($"The client certificate of user \"{_target.UserName}\" couldn't be read: {ex.Message}"); }
	}

	// The client-go exec plugin protocol: the plugin prints an ExecCredential whose status carries the credentials.
	private async Task<(string? Token, string? CertPem, string? KeyPem)> RunPluginAsync(ExecSpec exec, CancellationToken cancel)
	{
		var command = exec.Command.Contains('/') && !Path.IsPathRooted(exec.Command) ? Path.Combine(exec.BaseDirectory, exec.Command) : exec.Command;
		var info = new ProcessStartInfo(command) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
		foreach (var arg in exec.Args) info.ArgumentList.Add(arg);
		foreach (var (name, value) in exec.Env) info.Environment[name] = value;
		info.Environment["KUBERNETES_EXEC_INFO"] = new JsonObject
		{
			["apiVersion"] = exec.ApiVersion, ["kind"] = "ExecCredential", ["spec"] = new JsonObject { ["interactive"] = false },
		}.ToJsonString();
		Process process;
		try { process = Process.Start(info)!; }
		catch (System.ComponentModel.Win32Exception ex)
		{
			throw new KubeException($"The credential plugin \"{exec.Command}\" couldn't be started ({ex.Message})." + (exec.InstallHint is { } hint ? " " + hint : ""));
		}
		using (process)
		{
			var output = process.StandardOutput.ReadToEndAsync(cancel);
			var errors = process.StandardError.ReadToEndAsync(cancel);
			await process.WaitForExitAsync(cancel);
			if (process.ExitCode != 0)
				throw new KubeException($"The credential plugin \"{exec.Command}\" failed: {(await errors).Trim()}");
			JsonNode? status;
			try { status = JsonNode.Parse(await output)?["status"]; }
			catch (System.Text.Json.JsonException) { status = null; }
			var token = status?["token"]?.ToString();
			var cert = status?["clientCertificateData"]?.ToString();
			var key = status?["clientKeyData"]?.ToString();
			if (token is null && (cert is null || key is null))
				throw new KubeException($"The credential plugin \"{exec.Command}\" gave no token or client certificate.");
			return (token, cert, key);
		}
	}

	// The kubeconfig's CA is the only trusted root when it names one; tls-server-name is the name the certificate must carry.
	private bool CheckServerCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
	{
		if (_target.Insecure) return true;
		if (certificate is null) return false;
		using var leaf = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
		if (!leaf.MatchesHostname(_target.TlsServerName ?? _target.Server.IdnHost)) return false;
		if (_roots is null) return (errors & ~SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.None;
		using var custom = new X509Chain();
		custom.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
		custom.ChainPolicy.CustomTrustStore.AddRange(_roots);
		custom.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
		return custom.Build(leaf);
	}

	public void Dispose()
	{
		_http.Dispose();
		_handler.Dispose();
		_clientCertificate?.Dispose();
	}
}

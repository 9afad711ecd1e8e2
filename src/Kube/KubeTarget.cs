namespace GaldeLio.Core.Kube;

/// <summary>One context of a kubeconfig, fully expanded: which cluster to talk to, where that cluster is, and the credentials.</summary>
public sealed class KubeTarget
{
	/// <summary>
	/// These stay "" when not set.
	/// </summary>
	public string ContextName { get; init; } = "";
	public string ClusterName { get; init; } = "";
	public string UserName { get; init; } = "";

	/// <summary>The API server's root, e.g. https://192.168.8.171:6443.</summary>
	public required Uri Server { get; init; }
	/// <summary>The context's namespace, if it names one.</summary>
	public string? Namespace { get; init; }

	/// <summary>insecure-skip-tls-verify: don't check the API server's certificate at all.</summary>
	public bool Insecure { get; init; }
	/// <summary>tls-server-name: verify the certificate against this name instead of the host.</summary>
	public string? TlsServerName { get; init; }
	/// <summary>PEM text of the cluster's CA certificate(s) (.certificate-authority / .certificate-authority-data).</summary>
	public string? CaPem { get; init; }

	/// <summary>PEM text of the user's client certificate.</summary>
	public string? ClientCertPem { get; set; }
	/// <summary>
	/// The credential properties are settable, unlike the cluster fields, so they can be filled in
	/// after the target is built.
	/// </summary>
	public string? ClientKeyPem { get; set; }
	public string? Token { get; set; }
	/// <summary>A file holding the bearer token.</summary>
	public string? TokenFile { get; init; }
	/// <summary>Basic auth (old kubeconfigs, some local clusters).</summary>
	public string? BasicUser { get; init; }
	public string? BasicPassword { get; init; }
	/// <summary>A credential plugin that supplies the credentials.</summary>
	public ExecSpec? Exec { get; set; }

	/// <summary>Which mechanism the kubeconfig's user section uses, for the status line ("token", "client certificate", "exec: gke-gcloud-auth-plugin", ...).</summary>
	public string AuthDescription => Exec is not null ? $"exec: {System.IO.Path.GetFileName(Exec.Command)}"
		: ClientCertPem is not null ? "client certificate"
		: Token is not null || TokenFile is not null ? "token"
		: BasicUser is not null ? "user name and password"
		: "no credentials";
}

/// <summary>The "exec" credential plugin of a kubeconfig user (the client-go exec plugin protocol).</summary>
public sealed class ExecSpec
{
	/// <summary>
	/// Stored as written in the kubeconfig; it is not resolved against BaseDirectory here.
	/// </summary>
	public required string Command { get; init; }
	public List<string> Args { get; init; } = [];
	/// <summary>Extra environment variables passed to the plugin (name -&gt; value).</summary>
	public Dictionary<string, string> Env { get; init; } = [];
	/// <summary>The ExecCredential apiVersion the plugin is asked for.</summary>
	public string ApiVersion { get; init; } = "client.authentication.k8s.io/v1";
	/// <summary>
	/// Null when the kubeconfig gives none.
	/// </summary>
	public string? InstallHint { get; init; }
	/// <summary>The kubeconfig's directory.</summary>
	public string BaseDirectory { get; init; } = "";
}

/// <summary>A failure to read the kubeconfig, find credentials, or reach the cluster. Message is safe to show the user as-is.</summary>
public sealed class KubeException : Exception
{
	/// <summary>
	/// Status 0 means no HTTP status was involved.
	/// </summary>
	public KubeException(string message, int status = 0) : base(message) => Status = status;
	/// <summary>The HTTP status from the API server when there was one (0 otherwise).</summary>
	public int Status { get; }
}

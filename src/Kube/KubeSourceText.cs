namespace GaldeLio.Core.Kube;

/// <summary>
/// The kubectl connection's HOST field holds where its kubeconfig comes from: either a path to a kubeconfig file (the default,
/// ~/.kube/config) or the text of one pasted into the connection's settings, stored under a "pasted:&lt;guid&gt;" reference.
/// The resolution here is shared by everything that needs the kubeconfig.
/// </summary>
public static class KubeSourceText
{
	/// <summary>
	/// Matched case-sensitively.
	/// </summary>
	public const string PastedPrefix = "pasted:";

	/// <summary>The pasted kubeconfig's text by id; null when this PC doesn't have it. Set by the app at startup.</summary>
	public static Func<Guid, string?>? ReadPasted { get; set; }

	/// <summary>
	/// A null host is never a pasted reference.
	/// </summary>
	public static bool IsPasted(string? host) => (host ?? "").StartsWith(PastedPrefix, StringComparison.Ordinal);
	/// <summary>The host line that refers to a pasted kubeconfig.</summary>
	public static string PastedHost(Guid id) => PastedPrefix + id.ToString("D");

	/// <summary>The kubeconfig a connection's HOST names: the pasted text for a "pasted:" reference, otherwise the file it
	/// names (empty = the default file). Throws <see cref="KubeException"/> when the file or the pasted text isn't there.</summary>
	public static KubeConfig Load(string? host)
	{
		// "pasted:" followed by text that is not a GUID gives no id, so it falls through and is
		// treated as a file path.
		if (PastedId(host) is { } id)
		{
			// An unset ReadPasted is handled the same as text that is gone.
			var text = ReadPasted?.Invoke(id);
			if (text is null)
				throw new KubeException("The kubeconfig pasted into this connection isn't on this PC any more (pasted kubeconfigs stay on the PC they were pasted on). Edit the connection and paste it again.");
			// This description takes the place of the path in error messages. Relative certificate
			// paths in pasted text resolve against the working directory.
			return KubeConfig.Parse(text, "the pasted kubeconfig");
		}
		return KubeConfig.Load(KubeConfig.ResolvePath(host));
	}

	/// <summary>The id of a pasted-reference host, or null.</summary>
	public static Guid? PastedId(string? host) => IsPasted(host) && Guid.TryParse(host![PastedPrefix.Length..], out var id) ? id : null;

	/// <summary>Where errors and status lines point: the file's path, or a generic description of the pasted text.</summary>
	public static string Describe(string? host) => IsPasted(host) ? "the pasted kubeconfig" : KubeConfig.ResolvePath(host);

	/// <summary>The full target for a connection: its kubeconfig resolved, its chosen context (or the kubeconfig's current one)
	/// flattened, with the connection's server override applied (blank = use the cluster's own).</summary>
	public static KubeTarget Resolve(Connection c) => Load(c.Host).Resolve(c.ExtraArgs, c.KubeServer);
}

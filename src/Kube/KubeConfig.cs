using System.Text;
using System.Text.Json.Nodes;

namespace GaldeLio.Core.Kube;

/// <summary>
/// A kubeconfig file (~/.kube/config, or wherever KUBECONFIG points): "clusters", "users" and "contexts" lists, plus the
/// name of the context the user is currently on. The .kube/config format is just YAML, which System.Text.Json can't parse,
/// so it goes through the small <see cref="MiniYaml"/> reader.
///
/// Picking a context flattens its three references into a <see cref="KubeTarget"/>: the cluster's server address and CA, the
/// user's credentials. Files named by <c>certificate-authority</c> or <c>client-certificate</c> are read here, because
/// relative paths in them are relative to the kubeconfig's own directory.
/// </summary>
public sealed class KubeConfig
{
	/// <summary>
	/// Kept as a list in file order: the first context is the fallback when none is chosen, and
	/// with duplicate names the first one wins.
	/// </summary>
	private readonly List<(string Name, string ClusterName, string UserName, string? Namespace)> _contexts = [];
	/// <summary>
	/// With duplicate cluster or user names, the later entry overwrites the earlier.
	/// </summary>
	private readonly Dictionary<string, JsonObject> _clusters = [];
	private readonly Dictionary<string, JsonObject> _users = [];

	private KubeConfig(string path, JsonObject root)
	{
		Path = path;
		CurrentContext = Str(root, "current-context") is { Length: > 0 } current ? current : null;
		foreach (var c in Items(root, "contexts"))
		{
			var name = Str(c, "name");
			if (name is null) continue;
			if (c["context"] is not JsonObject ctx) continue;
			// A missing cluster or user reference becomes "" so that the lookup in Resolve fails
			// with a named error instead of a null key.
			_contexts.Add((name, Str(ctx, "cluster") ?? "", Str(ctx, "user") ?? "", Str(ctx, "namespace")));
		}
		foreach (var c in Items(root, "clusters"))
		{
			var name = Str(c, "name");
			if (name is not null && c["cluster"] is JsonObject o) _clusters[name] = o;
		}
		foreach (var u in Items(root, "users"))
		{
			var name = Str(u, "name");
			// A user with no "user" map still counts, with no credentials.
			if (name is not null) _users[name] = u["user"] as JsonObject ?? [];
		}
	}

	/// <summary>The file to use when nothing is chosen: $KUBECONFIG's first entry, or ~/.kube/config.</summary>
	public static string DefaultPath
	{
		get
		{
			var env = Environment.GetEnvironmentVariable("KUBECONFIG");
			if (!string.IsNullOrWhiteSpace(env))
				return env.Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)[0];
			return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".kube", "config");
		}
	}

	/// <summary>Expands "~" and %VARS%; an empty value means the default file.</summary>
	public static string ResolvePath(string? path)
	{
		// Surrounding quotes are dropped, so a path pasted as "C:\x\config" still works.
		var p = (path ?? "").Trim().Trim('"');
		if (p.Length == 0)
			return DefaultPath;
		// The separator is trimmed because Path.Combine would drop the profile folder if the
		// second part were rooted: "~/x" gives <profile>/x.
		if (p.StartsWith('~'))
			p = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), p[1..].TrimStart('/', '\\'));
		return Environment.ExpandEnvironmentVariables(p);
	}

	/// <summary>Reads and parses the file at <paramref name="path"/>.</summary>
	public static KubeConfig Load(string path)
	{
		string text;
		try { text = File.ReadAllText(path); }
		catch (FileNotFoundException) { throw new KubeException($"No kubeconfig file at {path}. Copy your cluster's kubeconfig there, or choose the file in the connection's settings."); }
		catch (DirectoryNotFoundException) { throw new KubeException($"No kubeconfig file at {path}."); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new KubeException($"Couldn't read {path}: {ex.Message}"); }
		return Parse(text, path);
	}

	/// <summary>Parses kubeconfig text; <paramref name="path"/> is used for error messages and relative cert paths.</summary>
	public static KubeConfig Parse(string text, string path)
	{
		JsonNode? doc;
		try { doc = MiniYaml.Parse(text); }
		catch (FormatException ex) { throw new KubeException($"{System.IO.Path.GetFileName(path)}: {ex.Message}"); }
		// A missing "kind" is accepted; only a "kind" other than Config is rejected.
		if (doc is not JsonObject root || root["kind"]?.ToString() is { } kind && kind != "Config")
			throw new KubeException($"{System.IO.Path.GetFileName(path)} isn't a kubeconfig file (expected \"kind: Config\").");
		return new KubeConfig(path, root);
	}

	/// <summary>Where the kubeconfig came from (its file path, or a description of pasted text).</summary>
	public string Path { get; }
	/// <summary>The file's "current-context"; null when it names none.</summary>
	public string? CurrentContext { get; }
	public IReadOnlyList<string> Contexts => _contexts.Select(c => c.Name).ToList();

	/// <summary>The configured server address for a context (blank = the current one, then the first), as written in the file.</summary>
	public string? ServerOf(string? context)
	{
		// With no contexts at all, the name is null and the lookup below finds nothing, so null is
		// returned.
		var name = !string.IsNullOrWhiteSpace(context) ? context.Trim() : CurrentContext ?? _contexts.FirstOrDefault().Name;
		// The default tuple has a null Name, so a null n means no match.
		var (n, clusterName, _, _) = _contexts.FirstOrDefault(c => c.Name == name);
		return n is not null && _clusters.TryGetValue(clusterName, out var cluster) ? Str(cluster, "server") : null;
	}

	/// <summary>
	/// Flattens a context into a target. <paramref name="context"/> blank = the file's current context, then the first one;
	/// a non-empty <paramref name="serverOverride"/> replaces the cluster's server address.
	/// </summary>
	public KubeTarget Resolve(string? context, string? serverOverride = null)
	{
		// An empty current-context counts as none.
		var name = string.IsNullOrWhiteSpace(context) ? CurrentContext : context.Trim();
		if (string.IsNullOrEmpty(name))
		{
			if (_contexts.Count == 0) throw new KubeException("The kubeconfig has no contexts.");
			name = _contexts[0].Name;
		}
		var ctx = _contexts.FirstOrDefault(c => c.Name == name);
		// Default tuple again: a null Name means no context has that name.
		if (ctx.Name is null)
			throw new KubeException($"The kubeconfig has no context named \"{name}\". It has: {string.Join(", ", Contexts)}.");
		if (!_clusters.TryGetValue(ctx.ClusterName, out var cluster))
			throw new KubeException($"Context \"{name}\" names a cluster \"{ctx.ClusterName}\" that isn't in the kubeconfig.");
		// A context naming an unknown user is not an error; it resolves with no credentials.
		_users.TryGetValue(ctx.UserName, out var user);
		user ??= [];

		Uri server;
		if (!string.IsNullOrWhiteSpace(serverOverride))
			server = ParseServer(serverOverride) ?? throw new KubeException($"\"{serverOverride}\" isn't a server address (e.g. 192.168.8.171 or https://192.168.8.171:6443).");
		else
		{
			var raw = Str(cluster, "server") ?? throw new KubeException($"Cluster \"{ctx.ClusterName}\" has no server address.");
			if (!Uri.TryCreate(raw, UriKind.Absolute, out var u) || u.Scheme is not ("https" or "http"))
				throw new KubeException($"Cluster \"{ctx.ClusterName}\": \"{raw}\" isn't an https:// address.");
			server = u;
		}

		if (user["auth-provider"] is JsonObject legacy)
			throw new KubeException($"User \"{ctx.UserName}\" signs in with the old \"{Str(legacy, "name")}\" auth-provider, which kubectl itself no longer supports. Update the kubeconfig (e.g. with kubelogin or the cloud's get-credentials command).");

		// Insecure is set only by a JSON true value; a string "true" or any other value leaves it
		// off.
		var target = new KubeTarget
		{
			ContextName = name,
			ClusterName = ctx.ClusterName,
			UserName = ctx.UserName,
			Server = server,
			Namespace = ctx.Namespace,
			Insecure = cluster["insecure-skip-tls-verify"] is { } k && k.GetValueKind() == System.Text.Json.JsonValueKind.True,
			TlsServerName = Str(cluster, "tls-server-name"),
			CaPem = DataOrFile(cluster, "certificate-authority-data", "certificate-authority"),
			ClientCertPem = DataOrFile(user, "client-certificate-data", "client-certificate"),
			ClientKeyPem = DataOrFile(user, "client-key-data", "client-key"),
			Token = Str(user, "token"),
			TokenFile = Str(user, "tokenFile") is { } tf ? FullPath(tf) : null,
			BasicUser = Str(user, "username"),
			BasicPassword = Str(user, "password"),
		};
		// Env entries without a name are dropped. A repeated name makes ToDictionary throw.
		if (user["exec"] is JsonObject exec)
			target.Exec = new ExecSpec
			{
				Command = Str(exec, "command") ?? throw new KubeException($"User \"{ctx.UserName}\": exec has no command."),
				Args = (exec["args"] as JsonArray)?.Select(a => a?.ToString() ?? "").ToList() ?? [],
				Env = (exec["env"] as JsonArray)?.OfType<JsonObject>().Where(e => Str(e, "name") is not null).ToDictionary(e => Str(e, "name")!, e => Str(e, "value") ?? "") ?? [],
				ApiVersion = Str(exec, "apiVersion") ?? "client.authentication.k8s.io/v1",
				InstallHint = Str(exec, "installHint"),
				BaseDirectory = System.IO.Path.GetDirectoryName(Path) ?? "",
			};
		return target;
	}

	// Accepts "192.168.8.171", "192.168.8.171:6443" and "https://192.168.8.171:6443/path"; the port defaults to 6443.
	public static Uri? ParseServer(string? text)
	{
		var s = (text ?? "").Trim();
		if (s.Length == 0) return null;
		if (!s.Contains("://", StringComparison.Ordinal)) s = "https://" + s;
		s = s.TrimEnd('/');
		if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || u.Scheme != "https" || u.Host.Length == 0) return null;
		// The port is found by a ':' after the scheme. A host ending in ']' is bare IPv6
		// ("[::1]"), whose colons are not a port. So "[::1]" gets 6443 and "[::1]:8443" keeps
		// 8443.
		var hasPort = s.IndexOf(':', s.IndexOf("://", StringComparison.Ordinal) + 3) >= 0 && !s.EndsWith(']');
		return hasPort ? new Uri(u.GetLeftPart(UriPartial.Authority)) : new UriBuilder(u.Scheme, u.Host, 6443).Uri;
	}

	/// <summary>Is this a loopback (our-machine) address?</summary>
	public static bool IsLoopback(string? server)
		=> Uri.TryCreate(server, UriKind.Absolute, out var u) && (u.IsLoopback || u.Host == "localhost");

	// The *-data keys hold the PEM text base64-encoded as one block; the bare keys name a file next to the kubeconfig.
	private string? DataOrFile(JsonObject o, string dataKey, string fileKey)
	{
		var data = Str(o, dataKey);
		// When both keys are present, the inline data wins over the file.
		if (data is { Length: > 0 })
		{
			try { return Encoding.UTF8.GetString(Convert.FromBase64String(data.Trim())); }
			catch (FormatException) { throw new KubeException($"\"{dataKey}\" in the kubeconfig isn't valid base64."); }
		}
		if (Str(o, fileKey) is { Length: > 0 } file)
		{
			var full = FullPath(file);
			try { return File.ReadAllText(full); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new KubeException($"Couldn't read {full} (named by \"{fileKey}\" in the kubeconfig): {ex.Message}"); }
		}
		return null;
	}

	private string FullPath(string file)
	{
		// Variables are expanded before the '~' check. A relative path joins the kubeconfig's
		// directory. For pasted text, Path has no directory, so it resolves against the working
		// directory.
		var p = Environment.ExpandEnvironmentVariables(file);
		if (p.StartsWith('~')) p = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), p[1..].TrimStart('/', '\\'));
		return System.IO.Path.IsPathRooted(p) ? p : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path) ?? "", p);
	}

	// {"clusters": [{ "name": ..., "cluster": {...} }]} -> the item objects; items that aren't maps are skipped.
	private static IEnumerable<JsonObject> Items(JsonObject o, string key) => o[key] is JsonArray a ? a.OfType<JsonObject>() : [];
	/// <summary>
	/// Only scalars are read: a number comes back as its text, and a map or list gives null.
	/// </summary>
	internal static string? Str(JsonObject? o, string key) => o?[key] is JsonValue v ? v.ToString() : null;
}

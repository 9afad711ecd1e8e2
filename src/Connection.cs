using System.Text.Json.Serialization;

namespace GaldeLio.Core;

[JsonConverter(typeof(ConnectionJsonConverter))]
public sealed class Connection
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    public ConnectionKind Kind { get; set; } = ConnectionKind.Ssh;
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string Username { get; set; } = "";
    public bool HasPassword { get; set; }
    public bool AutoLogin { get; set; } = true;
    public string IdentityFile { get; set; } = "";
    public string ExtraArgs { get; set; } = "";
    /// <summary>FTP: require TLS (FTPS) when true; plain FTP when false.</summary>
    public bool FtpUseTls { get; set; }
    public string RdpDomain { get; set; } = "";
    public bool RdpFullScreen { get; set; }
    /// <summary>When true, the local Remote Desktop app opens at RdpWidth × RdpHeight
    /// instead of RDP's own aspect-locked guess.</summary>
    public bool RdpFixedResolution { get; set; }
    public int RdpWidth { get; set; } = 1920;
    public int RdpHeight { get; set; } = 1080;
    /// <summary>Agent: resize the remote screen to fit the window when you connect.</summary>
    public bool AgentAutoResolution { get; set; } = true;
    /// <summary>Agent: cap the frames' height in pixels (null = full quality), for slow links.</summary>
    public int? AgentMaxHeight { get; set; }
    /// <summary>Agent: MAC address to wake the machine with (Enter-button shortcut).</summary>
    public string? AgentWakeMacAddress { get; set; }
    /// <summary>A Mac enrolled with the GaldeLio Agent.</summary>
    public bool IsMacAgent => Kind == ConnectionKind.Agent
        && (ExtraArgs.Equals("mac", StringComparison.OrdinalIgnoreCase) || ExtraArgs.Equals("mac,auto", StringComparison.OrdinalIgnoreCase));
    public bool RdpMultiMonitor { get; set; }
    public bool RdpShareClipboard { get; set; } = true;
    public bool RdpRedirectDrives { get; set; }
    public bool RdpExternal { get; set; }
    /// <summary>Open VNC in the external viewer window (embedded RemoteFrameBuffer is the default).</summary>
    public bool VncExternal { get; set; }
    /// <summary>Cloud: which management CLI this connection runs (Azure, AWS or Google Cloud).</summary>
    public CloudProvider CloudProvider { get; set; } = CloudProvider.Azure;
    /// <summary>Cloud: the AWS profile or Google Cloud configuration. Empty = the default.</summary>
    public string CloudAccount { get; set; } = "";
    /// <summary>Cloud: the AWS region or Google Cloud project.</summary>
    public string CloudScope { get; set; } = "";
    /// <summary>Web: extra root certificates as PEM text, for internal CAs, one certificate after another.</summary>
    public string WebTrustedCertificates { get; set; } = "";
    public string KubeServer { get; set; } = "";
    /// <summary>Kubernetes: the pod whose shell tab this is, once you pick one.</summary>
    public string KubePod { get; set; } = "";
    public string Notes { get; set; } = "";

    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrEmpty(Name))
            {
                return Name;
            }
            return Kind switch
            {
                ConnectionKind.CloudCli => CloudProviders.Label(CloudProvider) + " CLI",
                ConnectionKind.CloudShell => "Azure Cloud Shell",
                ConnectionKind.Kubernetes => ExtraArgs.Trim() is { Length: > 0 } context
                    ? context : "Kubernetes",
                _ => Host,
            };
        }
    }

    public string Target => string.IsNullOrEmpty(Username) ? Host : Username + "@" + Host;

    public string Summary => Kind switch
    {
        ConnectionKind.CloudCli =>
            CloudProviders.Label(CloudProvider) + " CLI · " + FirstNonEmpty(CloudScope, CloudAccount, "default"),
        ConnectionKind.CloudShell =>
            "Azure Cloud Shell · " + FirstNonEmpty(CloudAccount, "your tenant"),
        ConnectionKind.Web => "Web · " + Host,
        ConnectionKind.Kubernetes =>
            "Kubernetes · " + (ExtraArgs.Trim() is { Length: > 0 } context ? context : "current context")
            + (KubeServer.Trim() is { Length: > 0 } api ? " · " + api : "")
            + (Host.StartsWith("pasted:", StringComparison.Ordinal) ? " · pasted kubeconfig"
                : Host.Trim() is { Length: > 0 } file ? " · " + Path.GetFileName(file) : ""),
        ConnectionKind.IpScan => "IP Scan · " + Host
            + (ExtraArgs.Trim() is { Length: > 0 } ports && !ports.Equals("common", StringComparison.OrdinalIgnoreCase)
                ? " · ports " + ports : ""),
        ConnectionKind.Agent => "GaldeLio Agent · " + (ExtraArgs.StartsWith("mac", StringComparison.Ordinal) ? "Mac"
            : ExtraArgs.StartsWith("windows", StringComparison.Ordinal) ? "Windows" : "installed computer"),
        _ => ConnectionKinds.ShortLabel(Kind) + " · " + Target + (Port == Kind.DefaultPort() ? "" : $":{Port}"),
    };

    /// <summary>
    /// Throws when every value is empty. Each caller passes a non-empty literal last, so First
    /// always finds one.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.First(v => v.Length > 0);

    /// <summary>
    /// Shallow copy that also keeps the same Id. Every property is a string or a value type, so
    /// editing the copy leaves the original untouched.
    /// </summary>
    public Connection Clone() => (Connection)MemberwiseClone();

    /// <summary>
    /// Build a connection from text typed in quick-connect. Understands an optional leading kind, as in
    /// "ssh admin@10.0.0.5", a url like "sftp://host.example", or a bare host.
    /// </summary>
    public static Connection? ParseQuick(string text)
    {
        // Splits on spaces only; empty pieces are dropped, so blank text gives null.
        List<string> tokens = [.. text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)];
        if (tokens.Count == 0)
        {
            return null;
        }
        // A bare address with no instructions being a web address makes the obvious thing happen
        // (loads it) instead of ssh-ing to it.
        var bare = tokens.Count == 1 ? tokens[0] : null;
        if (bare is { } url
            && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
        {
            var web = ConnectionKinds.WebUrl(url);
            return web is null ? null : new Connection { Kind = ConnectionKind.Web, Host = web, Name = new Uri(web).Host, Port = 0 };
        }
        // "web" needs exactly one word after it; "web a b" falls through and is parsed as a host.
        if (tokens.Count == 2 && tokens[0].Equals("web", StringComparison.OrdinalIgnoreCase))
        {
            var web = ConnectionKinds.WebUrl(tokens[1]);
            return web is null ? null : new Connection { Kind = ConnectionKind.Web, Host = web, Name = new Uri(web).Host, Port = 0 };
        }
        Connection c = new();
        // Cloud CLIs need their provider, so they are not typed straight in; web, Kubernetes and IP Scan
        // get choosers too, so none of these are typed in directly.
        if (tokens.Count > 1
            && ConnectionKinds.FromKey(tokens[0]) is { } typed && !typed.IsCloud() && typed is not (ConnectionKind.Web or ConnectionKind.Kubernetes or ConnectionKind.IpScan or ConnectionKind.Agent))
        {
            c.Kind = typed;
            tokens.RemoveAt(0);
        }
        // Remaining words are joined with no space: "admin@ host" becomes "admin@host".
        string rest = string.Concat(tokens);
        int scheme = rest.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            // A scheme of an allowed kind overrides any leading kind word. Any other scheme is
            // stripped and the kind stays as it was.
            if (ConnectionKinds.FromKey(rest[..scheme]) is { } wordKind && !wordKind.IsCloud() && wordKind is not (ConnectionKind.Web or ConnectionKind.Kubernetes or ConnectionKind.IpScan or ConnectionKind.Agent))
            {
                c.Kind = wordKind;
            }
            rest = rest[(scheme + 3)..];
        }
        // The last '@' splits user from host, so "a@b@host" gives user "a@b".
        int at = rest.LastIndexOf('@');
        if (at >= 0)
        {
            c.Username = rest[..at];
            rest = rest[(at + 1)..];
        }
        c.Port = c.Kind.DefaultPort();
        // A bracketed IPv6 host: "[::1]:2222" gives host "::1" and port 2222. Without ']' the text
        // is rejected; a missing or bad port keeps the default.
        if (rest.StartsWith('['))
        {
            int close = rest.IndexOf(']');
            if (close < 0)
            {
                return null;
            }
            if (rest.Length > close + 2 && rest[close + 1] == ':' && int.TryParse(rest[(close + 2)..], out int bracketPort))
            {
                c.Port = bracketPort;
            }
            rest = rest[1..close];
        }
        else if (rest.Count(ch => ch == ':') == 1)
        {
            int colon = rest.IndexOf(':');
            if (int.TryParse(rest[(colon + 1)..], out int port))
            {
                c.Port = port;
                rest = rest[..colon];
            }
        }
        c.Host = rest;
        // Text such as "admin@" leaves no host and is rejected.
        if (c.Host.Length == 0)
        {
            return null;
        }
        c.Name = c.Host;
        return c;
    }
}

/*
 * Describes connection kinds: lowercase keys and parsing, long and short labels, default ports,
 * and whether a kind runs in a terminal or opens in an embedded tab. WebUrl turns a hand-typed
 * address into an absolute http or https URL. Connection.ParseQuick combines FromKey, IsCloud,
 * DefaultPort and WebUrl to pick a kind, port and web address from quick-connect text.
 */
namespace GaldeLio.Core;

public static class ConnectionKinds
{
    /// <summary>
    /// KubeShell and Agent are not in this list, though Label and ShortLabel name both.
    /// </summary>
    public static readonly ConnectionKind[] All =
    [
        ConnectionKind.Ssh, ConnectionKind.Linux, ConnectionKind.Sftp, ConnectionKind.Ftp, ConnectionKind.Telnet,
        ConnectionKind.Rdp, ConnectionKind.Vnc, ConnectionKind.CloudCli, ConnectionKind.CloudShell, ConnectionKind.Web,
        ConnectionKind.Kubernetes, ConnectionKind.IpScan,
    ];

    public static bool IsCloud(this ConnectionKind k) =>
        k is ConnectionKind.CloudCli or ConnectionKind.CloudShell;

    /// <summary>
    /// FromKey reads this key back for the kinds it lists. It also accepts "k8s" for Kubernetes. It
    /// has no entry for KubeShell, so that key gives null.
    /// </summary>
    public static string Key(this ConnectionKind k) => k.ToString().ToLowerInvariant();

    public static ConnectionKind? FromKey(string? word) => word?.ToLowerInvariant() switch
    {
        "ssh" => ConnectionKind.Ssh,
        "linux" => ConnectionKind.Linux,
        "sftp" => ConnectionKind.Sftp,
        "ftp" => ConnectionKind.Ftp,
        "telnet" => ConnectionKind.Telnet,
        "rdp" => ConnectionKind.Rdp,
        "vnc" => ConnectionKind.Vnc,
        "cloudcli" => ConnectionKind.CloudCli,
        "cloudshell" => ConnectionKind.CloudShell,
        "web" => ConnectionKind.Web,
        "ipscan" => ConnectionKind.IpScan,
        "k8s" or "kubernetes" => ConnectionKind.Kubernetes,
        "agent" => ConnectionKind.Agent,
        _ => null,
    };

    public static string Label(this ConnectionKind k) => k switch
    {
        ConnectionKind.Ssh => "SSH",
        ConnectionKind.Linux => "Brarorix SSH (GUI)",
        ConnectionKind.Sftp => "SFTP",
        ConnectionKind.Ftp => "FTP",
        ConnectionKind.Telnet => "Telnet",
        ConnectionKind.Rdp => "Remote Desktop (RDP)",
        ConnectionKind.Vnc => "VNC",
        ConnectionKind.CloudCli => "Cloud CLI (Azure, AWS, Google Cloud)",
        ConnectionKind.CloudShell => "Azure Cloud Shell",
        ConnectionKind.Web => "Web page (URL or IP address)",
        ConnectionKind.IpScan => "IP Scan (find the devices on a network)",
        ConnectionKind.Kubernetes => "Kubernetes cluster (kubeconfig)",
        ConnectionKind.KubeShell => "Kubernetes pod shell",
        ConnectionKind.Agent => "Computer with the GaldeLio Agent",
        _ => k.ToString(),
    };

    /// <summary>
    /// Only the kinds listed get shorter text; the rest reuse Label. For example, SFTP and VNC are
    /// unchanged, and Linux repeats its long label.
    /// </summary>
    public static string ShortLabel(this ConnectionKind k) => k switch
    {
        ConnectionKind.Rdp => "RDP",
        ConnectionKind.Linux => "Brarorix SSH (GUI)",
        ConnectionKind.CloudCli => "Cloud CLI",
        ConnectionKind.Web => "Web",
        ConnectionKind.IpScan => "IP Scan",
        ConnectionKind.Kubernetes => "Kubernetes",
        ConnectionKind.Agent => "GaldeLio Agent",
        _ => Label(k),
    };

    /// <summary>
    /// Kinds without a fixed port, such as cloud, web, Kubernetes, IP scan and agent, give 0.
    /// Connection.Summary leaves off the ":port" suffix when Port equals this value.
    /// </summary>
    public static int DefaultPort(this ConnectionKind k) => k switch
    {
        ConnectionKind.Ssh or ConnectionKind.Linux or ConnectionKind.Sftp => 22,
        ConnectionKind.Ftp => 21,
        ConnectionKind.Telnet => 23,
        ConnectionKind.Rdp => 3389,
        ConnectionKind.Vnc => 5900,
        _ => 0,
    };

    /// <summary>
    /// Linux, RDP, VNC, Web, Kubernetes, IP scan and Agent are not terminal kinds.
    /// </summary>
    public static bool UsesTerminal(this ConnectionKind k) => k is
        ConnectionKind.Ssh or ConnectionKind.Sftp or ConnectionKind.Telnet
        or ConnectionKind.CloudCli or ConnectionKind.CloudShell
        or ConnectionKind.KubeShell;

    /// <summary>What to load for a URL typed by hand: "example.com" becomes https://example.com/.</summary>
    public static string? WebUrl(string? text)
    {
        // Null and all-whitespace input both end up empty and give null.
        var value = (text ?? "").Trim();
        if (value.Length == 0)
        {
            return null;
        }
        if (!value.Contains("://", StringComparison.Ordinal))
        {
            value = "https://" + value;
        }
        // The result is non-null only when the value parses as absolute, its scheme is http or
        // https, and it has a non-empty host.
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            && uri.Scheme is "http" or "https" && uri.Host.Length > 0 ? uri.AbsoluteUri : null;
    }

    /// <summary>Whether this connection opens an embedded tab (otherwise it launches a window).</summary>
    public static bool OpensInApp(this ConnectionKind k, Connection c) =>
        !(k == ConnectionKind.Vnc && c.VncExternal) && !(k == ConnectionKind.Rdp && c.RdpExternal);
}

/*
 * Builds OpenSSH command lines for a connection, using the ssh and sftp executables in the Windows
 * system OpenSSH folder. Arguments ends every list with "--" and the target. ResolveArguments
 * prefixes "-G" so ssh prints its resolved settings, which ParseResolvedTarget reduces to a
 * lowercase user@host. FallbackTarget builds the same form from the connection and a local user
 * name. SftpCompatible filters free-form extra ssh arguments down to those passed on to sftp.
 */
namespace GaldeLio.Core;

public static class SshCommand
{
    public static string OpenSshDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH");

    public static string SshExe => Path.Combine(OpenSshDirectory, "ssh.exe");

    public static string SftpExe => Path.Combine(OpenSshDirectory, "sftp.exe");

    public static List<string> Arguments(Connection c, bool sftp)
    {
        List<string> args = ["-o", "ServerAliveInterval=30"];
        if (c.IdentityFile.Length > 0)
        {
            args.AddRange(["-i", ExpandKeyPath(c.IdentityFile)]);
        }
        // sftp takes the port as capital -P and ssh as lowercase -p. Port 22 adds nothing.
        if (c.Port != 22)
        {
            args.AddRange([sftp ? "-P" : "-p", c.Port.ToString()]);
        }
        args.AddRange(sftp ? SftpCompatible(c.ExtraArgs) : CommandLine.Split(c.ExtraArgs));
        // "--" ends option parsing, so a target starting with '-' is not read as an option.
        args.AddRange(["--", c.Target]);
        return args;
    }

    public static List<string> ResolveArguments(Connection c)
    {
        var arguments = Arguments(c, false);
        return ["-G", .. arguments];
    }

    public static string? ParseResolvedTarget(string sshGOutput)
    {
        string? user = null, host = null;
        foreach (var line in sshGOutput.Split('\n'))
        {
            var trimmed = line.TrimEnd('\r');
            var space = trimmed.IndexOf(' ');
            if (space > 0)
            {
                var key = trimmed[..space];
                var value = trimmed[(space + 1)..].Trim();
                // ssh -G prints "key value" lines; only the first user line and the first hostname
                // line count.
                if (key == "user" && user is null)
                {
                    user = value;
                }
                else if (key == "hostname" && host is null)
                {
                    host = value;
                }
            }
        }
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(host))
        {
            return null;
        }
        return ((user.Length > 30 ? user[..30] : user) + "@" + (host.Length > 128 ? host[..128] : host)).ToLowerInvariant();
    }

    public static string FallbackTarget(Connection c, string localUser) =>
        ((c.Username.Length > 0 ? c.Username : localUser) + "@" + c.Host).ToLowerInvariant();

    public static List<string> SftpCompatible(string extraArgs)
    {
        var tokens = CommandLine.Split(extraArgs);
        List<string> args = [];
        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            if (token.Length < 2 || token[0] != '-' || token == "--") { continue; }
            var code = token[1];
            // These letters take a value, either attached ("-p2222") or as the next token. The
            // value is consumed even when the option is dropped, so it is never read as a flag.
            // Only -o, -J, -F, -c and -i pass through, and -l is rewritten as "-o User=value".
            if ("BbcDEeFIiJLlmOoPpQRSWw".Contains(code))
            {
                var value = token.Length > 2 ? token[2..] : (i + 1 < tokens.Count ? tokens[++i] : null);
                if (value is null) { continue; }
                if ("oJFci".Contains(code))
                {
                    args.AddRange([$"-{code}", value]);
                }
                else if (code == 'l')
                {
                    args.AddRange(["-o", "User=" + value]);
                }
            }
            else
            {
                // Any other option token is treated as bundled flags, and only 4, 6 and C survive.
                // For example, "-4vC" becomes "-4C", and "-v" alone is dropped.
                var flags = new string(token[1..].Where(ch => "46C".Contains(ch)).ToArray());
                if (flags.Length > 0)
                {
                    args.Add("-" + flags);
                }
            }
        }
        return args;
    }

    public static string ExpandKeyPath(string path) => ExpandHome(Environment.ExpandEnvironmentVariables(path));

    public static string ExpandHome(string path)
    {
        // Only a "~/" or "~\" prefix expands; "~" alone or "~name" comes back unchanged.
        if (!path.StartsWith("~/") && !path.StartsWith(@"~\"))
        {
            return path;
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..]);
    }

    public static bool SupportsAskPass(string versionText)
    {
        var index = versionText.IndexOf("OpenSSH_", StringComparison.Ordinal);
        if (index < 0)
        {
            return false;
        }
        // Adding 8 skips "OpenSSH_", and the 12 characters of a following "for_Windows_" are
        // skipped too.
        var version = versionText[(index + 8)..];
        if (version.StartsWith("for_Windows_"))
        {
            version = version[12..];
        }
        // For example, "OpenSSH_for_Windows_9.5p1" leaves "9.5p1", which splits into 9, 5 and 1
        // and passes, while "8.1p1" fails the minor check.
        var parts = version.Split(['.', 'p', ',', ' ']);
        return parts.Length >= 2 && int.TryParse(parts[0], out var major) && int.TryParse(parts[1], out var minor)
            && (major > 8 || (major == 8 && minor >= 4));
    }
}

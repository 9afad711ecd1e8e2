using System.Text.RegularExpressions;

namespace GaldeLio.Core;

/// <summary>A ssh/SFTP failure worth showing the user instead of a bare exit code. Carries a message.</summary>
public sealed class BackendException : Exception
{
    public BackendException(string message) : base(message) { }
}

/// What to feed a freshly started connection.
public static partial class LoginRules
{
    /// Tail ends with a password prompt, and it is not sudo's.
    public static bool IsPasswordPrompt(string tail, string username)
    {
        // Only the last line is checked for sudo. A sudo prompt on an earlier line does not veto a
        // later password prompt.
        var line = tail[(tail.LastIndexOf('\n') + 1)..];
        if (line.Contains("[sudo]") || line.Contains("sudo password")) return false;
        // The comparisons are case-sensitive and the username is lowercased, so the tail must
        // already be lowercase.
        return tail.EndsWith("password:") || tail.EndsWith("passphrase:")
            || tail.EndsWith("password for " + username.ToLowerInvariant() + ":")
            || LoosePasswordPrompt().IsMatch(tail);
    }

    /// <summary>
    /// Allows up to 40 characters on the same line before the final colon, as in "password for
    /// deploy@db1:".
    /// </summary>
    [GeneratedRegex(@"password[^\n]{0,40}:$")]
    private static partial Regex LoosePasswordPrompt();

    /// Tail ends with the ssh client's own password prompt for exactly this target:
    /// "target's password:" or "(target) password:".
    public static bool IsSshClientPasswordPrompt(string tail, string target)
    {
        if (target.Length == 0) return false;
        var t = Regex.Escape(target.ToLowerInvariant());
        // The target must follow the start, whitespace or an ANSI escape sequence, so "xroot@h's
        // password:" does not match target "root@h".
        return Regex.IsMatch(tail, $@"(?:^|\s|\x1b\[[0-9;?]*[A-Za-z])(?:{t}'s password:|\({t}\) password:)$");
    }

    /// True when the prompt asks for the login password of exactly this target.
    public static bool IsLoginPromptFor(string prompt, string target)
    {
        if (string.IsNullOrEmpty(target)) return false;
        var line = prompt.Trim().ToLowerInvariant();
        var name = target.ToLowerInvariant();
        if (line == name + "'s password:") return true;
        // the ssh client prefixes the account name: "(root@spine-1) Password:"
        return line.StartsWith("(" + name + ") ", StringComparison.Ordinal)
            && line.Contains("password") && !line.Contains("passphrase") && !line.Contains("sudo");
    }

    /// What a prompt is asking, from its text. sudo's, passphrase and password-less ones are "Other".
    public static PromptKind Classify(string prompt)
    {
        var p = prompt.ToLowerInvariant();
        // Host-key questions are checked first, so a host-key prompt that also mentions a password
        // is still HostKey.
        if (p.Contains("(yes/no") || p.Contains("continue connecting")) return PromptKind.HostKey;
        if (p.Contains("password") && !p.Contains("passphrase") && !p.Contains("sudo")) return PromptKind.LoginPassword;
        return PromptKind.Other;
    }
}

/// Steps a terminal's output is fed, one step at a time, within 30 seconds of the start. Each
/// credential is typed at most once — a password that was wrong gets asked again, and a second
/// round of the same credentials is how an account gets locked out.
public sealed class LoginWatcher
{
    private readonly Connection _c;
    private readonly Func<DateTime> _now;
    private readonly DateTime _started;
    private readonly string? _sshTarget;
    private bool _userSent;
    private bool _passwordSent;
    private string _recent = "";

    /// <summary>
    /// The clock can be injected so the 30-second window can be controlled.
    /// </summary>
    public LoginWatcher(Connection c, string? sshTarget = null, Func<DateTime>? now = null)
        { _c = c; _sshTarget = sshTarget; _now = now ?? (() => DateTime.UtcNow); _started = _now(); }

    public enum Step { None, TypeUsername, TypePassword }

    public Step Feed(string text)
    {
        // Over SSH the username is never marked as sent, so watching continues until the 30
        // seconds run out. The password flag still stops a second password.
        if (!_c.AutoLogin || (_passwordSent && _userSent)
            || _now() - _started >= TimeSpan.FromSeconds(30)) return Step.None;
        _recent += text;
        // Keeps the last 300 characters so a prompt split across chunks still matches.
        if (_recent.Length > 300) _recent = _recent[^300..];
        var window = _recent.ToLowerInvariant().Trim(' ', '\t');

        if (_c.Kind == ConnectionKind.Telnet && !_userSent && _c.Username.Length > 0
            && (window.EndsWith("login:") || window.EndsWith("username:") || window.EndsWith("user name:")))
        {
            _userSent = true;
            // Clearing the buffer means only output after the typed credential can match next.
            _recent = "";
            return Step.TypeUsername;
        }
        if (!_passwordSent && _c.HasPassword)
        {
            // With an ssh target, only the ssh client's own prompt for that target counts.
            var asks = _sshTarget != null
                ? LoginRules.IsSshClientPasswordPrompt(window, _sshTarget)
                : LoginRules.IsPasswordPrompt(window, _c.Username);
            if (asks)
            {
                _passwordSent = true;
                _recent = "";
                return Step.TypePassword;
            }
        }
        return Step.None;
    }
}

/*
 * Tests LoginWatcher, which reads terminal output chunk by chunk and decides when to type the
 * saved username or password. Also tests the LoginRules prompt checks and the MultiExec filter
 * that picks which sessions receive broadcast typing.
 */
using GaldeLio.Core;

namespace GaldeLio.Core.Tests;

public class LoginTests
{
    [Fact]
    public void TelnetTypesUserThenPasswordOnce()
    {
        var watcher = new LoginWatcher(new Connection { Kind = ConnectionKind.Telnet, Username = "admin", HasPassword = true });
        Assert.Equal(LoginWatcher.Step.None, watcher.Feed("Welcome\r\n"));
        // Output arrives in chunks, so the watcher keeps earlier text: the login prompt is only
        // complete once the next feed arrives.
        Assert.Equal(LoginWatcher.Step.None, watcher.Feed("switch1 log"));
        Assert.Equal(LoginWatcher.Step.TypeUsername, watcher.Feed("in: "));
        Assert.Equal(LoginWatcher.Step.TypePassword, watcher.Feed("\r\nPassword: "));
        // Each value is typed once per session, so after a failed login the later prompts are left
        // to the user.
        Assert.Equal(LoginWatcher.Step.None, watcher.Feed("Login incorrect\r\nlogin: "));
        Assert.Equal(LoginWatcher.Step.None, watcher.Feed("Password: "));
    }

    [Fact]
    public void OverSshOnlyTheTargetsOwnPromptCounts()
    {
        // Over SSH the watcher is given the target's user@host and reacts only to that target's
        // own password prompt.
        var watcher = new LoginWatcher(new Connection { Username = "root", HasPassword = true }, "root@h");
        Assert.Equal(LoginWatcher.Step.None, watcher.Feed("Password: "));
        // A prompt for a different user that merely ends with the same text is ignored, while
        // escape sequences before the real prompt are tolerated.
        Assert.Equal(LoginWatcher.Step.None, watcher.Feed("\nxroot@h's password: "));
        Assert.Equal(LoginWatcher.Step.TypePassword, watcher.Feed("\n\x1b[0mroot@h's password: "));
        Assert.Equal(LoginWatcher.Step.None, watcher.Feed("\nroot@h's password: "));
    }

    [Fact]
    public void NothingIsTypedLateOrWithAutoLoginOff()
    {
        var now = new DateTime(2026, 1, 1);
        // The clock is injected, so a prompt that appears too long after the watcher was created
        // goes unanswered.
        var late = new LoginWatcher(new Connection { HasPassword = true }, now: () => now);
        now = now.AddSeconds(30);
        Assert.Equal(LoginWatcher.Step.None, late.Feed("Password:"));
        // With AutoLogin off, or with no saved password, nothing is typed either.
        var off = new LoginWatcher(new Connection { HasPassword = true, AutoLogin = false });
        Assert.Equal(LoginWatcher.Step.None, off.Feed("Password:"));
        var noPassword = new LoginWatcher(new Connection());
        Assert.Equal(LoginWatcher.Step.None, noPassword.Feed("Password:"));
    }

    [Fact]
    public void PromptRules()
    {
        // A sudo prompt on its own is not a login prompt, but a plain password prompt that follows
        // it is.
        Assert.False(LoginRules.IsPasswordPrompt("[sudo] password for admin:", "admin"));
        Assert.True(LoginRules.IsPasswordPrompt("[sudo] password for admin:\nwrong\npassword:", "admin"));
        Assert.True(LoginRules.IsPasswordPrompt("password for deploy@db1:", "x"));
        // Classify separates host-key questions, key passphrases and sudo prompts from a login
        // password, even when the word password appears.
        Assert.Equal(PromptKind.HostKey, LoginRules.Classify("Are you sure you want to continue connecting (yes/no/[fingerprint])? Password"));
        Assert.Equal(PromptKind.LoginPassword, LoginRules.Classify("root@h's Password:"));
        Assert.Equal(PromptKind.Other, LoginRules.Classify("Enter passphrase for key '/root/.ssh/id': password"));
        Assert.Equal(PromptKind.Other, LoginRules.Classify("[sudo] password for root:"));
        // IsLoginPromptFor matches user@host case-insensitively in both prompt styles, and an
        // empty target matches nothing.
        Assert.True(LoginRules.IsLoginPromptFor(" (Root@Spine-1) Password: ", "root@spine-1"));
        Assert.True(LoginRules.IsLoginPromptFor("root@h's password:", "ROOT@H"));
        Assert.False(LoginRules.IsLoginPromptFor("(root@h) passphrase password:", "root@h"));
        Assert.False(LoginRules.IsLoginPromptFor("admin@h's password:", "root@h"));
        Assert.False(LoginRules.IsLoginPromptFor("password:", ""));
    }
}

public class MultiExecTests
{
    /// <summary>
    /// Being a record, Session has value equality, so the expected target lists can be compared
    /// directly.
    /// </summary>
    private sealed record Session(string Name, bool HasTerminal = true, bool ReceivesBroadcast = true, bool IsAlive = true) : IBroadcastTarget;

    [Fact]
    public void TypingReachesLiveBroadcastSessionsAndTheSource()
    {
        Session a = new("a"), dead = new("dead", IsAlive: false), muted = new("muted", ReceivesBroadcast: false),
            web = new("web", HasTerminal: false), source = new("source", ReceivesBroadcast: false);
        // Dead sessions, muted sessions and sessions without a terminal are skipped. The source is
        // still included, after the others, even though it does not receive broadcast.
        Assert.Equal([a, source], MultiExec.Targets([dead, a, muted, web], source));
        Session listed = new("listed");
        // A source that is already in the list appears only once, in its listed position.
        Assert.Equal([listed, a], MultiExec.Targets([listed, a], listed));
    }
}

/*
 * Checks how ssh and sftp command lines are built and parsed. This covers quoting that survives a
 * round trip through joining and splitting, the flags each tool gets from a saved connection, the
 * filtering of extra arguments down to what sftp accepts, the reading of a resolved user@host from
 * ssh -G output, the ssh version needed for askpass, and the environment variables handed to
 * askpass.
 */
using GaldeLio.Core;

namespace GaldeLio.Core.Tests;

public class SshCommandTests
{
    /// <summary>
    /// A leading "~" in an identity file path is expanded against the user's profile folder, which
    /// is why the expected values are built from Home.
    /// </summary>
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    [Fact]
    public void ArgumentsSurviveJoiningAndSplitting()
    {
        List<string> args = ["-i", @"C:\My Keys\id", "", "-o", "ProxyCommand=ssh -W %h:%p jump", "plain"];
        var line = CommandLine.Join("ssh", args);
        Assert.Equal(@"ssh -i ""C:\My Keys\id"" """" -o ""ProxyCommand=ssh -W %h:%p jump"" plain", line);
        Assert.Equal(["ssh", .. args], CommandLine.Split(line));
        // Split accepts single quotes, tabs, quotes inside a word (d"e f" gives "de f") and an
        // unterminated quote that runs to the end of the text.
        Assert.Equal(["a", "", "b c", "de f", "g h"], CommandLine.Split("a \"\" 'b c'\t d\"e f\" 'g h"));
        // Backslashes are doubled only where they come before a quote, and that includes the
        // closing quote that Quote adds after a trailing backslash.
        Assert.Equal(@"""a\\\""b""", CommandLine.Quote(@"a\""b"));
        Assert.Equal(@"""C:\a b\\""", CommandLine.Quote(@"C:\a b\"));
    }

    [Fact]
    public void SshAndSftpGetTheirOwnFlags()
    {
        var c = new Connection { Host = "h", Username = "admin", Port = 2222, IdentityFile = "~/.ssh/id", ExtraArgs = "-J jump -v -o 'ProxyJump=x y'" };
        // ssh takes the port as -p and sftp as -P. -v is dropped for sftp. "--" always comes
        // before the target, so a host such as "-h" cannot be read as an option.
        Assert.Equal(["-o", "ServerAliveInterval=30", "-i", Path.Combine(Home, ".ssh/id"), "-p", "2222", "-J", "jump", "-v", "-o", "ProxyJump=x y", "--", "admin@h"],
            SshCommand.Arguments(c, false));
        Assert.Equal(["-o", "ServerAliveInterval=30", "-i", Path.Combine(Home, ".ssh/id"), "-P", "2222", "-J", "jump", "-o", "ProxyJump=x y", "--", "admin@h"],
            SshCommand.Arguments(c, true));
        Assert.Equal(["-G", "-o", "ServerAliveInterval=30", "--", "-h"], SshCommand.ResolveArguments(new Connection { Host = "-h" }));
        // -l becomes -o User=bob. The port, -v, -L with its value, stray words and a trailing -i
        // with no value are dropped. "-Fcfg" is split into -F cfg.
        Assert.Equal(["-o", "User=bob", "-4C", "-F", "cfg"], SshCommand.SftpCompatible("-l bob -p2222 -4vC -L 8080:x:80 stray -- -Fcfg -i"));
    }

    [Fact]
    public void ResolvedTargetsAndFallbacks()
    {
        // The first user and hostname lines win, and both are lower-cased. Lines with leading
        // spaces are not recognised, so the next input yields null.
        Assert.Equal("admin@db.example", SshCommand.ParseResolvedTarget("port 22\r\nuser Admin\r\nhostname DB.example\r\nuser other\r\n"));
        Assert.Null(SshCommand.ParseResolvedTarget("hostname h\n user x\n"));
        // A user name longer than 30 characters is cut to 30.
        Assert.Equal(new string('u', 30) + "@h", SshCommand.ParseResolvedTarget($"user {new string('u', 40)}\nhostname h"));
        // Without a saved username the local name is used, and both parts are lower-cased.
        Assert.Equal("me@host", SshCommand.FallbackTarget(new Connection { Host = "HOST" }, "Me"));
        Assert.Equal("root@host", SshCommand.FallbackTarget(new Connection { Host = "host", Username = "root" }, "me"));
    }

    [Theory]
    [InlineData("OpenSSH_for_Windows_8.6p1, LibreSSL 3.4.3", true)]
    [InlineData("OpenSSH_9.2p1 Debian-2+deb12u3, OpenSSL 3.0.15", true)]
    [InlineData("OpenSSH_8.4p1", true)]
    [InlineData("OpenSSH_7.7p1", false)]
    [InlineData("ssh: command not found", false)]
    public void AskPassNeedsOpenSsh84(string version, bool supported) => Assert.Equal(supported, SshCommand.SupportsAskPass(version));

    [Fact]
    public void AskPassEnvironmentNamesTheConnectionAndMode()
    {
        var id = Guid.NewGuid();
        var env = AskPassEnvironment.For(id, "/opt/askpass", false, "root@h");
        Assert.Equal("/opt/askpass", env["SSH_ASKPASS"]);
        Assert.Equal("force", env["SSH_ASKPASS_REQUIRE"]);
        Assert.Equal(id.ToString(), env[AskPassEnvironment.ConnectionVariable]);
        Assert.Equal("batch", env[AskPassEnvironment.ModeVariable]);
        Assert.Equal("root@h", env[AskPassEnvironment.TargetVariable]);
        // The mode is "batch" when the interactive flag is false and "interactive" when it is
        // true.
        Assert.Equal("interactive", AskPassEnvironment.For(id, "x", true, "t")[AskPassEnvironment.ModeVariable]);
    }
}

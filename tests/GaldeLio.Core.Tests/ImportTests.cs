/*
 * Checks the importers that turn an ssh config file or an .rdg server list into connections, how
 * ConnectionStore.Import counts them, and RdpFile.Contents, which writes a connection's settings
 * as .rdp lines.
 */
using GaldeLio.Core;

namespace GaldeLio.Core.Tests;

public sealed class ImportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("galdelio-import").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SshConfigHostsBecomeConnections()
    {
        var path = Path.Combine(_dir, "config");
        // The sample has a global User before any Host, two names on one Host line, key=value, a
        // quoted value, wildcard and negated patterns, a Match block and a bad port.
        File.WriteAllText(path, """
            User nobody-at-all
            Host web1 web2
              HostName 10.0.0.1
              User admin
              Port=2222
              IdentityFile "~/.ssh/id_web"
            Host *.internal !bad
              User wildcard
            Match host web1
              User matched
            Host db
              Port abc
            """);
        var found = Importers.SshConfig(path);
        // Only literal host names become connections; the pattern line yields none.
        Assert.Equal(["web1", "web2", "db"], found.Select(c => c.Host));
        // A Host block's settings apply to each of its names, and HostName goes into Notes, not
        // Host.
        Assert.All(found.Take(2), c => Assert.Equal(("admin", 2222, "~/.ssh/id_web", "HostName 10.0.0.1 (from ssh config)"), (c.Username, c.Port, c.IdentityFile, c.Notes)));
        // db takes neither the global User nor the Match one, and the unreadable port falls back
        // to 22.
        Assert.Equal(("", 22), (found[2].Username, found[2].Port));

        var store = new ConnectionStore(Path.Combine(_dir, "connections.json"));
        Assert.Equal((3, 0, 0), store.Import(found, _ => false));
        // A second import of the same file skips all three because equal entries already exist.
        Assert.Equal((0, 0, 3), store.Import(Importers.SshConfig(path), _ => false));
    }

    [Fact]
    public void RdcManServersKeepGroupsPortsAndLogons()
    {
        var path = Path.Combine(_dir, "servers.rdg");
        File.WriteAllText(path, """
            <RDCMan><file><properties><name>file</name></properties>
              <group><properties><name>Prod</name></properties>
                <group><properties><name>Web</name></properties>
                  <server><properties><name>srv01:3390</name><displayName>Web one</displayName></properties>
                    <logonCredentials><userName>admin</userName><domain>CORP</domain></logonCredentials></server>
                </group>
              </group>
              <server><name>lonely</name></server>
            </file></RDCMan>
            """);
        var found = Importers.RdcMan(path);
        var web = found[0];
        // Nested group names join with ' / ', a :port suffix on the name becomes Port, displayName
        // becomes Name, and the logon user and domain are kept.
        Assert.Equal((ConnectionKind.Rdp, "srv01", 3390, "Web one", "admin", "CORP", "Prod / Web"),
            (web.Kind, web.Host, web.Port, web.Name, web.Username, web.RdpDomain, web.Group));
        // A server outside any group gets the fallback group shown here and RDP's default port
        // 3389.
        Assert.Equal(("lonely", 3389, "RDCMan"), (found[1].Host, found[1].Port, found[1].Group));
        var store = new ConnectionStore(Path.Combine(_dir, "connections.json"));
        Assert.Equal((2, 0, 0), store.Import(found, _ => false));
        Assert.Equal(["Prod / Web", "RDCMan"], store.Groups);
    }

    [Fact]
    public void RdpFileHasTheConnectionsSettings()
    {
        var text = RdpFile.Contents(new Connection { Host = "srv", Port = 3390, Username = "admin", RdpDomain = "CORP", RdpRedirectDrives = true, RdpFullScreen = true });
        Assert.EndsWith("\r\n", text);
        // Every line ends in CRLF: with all CRLF pairs removed, no bare LF is left.
        Assert.DoesNotContain("\n", text.Replace("\r\n", ""));
        var lines = text.Split("\r\n");
        Assert.Contains("full address:s:srv:3390", lines);
        // The domain and user are joined with a backslash.
        Assert.Contains(@"username:s:CORP\admin", lines);
        Assert.Contains("screen mode id:i:2", lines);
        Assert.Contains("drivestoredirect:s:*", lines);
        var bare = RdpFile.Contents(new Connection { Host = "srv", Port = 3389 });
        // With no user and no drive redirection, those lines are left out entirely.
        Assert.DoesNotContain("username:", bare);
        Assert.DoesNotContain("drivestoredirect", bare);
    }
}

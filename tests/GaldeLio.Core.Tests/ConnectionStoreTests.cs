/*
 * Exercises ConnectionStore, which keeps the connection list in one JSON file, writes it on each
 * change and raises Changed. A second ConnectionStore opened on the same path checks what really
 * reached disk. Cases cover the field round-trip, an unreadable file, change counting, natural
 * sorting and filtering, and the bulk paths Import, Merge and ReplaceFromSync.
 */
using System.Text.Json;
using GaldeLio.Core;

namespace GaldeLio.Core.Tests;

public sealed class ConnectionStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("galdelio-store").FullName;
    private string FilePath => Path.Combine(_dir, "connections.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SavedListReadsBackWithEveryField()
    {
        var ssh = new Connection
        {
            Name = "web", Group = "Prod", Host = "10.0.0.1", Port = 2222, Username = "admin", HasPassword = true, AutoLogin = false,
            IdentityFile = "~/.ssh/id", ExtraArgs = "-v", FtpUseTls = true, RdpDomain = "CORP", RdpFullScreen = true,
            RdpFixedResolution = true, RdpWidth = 1280, RdpHeight = 720, RdpMultiMonitor = true, RdpShareClipboard = false,
            RdpRedirectDrives = true, RdpExternal = true, Notes = "note",
        };
        var linux = new Connection { Kind = ConnectionKind.Linux, Host = "l1" };
        var mac = new Connection { Kind = ConnectionKind.Agent, ExtraArgs = "mac", AgentAutoResolution = false, AgentMaxHeight = 720, AgentWakeMacAddress = "aa-bb-cc-dd-ee-ff" };
        var cloud = new Connection { Kind = ConnectionKind.CloudCli, CloudProvider = CloudProvider.Aws, CloudAccount = "p", CloudScope = "eu-west-1" };
        var kube = new Connection { Kind = ConnectionKind.Kubernetes, KubeServer = "https://k:6443" };
        var vnc = new Connection { Kind = ConnectionKind.Vnc, VncExternal = true, WebTrustedCertificates = "PEM" };
        // No Kind is set, but fields of other kinds are filled; they come back as defaults, so the
        // store keeps only what the kind uses, and this entry is left out of the exact comparison
        // below.
        var stray = new Connection { Host = "s", CloudProvider = CloudProvider.Gcp, CloudScope = "x", KubeServer = "y", VncExternal = true };

        var store = new ConnectionStore(FilePath);
        foreach (var c in new[] { ssh, linux, mac, cloud, kube, vnc, stray }) store.Upsert(c);
        var text = File.ReadAllText(FilePath);
        var back = new ConnectionStore(FilePath).Connections;

        Assert.Null(store.Problem);
        foreach (var c in new[] { ssh, linux, mac, cloud, kube, vnc })
            Assert.Equal(JsonSerializer.Serialize(c), JsonSerializer.Serialize(back.Single(b => b.Id == c.Id)));
        // The Linux kind is marked by a linuxManagement flag in the JSON text and read back as
        // ConnectionKind.Linux.
        Assert.Contains("\"linuxManagement\": true", text);
        Assert.Equal(ConnectionKind.Linux, back[1].Kind);
        // The MAC address given as aa-bb-cc-dd-ee-ff comes back upper-case with colons.
        Assert.Equal(("AA:BB:CC:DD:EE:FF", 720, false), (back[2].AgentWakeMacAddress, back[2].AgentMaxHeight, back[2].AgentAutoResolution));
        Assert.Equal((CloudProvider.Aws, "eu-west-1"), (back[3].CloudProvider, back[3].CloudScope));
        var s = back[6];
        Assert.Equal((CloudProvider.Azure, "", "", false, false), (s.CloudProvider, s.CloudScope, s.KubeServer, s.VncExternal, s.AgentAutoResolution));
    }

    [Fact]
    public void UnreadableFileIsMovedAsideAndTheListStartsEmpty()
    {
        // The port is a JSON string and can't be read, which makes the whole file unreadable.
        File.WriteAllText(FilePath, """[{"kind":"ssh","port":"22"}]""");
        var store = new ConnectionStore(FilePath);
        Assert.Empty(store.Connections);
        Assert.Contains("couldn't read", store.Problem);
        // The bad file is moved aside with its text intact, Problem explains why, and the store
        // starts empty; the next Upsert writes a fresh file holding only the new entry.
        var aside = Assert.Single(Directory.GetFiles(_dir, "connections.unreadable-*.json"));
        Assert.Contains("\"22\"", File.ReadAllText(aside));
        store.Upsert(new Connection { Host = "new" });
        Assert.Single(new ConnectionStore(FilePath).Connections);
    }

    [Fact]
    public void EveryChangeIsSavedAndAnnounced()
    {
        var store = new ConnectionStore(FilePath);
        var changes = 0;
        store.Changed += () => changes++;
        var a = new Connection { Host = "a", Group = "Old" };
        var b = new Connection { Host = "b", Group = "Old" };
        store.Upsert(a);
        store.Upsert(b);
        store.RenameGroup("Old", "New");
        store.SetHasPassword(a.Id, true);
        // Setting HasPassword to the value it already has raises nothing, so six calls give five
        // changes: two upserts, the rename, one real password change and the delete.
        store.SetHasPassword(a.Id, true);
        store.Delete([b.Id]);
        Assert.Equal(5, changes);
        var saved = Assert.Single(new ConnectionStore(FilePath).Connections);
        Assert.Equal(("a", "New", true), (saved.Host, saved.Group, saved.HasPassword));
    }

    [Fact]
    public void GroupsAndConnectionsSortNaturallyFilterAndHide()
    {
        var store = new ConnectionStore(FilePath);
        // Numeric suffixes make natural order (9 before 10) differ from ordinal order, and db's
        // user Backup shows that the filter also matches user names, ignoring case.
        foreach (var (name, group, user) in new[] { ("Web-10", "Web-10", ""), ("Web-9", "Web-9", ""), ("db", "", "Backup"), ("x-10", "", ""), ("x-9", "", ""), ("secret", "", "") })
            store.Upsert(new Connection { Name = name, Host = name + ".lan", Group = group, Username = user });
        // Hidden drops matches from Groups and InGroup only; the file still holds all six.
        store.Hidden = c => c.Name == "secret";

        Assert.Equal(["Web-9", "Web-10", ""], store.Groups);
        Assert.Equal(["db", "x-9", "x-10"], store.InGroup("", "").Select(c => c.Name));
        Assert.Equal(["db"], store.InGroup("", "BACKUP").Select(c => c.Name));
        Assert.Equal(["x-9", "x-10"], store.InGroup("", "X-").Select(c => c.Name));
        Assert.Equal(6, new ConnectionStore(FilePath).Connections.Count);
        // Digit runs compare by value, ignoring case and leading zeros, so 9 sorts before 010.
        Assert.True(new NaturalComparer().Compare("Web-9", "web-010") < 0);
    }

    [Fact]
    public void ImportMergeAndSyncReplaceTheList()
    {
        var store = new ConnectionStore(FilePath);
        var known = new Connection { Host = "known", HasPassword = false };
        store.Upsert(known);
        var asked = new List<Guid>();
        var replaced = known.Clone();
        replaced.Host = "renamed";
        // The callback is asked once per incoming entry, even new ones; true for known.Id replaces
        // that entry, the first fresh is added and the second, a duplicate of it, is skipped.
        var (added, updated, skipped) = store.Import(
            [replaced, new Connection { Host = "fresh", HasPassword = true }, new Connection { Host = "fresh", HasPassword = true }],
            id => { asked.Add(id); return id == known.Id; });
        Assert.Equal((1, 1, 1), (added, updated, skipped));
        Assert.Equal(3, asked.Count);
        Assert.True(store.Find(known.Id)!.HasPassword);
        Assert.False(store.Connections.Single(c => c.Host == "fresh").HasPassword);

        // Merge adds only what isn't already present: fresh exists and merged is new, so it
        // returns 1.
        Assert.Equal(1, store.Merge([new Connection { Host = "fresh" }, new Connection { Host = "merged" }]));

        var flags = new List<bool>();
        // ApplyingSync is true only while ReplaceFromSync raises Changed, once, so handlers can
        // tell sync changes apart; afterwards the file holds only the synced list.
        store.Changed += () => flags.Add(store.ApplyingSync);
        store.ReplaceFromSync([new Connection { Host = "synced" }]);
        Assert.Equal([true], flags);
        Assert.False(store.ApplyingSync);
        Assert.Equal("synced", Assert.Single(new ConnectionStore(FilePath).Connections).Host);
    }
}

/*
 * Checks that the workspace state survives a save and load. Loading treats a damaged or missing
 * file as an empty workspace. The saved tabs are cleaned of duplicates and empty ids and capped at
 * 100. The tests also check which kinds of connection may reconnect on their own. Each test writes
 * under its own temporary directory, which Dispose deletes.
 */
using GaldeLio.Core;

namespace GaldeLio.Core.Tests;

public sealed class WorkspaceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("galdelio-workspace").FullName;
    /// <summary>
    /// The "state" folder does not exist at first, so the first test also shows that Save creates
    /// it.
    /// </summary>
    private string FilePath => Path.Combine(_dir, "state", "workspace.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SavedWorkspaceComesBack()
    {
        var tab = new WorkspaceTab(Guid.NewGuid(), true);
        WorkspaceFile.Save(FilePath, new WorkspaceState { Tiles = true, SelectedConnection = tab.ConnectionId, CollapsedGroups = ["Prod"], Tabs = [tab, new(Guid.NewGuid(), false)] });
        var back = WorkspaceFile.Load(FilePath);
        Assert.Equal((true, tab.ConnectionId), (back.Tiles, back.SelectedConnection));
        Assert.Equal(["Prod"], back.CollapsedGroups);
        Assert.Equal(tab, back.Tabs[0]);
        Assert.Equal(2, back.Tabs.Count);
        // No ".tmp" file is left behind once the save finishes.
        Assert.False(File.Exists(FilePath + ".tmp"));
    }

    [Fact]
    public void DamagedOrOverfullFilesAreTrimmedOrIgnored()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Broken JSON, a JSON null and a null Tabs list all load as a workspace with no tabs.
        foreach (var text in new[] { "{oops", "null", """{"Tabs":null}""" })
        {
            File.WriteAllText(FilePath, text);
            Assert.Empty(WorkspaceFile.Load(FilePath).Tabs);
        }
        Assert.Empty(WorkspaceFile.Load(Path.Combine(_dir, "missing.json")).Tabs);

        var repeated = Guid.NewGuid();
        // The repeated id keeps only its first tab, and the empty id is dropped. That leaves 1 +
        // 150 = 151 tabs, which are cut to the first 100, so tabs[3] ends up second.
        var tabs = new List<WorkspaceTab> { new(repeated, true), new(Guid.Empty, true), new(repeated, false) };
        tabs.AddRange(Enumerable.Range(0, 150).Select(_ => new WorkspaceTab(Guid.NewGuid(), false)));
        WorkspaceFile.Save(FilePath, new WorkspaceState { Tabs = tabs });
        var back = WorkspaceFile.Load(FilePath).Tabs;
        Assert.Equal(100, back.Count);
        Assert.Equal(new WorkspaceTab(repeated, true), back[0]);
        Assert.Equal(tabs[3], back[1]);
    }

    [Fact]
    public void WhichConnectionsReconnectOnTheirOwn()
    {
        Assert.True(WorkspaceState.CanReconnect(new Connection { Kind = ConnectionKind.Linux, Host = "h" }));
        // Extra ssh arguments such as a jump host, a connection with no host, an external VNC
        // viewer and Telnet all rule out reconnecting on its own. An agent connection can
        // reconnect without a host.
        Assert.False(WorkspaceState.CanReconnect(new Connection { Host = "h", ExtraArgs = "-J jump" }));
        Assert.False(WorkspaceState.CanReconnect(new Connection { Kind = ConnectionKind.Sftp }));
        Assert.True(WorkspaceState.CanReconnect(new Connection { Kind = ConnectionKind.Rdp, Host = "h" }));
        Assert.False(WorkspaceState.CanReconnect(new Connection { Kind = ConnectionKind.Vnc, Host = "h", VncExternal = true }));
        Assert.True(WorkspaceState.CanReconnect(new Connection { Kind = ConnectionKind.Agent }));
        Assert.False(WorkspaceState.CanReconnect(new Connection { Kind = ConnectionKind.Telnet, Host = "h" }));
    }
}

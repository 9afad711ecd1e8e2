using System.Text.Json;

namespace GaldeLio.Core;

/// <summary>What was open when the app quit, so the next start puts it all back.</summary>
public sealed class WorkspaceState
{
    /// <summary>The connection being worked with right in the window.</summary>
    public Guid? SelectedConnection { get; set; }
    /// <summary>The SFTP folder open in the drag panel, if any.</summary>
    public Guid? BrowsedConnection { get; set; }
    /// <summary>The tiled view rather than one-tab-at-a-time.</summary>
    public bool Tiles { get; set; }
    /// <summary>Group names collapsed in the connection list (display state).</summary>
    public HashSet<string> CollapsedGroups { get; set; } = new();

    /// <summary>The tabs that rejoin on the next start, in the order they sit on
    /// the strip. `Reconnect` marks whether the tab is rebuilt on its own (see
    /// <see cref="CanReconnect"/>) or only remembered as having been open.</summary>
    public List<WorkspaceTab> Tabs { get; set; } = new();

    /// <summary>Whether `c` has a way to come back on its own: SSH/SFTP/Linux with
    /// a host and without custom arguments, RDP/VNC with a host when they open in
    /// the app. FTP/Web/Kubernetes/Agent always come back. Anything else stays
    /// name-only.</summary>
    public static bool CanReconnect(Connection c) => c.Kind switch
    {
        ConnectionKind.Ssh or ConnectionKind.Sftp or ConnectionKind.Linux
            => c.Host.Length > 0 && string.IsNullOrWhiteSpace(c.ExtraArgs),
        ConnectionKind.Rdp or ConnectionKind.Vnc
            => c.Host.Length > 0 && ConnectionKinds.OpensInApp(c.Kind, c),
        ConnectionKind.Ftp or ConnectionKind.Web or ConnectionKind.Kubernetes or ConnectionKind.Agent
            => true,
        _ => false,
    };
}

/// <summary>One open tab: the connection it was for, and whether that session is
/// rebuilt at the next start or only remembered.</summary>
public sealed record WorkspaceTab(Guid ConnectionId, bool Reconnect);

public static class WorkspaceFile
{
    /// <summary>The last saved session, or an empty one when there isn't one /
    /// it's unreadable.</summary>
    public static WorkspaceState Load(string path)
    {
        try {
            var s = JsonSerializer.Deserialize<WorkspaceState>(File.ReadAllText(path));
            // JSON null for the whole file or either collection would give null lists, so such a
            // file counts as unreadable.
            if (s?.CollapsedGroups is not null && s.Tabs is not null) {
                // A corrupted file (or a hand-edited one) can't restore thousands
                // of tabs at the next start — the cap is far past anything the
                // workspace can show usefully anyway.
                s.Tabs = s.Tabs.OfType<WorkspaceTab>()
                               .Where(t => t.ConnectionId != Guid.Empty)
                               .DistinctBy(t => t.ConnectionId)
                               .Take(100)
                               .ToList();
                return s;
            }
        } catch { }
        return new WorkspaceState();
    }

    /// <summary>Write to a temp file, then replace, so a crash mid-write keeps the
    /// previous session.</summary>
    public static void Save(string path, WorkspaceState state)
    {
        var temp = path + ".tmp";
        // Saving is best-effort. A failed write raises nothing and leaves the previous file in
        // place.
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(temp, JsonSerializer.Serialize(state));
            File.Move(temp, path, overwrite: true);
        } catch {
        } finally {
            // After a successful move the temp file is gone, and deleting a missing path does
            // nothing. This only removes a half-written temp.
            try { File.Delete(temp); } catch { }
        }
    }
}

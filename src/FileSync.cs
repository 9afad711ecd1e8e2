namespace GaldeLio.Core;

// Comparing two folders and the operations that close the difference, plus the listings both sides are
// compared from.
public static class FileSync
{
    public enum Direction { LocalToRemote, RemoteToLocal }

    // Folders large enough to exhaust memory before the user reacts; both listings clamp to these.
    public const int MaxEntries = 50_000;
    public const int MaxDepth = 32;

    public enum StepAction
    {
        Upload,
        Download,
        CreateRemoteFolder,
        CreateLocalFolder,
        DeleteRemote,
        DeleteLocal,
        Conflict,
    }

    // LocalPath is where the step lands on disk (the grid's left column); RemotePath is as the server
    // spells it.
    public sealed record Step(StepAction Action, string LocalPath, string RemotePath, bool IsDirectory, long LocalSize, long RemoteSize, string Why);

    // A file or folder relative to the compared root; files are compared by size alone.
    public sealed record Entry(string Path, bool IsDirectory, long Size);

    public static List<Step> Compare(IReadOnlyList<Entry> local, IReadOnlyList<Entry> remote, Direction direction, bool deleteExtra)
    {
        // Keys ignore case, so names differing only in case share one key; TryAdd keeps the first
        // one listed.
        var localByPath = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in local) localByPath.TryAdd(e.Path, e);
        var remoteByLocal = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        // Remote entries are keyed by their local spelling, so both sides are matched on the names
        // the files would have on disk.
        foreach (var e in remote) remoteByLocal.TryAdd(LocalForm(e.Path), e);

        var copy = new List<Step>();
        var delete = new List<Step>();
        if (direction == Direction.LocalToRemote)
        {
            foreach (var e in local)
            {
                // A size of -1 marks the side where the entry doesn't exist.
                if (!remoteByLocal.TryGetValue(e.Path, out var r))
                    copy.Add(new Step(e.IsDirectory ? StepAction.CreateRemoteFolder : StepAction.Upload, e.Path, e.Path, e.IsDirectory, e.Size, -1,
                        e.IsDirectory ? "Folder missing on the server" : "Missing on the server"));
                else if (e.IsDirectory != r.IsDirectory)
                    copy.Add(new Step(StepAction.Conflict, e.Path, r.Path, e.IsDirectory, e.Size, r.Size, "A file on one side, a folder on the other — skipped"));
                else if (!e.IsDirectory && e.Size != r.Size)
                    copy.Add(new Step(StepAction.Upload, e.Path, r.Path, false, e.Size, r.Size, "Different size"));
            }
            if (deleteExtra) foreach (var r in remote)
                if (!localByPath.ContainsKey(LocalForm(r.Path)))
                    delete.Add(new Step(StepAction.DeleteRemote, LocalForm(r.Path), r.Path, r.IsDirectory, -1, r.Size, "Not on this PC"));
        }
        else
        {
            foreach (var r in remote)
            {
                var localPath = LocalForm(r.Path);
                if (!localByPath.TryGetValue(localPath, out var e))
                    copy.Add(new Step(r.IsDirectory ? StepAction.CreateLocalFolder : StepAction.Download, localPath, r.Path, r.IsDirectory, -1, r.Size,
                        r.IsDirectory ? "Folder missing on this PC" : "Missing on this PC"));
                else if (e.IsDirectory != r.IsDirectory)
                    copy.Add(new Step(StepAction.Conflict, e.Path, r.Path, r.IsDirectory, e.Size, r.Size, "A file on one side, a folder on the other — skipped"));
                else if (!r.IsDirectory && e.Size != r.Size)
                    copy.Add(new Step(StepAction.Download, e.Path, r.Path, false, e.Size, r.Size, "Different size"));
            }
            if (deleteExtra) foreach (var e in local)
                if (!remoteByLocal.ContainsKey(e.Path))
                    delete.Add(new Step(StepAction.DeleteLocal, e.Path, e.Path, e.IsDirectory, e.Size, -1, "Not on the server"));
        }

        // A conflict means the two sides disagree about whether a path is a file or a folder; steps beneath
        // such a path, copies and deletes alike, are dropped, and the conflicts themselves go after the other copy steps.
        var conflictFolders = copy.Where(s => s.Action == StepAction.Conflict).Select(s => s.LocalPath + "/").ToList();
        // The trailing "/" keeps a conflict at "a" from dropping steps under "ab/"; only "a/..."
        // is removed.
        bool UnderConflict(Step s) => conflictFolders.Any(f => s.LocalPath.StartsWith(f, StringComparison.OrdinalIgnoreCase));
        copy = copy.Where(s => s.Action == StepAction.Conflict || !UnderConflict(s)).ToList();
        delete = delete.Where(s => !UnderConflict(s)).ToList();
        // This moves conflicts to the end while keeping every other step in its original order.
        copy = copy.Where(s => s.Action != StepAction.Conflict).Concat(copy.Where(s => s.Action == StepAction.Conflict)).ToList();

        // Contents before their parents; copies first, so a folder is made before the files that land in it.
        delete = delete.OrderByDescending(d => d.LocalPath.Count(c => c == '/')).ToList();
        // Deletes are sorted deepest first: "a/b/c" has two slashes and goes before "a/b". All
        // copies come before any delete.
        return [.. copy, .. delete];
    }

    // True for steps skipped because one side has a file and the other a folder.
    public static bool IsConflict(Step s) => s.Action == StepAction.Conflict;

    /// <summary>
    /// Each segment is mapped separately and empty segments are dropped: "/x//y" gives the mapped
    /// "x" and "y" joined by one "/".
    /// </summary>
    public static string LocalForm(string remoteRelative) => string.Join('/', remoteRelative.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(ListingParser.LocalFileName));

    // Breadth-first, skipping reparse points (symlinks, junctions) so a linked folder is never followed.
    public static List<Entry> ListLocal(string folder, bool recursive)
    {
        var entries = new List<Entry>();
        var queue = new Queue<(string Dir, string Rel, int Depth)>();
        queue.Enqueue((folder, "", 0));
        while (queue.Count > 0)
        {
            var (dir, rel, depth) = queue.Dequeue();
            foreach (var e in new DirectoryInfo(dir).EnumerateFileSystemInfos())
            {
                if (e.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                var relative = rel.Length == 0 ? e.Name : rel + "/" + e.Name;
                var isDirectory = e is DirectoryInfo;
                entries.Add(new Entry(relative, isDirectory, isDirectory ? 0 : ((FileInfo)e).Length));
                // The check runs after the add, so the listing fails on entry MaxEntries + 1.
                if (entries.Count > MaxEntries) throw new BackendException($"More than {MaxEntries:N0} files and folders; synchronize a smaller folder.");
                if (isDirectory && recursive)
                {
                    // The root's subfolders are queued at depth 1. A folder that would be queued
                    // past MaxDepth ends the whole listing rather than being skipped.
                    if (depth + 1 > MaxDepth) throw new BackendException($"Folders are nested more than {MaxDepth} levels deep; synchronize a smaller folder.");
                    queue.Enqueue((e.FullName, relative, depth + 1));
                }
            }
        }
        return entries;
    }

    public static async Task<List<Entry>> ListRemoteAsync(IFileBackend backend, string folder, bool recursive, Action<string>? progress = null)
    {
        var result = new List<Entry>();
        var queue = new Queue<(string Remote, string Rel, int Depth)>();
        queue.Enqueue((folder, "", 0));
        while (queue.Count > 0)
        {
            var (remote, rel, depth) = queue.Dequeue();
            progress?.Invoke(remote);
            foreach (var e in await backend.ListAsync(remote))
            {
                // Links are never followed, matching the local side's reparse-point rule.
                if (e.IsLink || HasControlCharacters(e.Name)) continue;
                var relative = rel.Length == 0 ? e.Name : rel + "/" + e.Name;
                result.Add(new Entry(relative, e.IsDirectory, e.IsDirectory ? 0 : e.Size));
                if (result.Count > MaxEntries) throw new BackendException($"More than {MaxEntries:N0} files and folders on the server; synchronize a smaller folder.");
                if (e.IsDirectory && recursive)
                {
                    if (depth + 1 > MaxDepth) throw new BackendException($"Folders on the server are nested more than {MaxDepth} levels deep; synchronize a smaller folder.");
                    queue.Enqueue((Join(remote, e.Name), relative, depth + 1));
                }
            }
        }
        return result;
    }

    // Maps a remote-visible relative path into the local tree, refusing anything that tries to escape it
    // (a server can answer with names like "..\..\Startup").
    public static string? SafeLocalPath(string root, string relative)
    {
        // The root is made absolute first so each containment check compares full paths.
        var current = Path.GetFullPath(root);
        foreach (var raw in relative.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var next = Path.Combine(current, ListingParser.LocalFileName(raw));
            // Every segment must land directly inside the folder before it. One that resolves
            // anywhere else rejects the whole path, not just that segment.
            if (!FolderDownload.IsDirectlyInside(next, current)) return null;
            current = next;
        }
        // An empty relative path returns the root itself.
        return current;
    }

    // Avoids doubling the slash when the folder is the server's root.
    public static string Join(string remoteFolder, string relative) =>
        remoteFolder is "" or "/" ? "/" + relative.TrimStart('/') : remoteFolder.TrimEnd('/') + "/" + relative.TrimStart('/');

    // Names the remote-path rules refuse are left out of the remote listing.
    private static bool HasControlCharacters(string name)
    {
        // The checker signals by throwing, so the exception is turned into a result here.
        try { RemoteName.CheckNoControlCharacters(name); return false; }
        catch (BackendException) { return true; }
    }
}

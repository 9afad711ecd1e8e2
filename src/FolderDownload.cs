/*
 * Walks a remote folder tree breadth-first through backend.ListAsync and builds a Plan listing the
 * remote/local pairs to copy and the local folders to create, with the destination itself listed
 * first. Each queued item carries its remote path, local path and depth. Entries with control
 * characters in their names, links, and names whose cleaned local form would not sit directly
 * inside the current folder are counted and skipped. Local names are made unique per folder,
 * ignoring case. Nothing is written locally here.
 */
namespace GaldeLio.Core;

public static class FolderDownload
{
    public const int MaxFiles = 20000;
    public const int MaxDepth = 32;

    public static async Task<Plan> PlanAsync(IFileBackend backend, string remoteFolder, string localFolder,
        Action<string>? progress = null)
    {
        var files = new List<(string Remote, string Local)>();
        var folders = new List<string> { localFolder };
        int skippedLinks = 0, skippedNames = 0;
        var queue = new Queue<(string Remote, string Local, int Depth)>();
        queue.Enqueue((remoteFolder, localFolder, 0));

        while (queue.Count > 0)
        {
            var (remote, local, depth) = queue.Dequeue();
            progress?.Invoke(remote);
            // One set per folder, compared without case, so "A.txt" then "a.txt" gives the second
            // one "a (2).txt".
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in await backend.ListAsync(remote))
            {
                if (HasControlCharacters(e.Name)) { skippedNames++; continue; }
                if (e.IsLink) { skippedLinks++; continue; }
                var localName = Unique(used, ListingParser.LocalFileName(e.Name));
                var target = Path.Combine(local, localName);
                // Catches cleaned names that still resolve elsewhere, such as "." combining to the
                // folder itself.
                if (!IsDirectlyInside(target, local)) { skippedNames++; continue; }
                // The raw remote name is used, not the local one; trimming '/' keeps a root of "/"
                // from producing "//name".
                var remotePath = remote.TrimEnd('/') + "/" + e.Name;
                if (e.IsDirectory)
                {
                    // Exceeding the depth limit aborts the whole plan rather than skipping the
                    // branch.
                    if (depth + 1 > MaxDepth) throw new BackendException(
                        $"The folder is nested more than {MaxDepth} levels deep; download its parts separately.");
                    folders.Add(target);
                    queue.Enqueue((remotePath, target, depth + 1));
                }
                else
                {
                    files.Add((remotePath, target));
                    // Checked after adding, so the exception comes on the 20,001st file.
                    if (files.Count > MaxFiles) throw new BackendException(
                        $"The folder has more than {MaxFiles:N0} files; download its parts separately.");
                }
            }
        }
        return new Plan(files, folders, skippedLinks, skippedNames);
    }

    /// A local name is final only when it lands directly inside its folder: "." and control
    /// characters aside, the trailing space/dot stripping also turns "..", "..." and " " into "_".
    public static bool IsDirectlyInside(string path, string parent) =>
        string.Equals(Path.GetDirectoryName(Path.GetFullPath(path))?.TrimEnd(Path.DirectorySeparatorChar),
                      Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar),
                      StringComparison.OrdinalIgnoreCase);

    // Same refusal the command path applies: a line break could split or drop the arguments.
    private static bool HasControlCharacters(string name)
    {
        // Turns the shared check's exception into a yes/no so the caller can count and skip.
        try { RemoteName.CheckNoControlCharacters(name); return false; }
        catch (BackendException) { return true; }
    }

    /// <summary>
    /// Every name it returns is recorded, so a later entry literally named "x (2).txt" becomes "x
    /// (2) (2).txt".
    /// </summary>
    private static string Unique(HashSet<string> used, string name)
    {
        if (used.Add(name)) return name;
        // "locale (2)" rather than "locale_2": the number must stay a visible separator, since
        // "locale " strips back onto the other name and "locale_2" could too.
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        for (int i = 2; ; i++)
        {
            var candidate = stem + " (" + i + ")" + ext;
            if (used.Add(candidate)) return candidate;
        }
    }

    public sealed record Plan(List<(string Remote, string Local)> Files, List<string> Folders,
                              int SkippedLinks, int SkippedNames);
}

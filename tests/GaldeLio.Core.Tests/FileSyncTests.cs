/*
 * Tests FileSync's plan builder, local lister and path helpers. Compare takes two flat lists of
 * relative-path entries, a direction and whether extras are deleted, and returns steps in a fixed
 * order: copies and folder creation first, conflicts next, deletions last and deepest first. Local
 * and Remote below hold one example of each case.
 */
using GaldeLio.Core;
using static GaldeLio.Core.FileSync;

namespace GaldeLio.Core.Tests;

public sealed class FileSyncTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("galdelio-sync").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static readonly Entry[] Local =
    [
        new("a.txt", false, 10), new("keep.txt", false, 3), new("conflict", false, 1),
        new("extra", true, 0), new("extra/deep", true, 0), new("extra/deep/f", false, 1),
    ];
    /// <summary>
    /// keep.txt has equal sizes on both sides and never appears in a plan; conflict is a file here
    /// and a folder there.
    /// </summary>
    private static readonly Entry[] Remote =
    [
        new("a.txt", false, 11), new("keep.txt", false, 3), new("conflict", true, 0),
        new("conflict/inner", false, 2), new("newdir", true, 0), new("newdir/n?.txt", false, 4),
    ];

    [Fact]
    public void DownloadPlanCopiesFirstConflictsLastDeletesDeepestFirst()
    {
        var steps = Compare(Local, Remote, Direction.RemoteToLocal, deleteExtra: true);
        Assert.Equal([
            (StepAction.Download, "a.txt"), (StepAction.CreateLocalFolder, "newdir"), (StepAction.Download, "newdir/n_.txt"),
            (StepAction.Conflict, "conflict"), (StepAction.DeleteLocal, "extra/deep/f"), (StepAction.DeleteLocal, "extra/deep"),
            (StepAction.DeleteLocal, "extra")], steps.Select(s => (s.Action, s.LocalPath)));
        // The remote path keeps the ? while the local path gets _, and LocalSize -1 marks a file
        // absent locally.
        Assert.Equal(("newdir/n?.txt", -1L, 4L), (steps[2].RemotePath, steps[2].LocalSize, steps[2].RemoteSize));
        Assert.True(IsConflict(steps[3]));
    }

    [Fact]
    public void UploadPlanWithoutDeletes()
    {
        var steps = Compare(Local, Remote, Direction.LocalToRemote, deleteExtra: false);
        Assert.Equal([
            (StepAction.Upload, "a.txt", "Different size"), (StepAction.CreateRemoteFolder, "extra", "Folder missing on the server"),
            (StepAction.CreateRemoteFolder, "extra/deep", "Folder missing on the server"), (StepAction.Upload, "extra/deep/f", "Missing on the server"),
            (StepAction.Conflict, "conflict", "A file on one side, a folder on the other — skipped")], steps.Select(s => (s.Action, s.LocalPath, s.Why)));
        // With deletes on, the same five steps come first, then remote-only items are deleted,
        // file before folder.
        Assert.Equal([(StepAction.DeleteRemote, "newdir/n_.txt"), (StepAction.DeleteRemote, "newdir")],
            Compare(Local, Remote, Direction.LocalToRemote, true).Skip(5).Select(s => (s.Action, s.LocalPath)));
    }

    [Fact]
    public void LocalListingSkipsLinksAndStopsAtItsLimits()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "tree/sub"));
        File.WriteAllText(Path.Combine(_dir, "tree/sub/f.txt"), "12345");
        // Both links are skipped, so the loop isn't followed and the file isn't listed twice;
        // false lists only the top level.
        Directory.CreateSymbolicLink(Path.Combine(_dir, "tree/loop"), Path.Combine(_dir, "tree"));
        File.CreateSymbolicLink(Path.Combine(_dir, "tree/alias"), Path.Combine(_dir, "tree/sub/f.txt"));
        Assert.Equal([new Entry("sub", true, 0), new Entry("sub/f.txt", false, 5)], ListLocal(Path.Combine(_dir, "tree"), true));
        Assert.Equal([new Entry("sub", true, 0)], ListLocal(Path.Combine(_dir, "tree"), false));

        var deep = Path.Combine(_dir, "deep");
        // MaxDepth+1 nested folders exceed the depth limit; starting one level down leaves exactly
        // MaxDepth entries and succeeds.
        Directory.CreateDirectory(Path.Combine([deep, .. Enumerable.Repeat("d", MaxDepth + 1)]));
        Assert.Contains("nested", Assert.Throws<BackendException>(() => ListLocal(deep, true)).Message);
        Assert.Equal(MaxDepth, ListLocal(Path.Combine(deep, "d"), true).Count);

        var many = Directory.CreateDirectory(Path.Combine(_dir, "many")).FullName;
        // i runs from 0 to MaxEntries inclusive, one file over the limit.
        for (var i = 0; i <= MaxEntries; i++) File.Create(Path.Combine(many, i.ToString())).Dispose();
        Assert.Contains("More than", Assert.Throws<BackendException>(() => ListLocal(many, false)).Message);
    }

    [Fact]
    public void SafeLocalPathsStayInsideTheRoot()
    {
        // Each .. becomes _, a backslash inside a name becomes _, and empty segments and slashes
        // at either end are dropped, so results stay under the root.
        Assert.Equal(Path.Combine(_dir, "_", "_", "x"), SafeLocalPath(_dir, "../../x"));
        Assert.Equal(Path.Combine(_dir, "a_b", "c"), SafeLocalPath(_dir, "/a\\b//c/"));
        Assert.Equal(Path.GetFullPath(_dir), SafeLocalPath(_dir, ""));
        // Join leaves exactly one slash between the remote folder and the path, whatever slashes
        // each side brings.
        Assert.Equal("/x/y", Join("/", "x/y"));
        Assert.Equal("/srv/x", Join("/srv/", "/x"));
    }
}

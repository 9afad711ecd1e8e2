/*
 * Runs the SFTP and FTP file backends against servers from the shared Servers fixture; tests in
 * one xUnit collection don't run in parallel. servers.Folder returns a backend, a fresh remote
 * folder path and that folder's path on disk, so tests place server files directly and check
 * results on disk. Cases cover ssh command lines, browsing and transfers, cancelling a batch,
 * refused FTP log-ins, folder download plans and comparing a folder with the server.
 */
using GaldeLio.Core;

namespace GaldeLio.Core.Tests;

[Collection("servers")]
public sealed class FileTransferTests(Servers servers)
{
    [Fact]
    public async Task SshRunsACommandAndResolvesItsTarget()
    {
        var c = servers.Ssh();
        // The remote shell expands $((6*7)), so 42 in the output shows the words reached a shell.
        var output = await ProcessRunner.RunAsync("/usr/bin/ssh", [.. SshCommand.Arguments(c, false), "echo", "hello from", "$((6*7))"]);
        Assert.Equal("hello from 42\n", output);
        var resolved = await ProcessRunner.RunAsync("/usr/bin/ssh", SshCommand.ResolveArguments(c));
        // ParseResolvedTarget picks user@host out of the ssh output, in lower case.
        Assert.Equal($"{Environment.UserName}@127.0.0.1".ToLowerInvariant(), SshCommand.ParseResolvedTarget(resolved));
    }

    private string Local(string name, string text = "local text")
    {
        // Each call makes its own folder named from 8 hex digits of a new Guid, so calls don't
        // share files.
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(servers.Dir, "local-" + Guid.NewGuid().ToString("N")[..8])).FullName, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Theory]
    [InlineData("sftp")]
    [InlineData("ftp")]
    public async Task FileBrowserOperations(string kind)
    {
        var (backend, remote, onDisk) = servers.Folder(kind, "browse");
        // FTP's home is /, while SFTP reports the account's home folder, here the test user's
        // profile.
        Assert.Equal(kind == "ftp" ? "/" : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), await backend.HomeAsync());
        File.WriteAllText(Path.Combine(onDisk, "big.bin"), new string('x', 12345));
        File.CreateSymbolicLink(Path.Combine(onDisk, "link"), Path.Combine(onDisk, "big.bin"));
        Directory.CreateDirectory(Path.Combine(onDisk, "zdir"));

        // Brackets, braces and a comma in the name check that such names survive upload and
        // listing.
        var one = Local("one [draft] {x,y}.txt");
        await backend.UploadAsync(one, remote);
        var folder = Path.Combine(Path.GetDirectoryName(one)!, "folder");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "deep.txt"), "deep");
        await backend.UploadAsync(folder, remote);
        await backend.UploadFileToAsync(one, remote + "/renamed.txt");
        await backend.UploadFilesAsync([(one, remote + "/b1.txt"), (one, remote + "/b2.txt")]);
        await backend.MakeDirectoryAsync(remote + "/made");

        var listing = await backend.ListAsync(remote);
        // Folders come first, then files, each group sorted by name; uploading folder brought its
        // whole subtree along.
        Assert.Equal(["folder", "link", "made", "zdir", "b1.txt", "b2.txt", "big.bin", "one [draft] {x,y}.txt", "renamed.txt"], listing.Select(e => e.Name));
        Assert.Equal(12345, listing.Single(e => e.Name == "big.bin").Size);
        Assert.True(listing.Single(e => e.Name == "link").IsLink);
        Assert.Equal("deep", File.ReadAllText(Path.Combine(onDisk, "folder", "sub", "deep.txt")));
        Assert.Equal("local text", File.ReadAllText(Path.Combine(onDisk, "b2.txt")));

        var down = Path.GetDirectoryName(Local("x"))!;
        await backend.DownloadAsync(remote + "/renamed.txt", Path.Combine(down, "r.txt"));
        await backend.DownloadFilesAsync([(remote + "/b1.txt", Path.Combine(down, "1.txt")), (remote + "/big.bin", Path.Combine(down, "2.bin"))]);
        // For FTP a batch with a missing file fails, and the message counts the files that failed.
        if (kind == "ftp") Assert.Contains("1 file(s)", (await Assert.ThrowsAsync<BackendException>(() => backend.DownloadFilesAsync([(remote + "/gone.txt", Path.Combine(down, "gone.txt"))]))).Message);
        Assert.Equal(("local text", "local text", 12345L), (File.ReadAllText(Path.Combine(down, "r.txt")), File.ReadAllText(Path.Combine(down, "1.txt")), new FileInfo(Path.Combine(down, "2.bin")).Length));

        await backend.DeleteAsync(remote + "/b1.txt", false);
        await backend.DeleteAsync(remote + "/made", true);
        Assert.False(File.Exists(Path.Combine(onDisk, "b1.txt")) || Directory.Exists(Path.Combine(onDisk, "made")));

        var missing = await Assert.ThrowsAsync<BackendException>(() => backend.ListAsync(remote + "/missing"));
        // Each protocol reports a missing folder in its own words.
        Assert.Contains(kind == "ftp" ? "Server denied you to change" : "not found", missing.Message);
        Assert.Contains("line break", (await Assert.ThrowsAsync<BackendException>(() => backend.MakeDirectoryAsync(remote + "/a\nb"))).Message);
    }

    [Theory]
    [InlineData("sftp")]
    [InlineData("ftp")]
    public async Task CancellingStopsABatch(string kind)
    {
        var (backend, remote, onDisk) = servers.Folder(kind, "cancel");
        // A 64 GiB file (64 << 30 bytes) keeps the download to /dev/null running past the
        // one-second delay, so CancelAll hits it mid-transfer.
        using (var big = File.Create(Path.Combine(onDisk, "huge.bin"))) big.SetLength(64L << 30);
        File.WriteAllText(Path.Combine(onDisk, "small.txt"), "s");
        var local = Path.Combine(Path.GetDirectoryName(Local("x"))!, "small.txt");
        var batch = backend.DownloadFilesAsync([(remote + "/huge.bin", "/dev/null"), (remote + "/small.txt", local)]);
        await Task.Delay(1000);
        backend.CancelAll();
        Assert.Equal("Stopped.", (await Assert.ThrowsAsync<BackendException>(() => batch)).Message);
        // The cancelled batch stops before the second file, so nothing is written locally.
        Assert.False(File.Exists(local));
    }

    [Fact]
    public async Task FtpRefusesAWrongPasswordAndTls()
    {
        var (backend, _, _) = servers.Folder("ftp", "refused");
        // The correct log-in works first, so the failures below come from the wrong password and
        // from TLS alone.
        await backend.ListAsync("/refused");
        await Assert.ThrowsAsync<BackendException>(() => servers.FtpBackend(servers.Ftp("wrong")).ListAsync("/"));
        var tls = servers.Ftp();
        tls.FtpUseTls = true;
        await Assert.ThrowsAsync<BackendException>(() => servers.FtpBackend(tls).ListAsync("/"));
    }

    [Theory]
    [InlineData("sftp")]
    [InlineData("ftp")]
    public async Task FolderDownloadBringsTheTreeHere(string kind)
    {
        var (backend, remote, onDisk) = servers.Folder(kind, "tree");
        Directory.CreateDirectory(Path.Combine(onDisk, "sub", "empty"));
        File.WriteAllText(Path.Combine(onDisk, "A.txt"), "upper");
        File.WriteAllText(Path.Combine(onDisk, "a.txt"), "lower");
        File.WriteAllText(Path.Combine(onDisk, "sub", "n.txt"), "nested");
        // This link points back to the folder's root; the plan skips and counts it instead of
        // following it.
        File.CreateSymbolicLink(Path.Combine(onDisk, "sub", "up"), onDisk);

        var local = Path.Combine(Path.GetDirectoryName(Local("x"))!, "copy");
        // PlanAsync only plans; the test creates plan.Folders and passes plan.Files to
        // DownloadFilesAsync itself.
        var plan = await FolderDownload.PlanAsync(backend, remote, local);
        Assert.Equal(1, plan.SkippedLinks);
        foreach (var folder in plan.Folders) Directory.CreateDirectory(folder);
        await backend.DownloadFilesAsync(plan.Files);

        // A.txt and a.txt differ only in case, so one is saved as 'a (2).txt'; the next check
        // compares contents as a set, not which name got which. The empty folder arrives too.
        Assert.Equal(["A.txt", "a (2).txt", "sub", "sub/empty", "sub/n.txt"], FileSync.ListLocal(local, true).Select(e => e.Path).Order(StringComparer.Ordinal));
        Assert.Equal(new[] { "upper", "lower" }.Order(), new[] { "A.txt", "a (2).txt" }.Select(n => File.ReadAllText(Path.Combine(local, n))).Order());
        Assert.Equal("nested", File.ReadAllText(Path.Combine(local, "sub", "n.txt")));
    }

    [Theory]
    [InlineData("sftp")]
    [InlineData("ftp")]
    public async Task ComparingAFolderWithTheServers(string kind)
    {
        var (backend, remote, onDisk) = servers.Folder(kind, "compare");
        var local = Path.GetDirectoryName(Local("same.txt", "same"))!;
        File.WriteAllText(Path.Combine(local, "changed.txt"), "local version");
        File.WriteAllText(Path.Combine(local, "local-only.txt"), "l");
        File.WriteAllText(Path.Combine(onDisk, "same.txt"), "same");
        File.WriteAllText(Path.Combine(onDisk, "changed.txt"), "server");
        Directory.CreateDirectory(Path.Combine(onDisk, "server-dir"));
        File.WriteAllText(Path.Combine(onDisk, "server-dir", "s.txt"), "s");

        var remoteEntries = await FileSync.ListRemoteAsync(backend, remote, true);
        var localEntries = FileSync.ListLocal(local, true);
        // same.txt matches in size and is left out; changed.txt differs in size and local-only.txt
        // exists only here. Order() takes the plan's own ordering out of the check.
        Assert.Equal([(FileSync.StepAction.Upload, "changed.txt"), (FileSync.StepAction.Upload, "local-only.txt")],
            FileSync.Compare(localEntries, remoteEntries, FileSync.Direction.LocalToRemote, false).Select(s => (s.Action, s.LocalPath)).Order());
        // With deletes on, the folder is created before its file and the local-only file is
        // deleted last.
        Assert.Equal([(FileSync.StepAction.CreateLocalFolder, "server-dir"), (FileSync.StepAction.Download, "changed.txt"), (FileSync.StepAction.Download, "server-dir/s.txt"), (FileSync.StepAction.DeleteLocal, "local-only.txt")],
            FileSync.Compare(localEntries, remoteEntries, FileSync.Direction.RemoteToLocal, true).Select(s => (s.Action, s.LocalPath)));
    }
}

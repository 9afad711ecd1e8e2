/*
 * Tests LinuxSshChannel, which runs named query sections on a remote shell and returns a status
 * and a body. The first test connects through the system ssh client to the shared test server from
 * the servers collection and works on real files. The other two connect to a local /bin/sh
 * instead, with PATH pointed at folders of small scripts. One records which commands each section
 * runs; the other shows that a missing required tool is reported when connecting.
 */
using GaldeLio.Core;
using GaldeLio.Core.Linux;

namespace GaldeLio.Core.Tests;

[Collection("servers")]
public sealed class LinuxTests(Servers servers)
{
    private Task<LinuxSshChannel> ConnectAsync() =>
        LinuxSshChannel.ConnectAsync("/usr/bin/ssh", SshCommand.Arguments(servers.Ssh(ConnectionKind.Linux), false));

    [Fact]
    public async Task ManagingFilesOverSsh()
    {
        using var channel = await ConnectAsync();
        var overview = await channel.QueryAsync("overview");
        Assert.Equal(0, overview.Status);
        Assert.Contains("Kernel: Linux", overview.Body);
        Assert.Contains("Memory: ", overview.Body);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // With no path, the files section lists the remote home. Because the ssh target here is
        // this machine, the entries must match the local profile folder, compared after ordinal
        // sorting.
        Assert.Equal(Directory.EnumerateFileSystemEntries(home).Select(Path.GetFileName).Order(StringComparer.Ordinal),
            ListingParser.Parse((await channel.QueryAsync("files")).Body).Select(e => e.Name).Order(StringComparer.Ordinal));

        var dir = Directory.CreateDirectory(Path.Combine(servers.Dir, "linux files")).FullName;
        File.WriteAllText(Path.Combine(dir, "read me.txt"), "first line\nsecond line\n");
        // Preview returns the file's text without its trailing newline.
        Assert.Equal("first line\nsecond line", (await channel.QueryAsync("preview", Path.Combine(dir, "read me.txt"))).Body);
        File.WriteAllText(Path.Combine(dir, "long"), new string('x', 100_000));
        // Preview is capped at 16000 characters, so a 100,000 character file is cut to that
        // length.
        Assert.Equal(16000, (await channel.QueryAsync("preview", Path.Combine(dir, "long"))).Body.Length);
        File.Delete(Path.Combine(dir, "long"));
        // Names with spaces, single quotes and a line break check that paths reach the remote
        // commands quoted intact.
        Assert.Equal(0, (await channel.QueryAsync("file-create", dir + "/new 'file'")).Status);
        Assert.Equal(0, (await channel.QueryAsync("folder-create", dir + "/folder\nwith a line break")).Status);
        File.WriteAllText(Path.Combine(dir, "folder\nwith a line break", "inside"), "x");
        Assert.Equal(0, (await channel.QueryAsync("file-rename", dir + "/new 'file'", dir + "/renamed")).Status);

        var listing = ListingParser.Parse((await channel.QueryAsync("files", dir)).Body);
        // Only regular files are compared by name, because the folder name holds a line break.
        Assert.Equal(["read me.txt", "renamed"], listing.Where(e => !e.IsDirectory).Select(e => e.Name));
        // 23 is the byte length of the two lines written above, newlines included: 11 for the
        // first plus 12 for the second.
        Assert.Equal(23, listing.Single(e => e.Name == "read me.txt").Size);
        Assert.Single(listing, e => e.IsDirectory);

        // Renaming onto an existing name is refused with status 1 and a message, rather than
        // overwriting the file.
        var exists = await channel.QueryAsync("file-rename", dir + "/renamed", dir + "/read me.txt");
        Assert.Equal((1, $"{dir}/read me.txt already exists."), (exists.Status, exists.Body));
        // file-delete also removes a folder that is not empty, since this one still holds the file
        // named inside.
        Assert.Equal(0, (await channel.QueryAsync("file-delete", dir + "/folder\nwith a line break")).Status);
        Assert.Equal(0, (await channel.QueryAsync("file-delete", dir + "/renamed")).Status);
        Assert.Equal(["read me.txt"], ListingParser.Parse((await channel.QueryAsync("files", dir)).Body).Select(e => e.Name));
        var missing = await channel.QueryAsync("preview", dir + "/gone");
        Assert.NotEqual(0, missing.Status);
        Assert.Contains("No such file", missing.Body);

        // Refused with ArgumentException: a relative path, and below it a unit name starting with
        // a dash that systemctl could take as an option.
        Assert.Throws<ArgumentException>(() => channel.QueryAsync("files", "relative/path").GetAwaiter().GetResult());
        Assert.Throws<ArgumentException>(() => channel.QueryAsync("service-start", "-x.service").GetAwaiter().GetResult());
        // A refused query leaves the channel open, and the next query still works.
        Assert.False(channel.IsClosed);
        Assert.Equal(0, (await channel.QueryAsync("processes")).Status);
    }

    [Fact]
    public async Task ServicesAndPowerCallSystemctlAndShutdown()
    {
        var bin = Directory.CreateDirectory(Path.Combine(servers.Dir, "recording-bin")).FullName;
        var log = Path.Combine(servers.Dir, "calls.log");
        foreach (var tool in new[] { "systemctl", "shutdown" })
        {
            // Each fake tool appends its own name and arguments to the log and prints listed, so
            // both the reply and the order of calls can be checked.
            File.WriteAllText(Path.Combine(bin, tool), $"#!/bin/sh\necho \"{tool} $*\" >> '{log}'\necho listed\n");
            File.SetUnixFileMode(Path.Combine(bin, tool), (UnixFileMode)0b111_101_101);
        }
        var env = new Dictionary<string, string> { ["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH") };
        // Runs sections through a local /bin/sh -c with the recording folder first on PATH, so
        // systemctl and shutdown resolve to the fakes.
        using var channel = await LinuxSshChannel.ConnectAsync("/bin/sh", ["-c"], env);
        Assert.Equal(new LinuxReply(0, "listed"), await channel.QueryAsync("services"));
        foreach (var section in new[] { "service-start", "service-stop", "service-restart" })
            Assert.Equal(0, (await channel.QueryAsync(section, "nginx@a.service")).Status);
        foreach (var section in new[] { "server-restart", "server-shutdown", "server-cancel-power" })
            Assert.Equal(0, (await channel.QueryAsync(section)).Status);
        // The exact command lines, in call order. Restart and shutdown are scheduled one minute
        // ahead, and cancel-power calls shutdown -c.
        Assert.Equal([
            "systemctl list-units --type=service --all --no-pager --no-legend --plain",
            "systemctl start nginx@a.service", "systemctl stop nginx@a.service", "systemctl restart nginx@a.service",
            "shutdown -r +1", "shutdown -h +1", "shutdown -c"], File.ReadAllLines(log));
    }

    [Fact]
    public async Task AMissingToolIsReportedAtTheStart()
    {
        var bin = Directory.CreateDirectory(Path.Combine(servers.Dir, "bare-bin")).FullName;
        // PATH holds only a link to sh, so the tool check made while connecting finds no base64,
        // and ConnectAsync throws an IOException that names it.
        File.CreateSymbolicLink(Path.Combine(bin, "sh"), "/bin/sh");
        var error = await Assert.ThrowsAsync<IOException>(() => LinuxSshChannel.ConnectAsync("/bin/sh", ["-c"], new Dictionary<string, string> { ["PATH"] = bin }));
        Assert.Equal("This server has no base64 command.", error.Message);
    }
}

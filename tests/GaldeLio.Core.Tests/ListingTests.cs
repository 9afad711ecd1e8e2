/*
 * Checks how ListingParser and the name helpers treat text from remote servers. Mixed Unix
 * long-listing and Windows dir lines become sorted entries. Remote names become valid local file
 * names. Control characters are refused, both in names and in quoted sftp arguments.
 */
using GaldeLio.Core;

namespace GaldeLio.Core.Tests;

public class ListingTests
{
    [Fact]
    public void LongListingsParseIntoSortedEntries()
    {
        // The input mixes CRLF endings, an sftp echo line, a total line and unparseable text, all
        // of which are skipped. The . and .. entries are dropped, and names with path steps are
        // reduced to a bare last part or dropped.
        var entries = ListingParser.Parse("""
            sftp> ls -la /srv
            total 12
            drwxr-xr-x  2 u g 4096 Jan  1 10:00 Folder 10
            -rw-r--r--  1 u g  123 Jan  1 10:00 my  file.txt
            lrwxrwxrwx  1 u g    4 Mar  2  2024 link -> target dir
            drwxr-xr-x  2 u g 4096 Jan  1 10:00 Folder 9
            drwxr-xr-x  2 u g 4096 Jan  1 10:00 .
            drwxr-xr-x  2 u g 4096 Jan  1 10:00 ..
            -rw-r--r--  1 u g    1 Jan  1 10:00 x/..
            -rw-r--r--  1 u g    1 Jan  1 10:00 ../escape
            09-05-2025  22:17        <DIR>          Desktop
            09-05-2025  10:17PM           77 name.txt
            not a listing line
            """.Replace("\n", "\r\n"));
        // Directories come first, and numbers in names sort by value, so Folder 9 comes before
        // Folder 10. The symlink sorts with the directories and its name stops before the arrow.
        Assert.Equal(["Desktop", "Folder 9", "Folder 10", "link", "escape", "my  file.txt", "name.txt"], entries.Select(e => e.Name));
        var link = entries[3];
        Assert.True(link.IsLink && link.IsDirectory);
        var file = entries[5];
        // Double spaces inside a name are kept, while the date text is collapsed to single spaces.
        Assert.Equal((123L, "Jan 1 10:00", "-rw-r--r--", false), (file.Size, file.Modified, file.Permissions, file.IsDirectory));
        Assert.Equal((77L, "09-05-2025 10:17PM"), (entries[6].Size, entries[6].Modified));
        Assert.True(entries[0].IsDirectory);
    }

    /// <summary>
    /// Reserved Windows device names get an underscore prefix even with extensions, and COM10 is
    /// not treated as reserved. ?, : and tab become underscores, trailing dots and spaces are
    /// trimmed, and .. becomes an underscore.
    /// </summary>
    [Theory]
    [InlineData("con.tar.gz", "_con.tar.gz")]
    [InlineData("LPT1", "_LPT1")]
    [InlineData("COM10", "COM10")]
    [InlineData("re?port.txt. ", "re_port.txt")]
    [InlineData("a:b\tc", "a_b_c")]
    [InlineData("..", "_")]
    public void RemoteNamesBecomeSafeLocalNames(string remote, string local) => Assert.Equal(local, ListingParser.LocalFileName(remote));

    [Fact]
    public void ControlCharactersAreRefused()
    {
        RemoteName.CheckNoControlCharacters("ordinary name 😀.txt");
        Assert.Throws<BackendException>(() => RemoteName.CheckNoControlCharacters("two\nlines"));
        Assert.Throws<BackendException>(() => RemoteName.CheckNoControlCharacters("next\u0085line"));
        // Q wraps an sftp argument in double quotes and escapes quotes and backslashes with a
        // backslash; it also refuses control characters.
        Assert.Throws<BackendException>(() => SftpBackend.Q("a\rb"));
        Assert.Equal(@"""a\""b\\c""", SftpBackend.Q(@"a""b\c"));
    }
}

/*
 * Turns the text of a directory listing into RemoteEntry records, accepting Windows dir-style
 * lines and Unix long-listing lines and dropping everything else. Parse strips each line's
 * trailing carriage return and sorts directories first, links included since they are flagged as
 * directories, then by NaturalComparer. Every parsed name passes through SafeName, so only a
 * single path component survives. LocalFileName is a separate step that makes a remote name usable
 * on Windows; FolderDownload applies it and then checks where the result lands.
 */
using System.Text.RegularExpressions;

namespace GaldeLio.Core;

public static partial class ListingParser
{
    /// <summary>
    /// OfType drops the nulls ParseLine returns for noise lines.
    /// </summary>
    public static List<RemoteEntry> Parse(string text) =>
        text.Split('\n').Select(l => ParseLine(l.TrimEnd('\r'))).OfType<RemoteEntry>()
            .OrderBy(e => !e.IsDirectory)
            .ThenBy(e => e.Name, NaturalComparer.Instance)
            .ToList();

    /// Parses a single line; null for noise (prompts, headers, totals).
    public static RemoteEntry? ParseLine(string line)
    {
        if (line.StartsWith("sftp>") || line.StartsWith("total ")) return null;

        // The dir-style pattern is tried first; only lines it rejects are read as Unix listings.
        var dos = ParseDos(line);
        if (dos != null) return dos;

        // Unix long listing: perms links owner group size date time name
        if (line.Length == 0 || !"-dlbcps".Contains(line[0])) return null;
        // Example: "-rw-r--r-- 1 u g 123 Jan 5 10:00 my file.txt" gives parts[4] "123" and name
        // "my file.txt"; fewer than nine fields returns null.
        var parts = new List<string>();
        var rest = line.AsSpan();
        // first 8 whitespace-separated tokens, name is the remainder (handles spaces in names)
        for (int i = 0; i < 8; i++)
        {
            rest = rest.TrimStart(' ');
            var sp = rest.IndexOf(' ');
            if (sp < 0) return null;
            parts.Add(rest[..sp].ToString());
            // The remaining span keeps its leading space, which the next pass trims.
            rest = rest[sp..];
        }
        var name = rest.TrimStart(' ').ToString();
        if (name.Length == 0) return null;
        var isDir = line[0] == 'd';
        var isLink = line[0] == 'l';
        if (isLink)
        {
            // Only the link's own name is kept, without the " -> target" part.
            var arrow = name.IndexOf(" -> ", StringComparison.Ordinal);
            if (arrow >= 0) name = name[..arrow];
        }
        var safe = SafeName(name);
        if (safe == null) return null;
        // Size accepts only plain digits; anything else becomes 0.
        return new RemoteEntry(safe, isDir || isLink,
                               IsLink: isLink,
                               Size: long.TryParse(parts[4], System.Globalization.NumberStyles.None,
                                   System.Globalization.CultureInfo.InvariantCulture, out var size) ? size : 0,
                               Modified: $"{parts[5]} {parts[6]} {parts[7]}",
                               Permissions: parts[0]);
    }

    // "09-05-2025  22:17        <DIR>          Desktop"  /  "09-05-2025  22:17           123 name.txt"
    [GeneratedRegex(@"^(\d{2}-\d{2}-\d{2,4})\s+(\d{1,2}:\d{2}(?:AM|PM)?)\s+(<DIR>|\d+)\s+(.+)$")]
    private static partial Regex DosPattern();

    private static RemoteEntry? ParseDos(string line)
    {
        // Group 3 is "<DIR>" or digits; for "<DIR>" the size parse fails and the size is 0.
        var m = DosPattern().Match(line);
        if (!m.Success) return null;
        var safe = SafeName(m.Groups[4].Value);
        if (safe == null) return null;
        var isDir = m.Groups[3].Value == "<DIR>";
        return new RemoteEntry(safe, isDir,
                               Size: long.TryParse(m.Groups[3].Value, System.Globalization.NumberStyles.None,
                                   System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 0,
                               Modified: m.Groups[1].Value + " " + m.Groups[2].Value);
    }

    /// Single path component only; null for anything that could escape the destination folder.
    public static string? SafeName(string raw)
    {
        // "a/b/" becomes "b"; "/", "." and ".." end up null.
        var trimmed = raw.TrimEnd('/', '\\');
        var idx = trimmed.LastIndexOfAny(['/', '\\']);
        if (idx >= 0) trimmed = trimmed[(idx + 1)..];
        if (trimmed.Length == 0 || trimmed == "." || trimmed == "..") return null;
        return trimmed;
    }

    /// Replaces control characters and Windows-invalid punctuation with '_', strips trailing
    /// spaces and dots, and prefixes reserved device names.
    public static string LocalFileName(string remoteName)
    {
        // Control characters and reserved punctuation turn into '_' before trailing spaces and
        // dots go, so "a:b. " becomes "a_b".
        var cleaned = new string(remoteName.Select(ch => ch < 32 || "<>:\"/\\|?*".Contains(ch) ? '_' : ch).ToArray()).TrimEnd(' ', '.');
        // The stem is the text before the first dot, so "con.txt" becomes "_con.txt"; "COM1" is
        // prefixed but "COM10" is not.
        var stem = cleaned.Split('.')[0].ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" ||
            (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsDigit(stem[3])))
            cleaned = "_" + cleaned;
        // A name made only of dots or spaces trims to empty and becomes "_".
        return cleaned.Length == 0 ? "_" : cleaned;
    }
}

/// One directory entry, normalized across Windows and Linux ssh/sftp listing formats.
public sealed record RemoteEntry(string Name, bool IsDirectory, bool IsLink = false, long Size = 0,
                                string Modified = "", string Permissions = "");

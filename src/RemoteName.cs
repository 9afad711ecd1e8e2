using System.Globalization;
using System.Text;

namespace GaldeLio.Core;

public static class RemoteName
{
    /// Rejects control characters before a name reaches an ssh argument or a remote shell; a
    /// line break like the one odd but legal file names can carry would split the line there.
    public static void CheckNoControlCharacters(string text)
    {
        // Checks by rune, so a surrogate pair counts as one character. The Control category covers
        // tab, CR, LF, DEL and the C1 range.
        foreach (var rune in text.EnumerateRunes())
            if (Rune.GetUnicodeCategory(rune) == UnicodeCategory.Control)
                throw new BackendException("This name contains a line break or another invisible character, so GaldeLio won't send it to the server. Rename it first.");
    }
}

/*
 * Converts between one command text and a program-plus-arguments list: Split breaks text on spaces
 * and tabs while honouring single and double quotes, and Quote and Join build a command line
 * escaped with the backslash-and-quote rules Windows programs use to split their arguments.
 */
using System.Text;

namespace GaldeLio.Core;

/// <summary>
/// Turning the button's words into a program and its argument list, and an
/// argument list back into words without losing anything.
/// </summary>
public static class CommandLine
{
    /// <summary>
    /// Quotes group text and are removed, so a"b c"d is one argument ab cd; an empty quote pair
    /// still yields an empty argument, an unclosed quote runs to the end, and backslashes stay
    /// plain characters.
    /// </summary>
    public static List<string> Split(string text)
    {
        var args = new List<string>();
        var current = new StringBuilder();
        var started = false;
        char? quote = null;
        foreach (var c in text)
        {
            if (quote is { } open)
            {
                if (c == open)
                {
                    quote = null;
                }
                else
                {
                    current.Append(c);
                }
                continue;
            }
            if (c is '"' or '\'')
            {
                quote = c;
                started = true;
                continue;
            }
            if (c is ' ' or '\t')
            {
                if (started)
                {
                    args.Add(current.ToString());
                    current.Clear();
                    started = false;
                }
                continue;
            }
            current.Append(c);
            started = true;
        }
        if (started)
        {
            args.Add(current.ToString());
        }
        return args;
    }

    public static string Quote(string arg)
    {
        // Text without whitespace or double quotes passes unchanged, while an empty string becomes
        // a pair of quotes.
        if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0)
        {
            return arg;
        }
        var result = new StringBuilder("\"");
        var i = 0;
        while (true)
        {
            var backslashes = 0;
            while (i < arg.Length && arg[i] == '\\')
            {
                backslashes++;
                i++;
            }
            // Backslashes are doubled before the closing quote or an escaped quote and kept as
            // they are elsewhere: a b\ becomes "a b\\" and say "x" becomes "say \"x\"".
            if (i == arg.Length)
            {
                result.Append('\\', backslashes * 2);
                break;
            }
            if (arg[i] == '"')
            {
                result.Append('\\', backslashes * 2 + 1).Append('"');
            }
            else
            {
                result.Append('\\', backslashes).Append(arg[i]);
            }
            i++;
        }
        return result.Append('"').ToString();
    }

    /// <summary>
    /// The program name is quoted by the same rules as each argument.
    /// </summary>
    public static string Join(string exe, IEnumerable<string> args) =>
        string.Join(' ', new[] { exe }.Concat(args).Select(Quote));
}

using System.Text;
using System.Text.Json.Nodes;

namespace GaldeLio.Core.Kube;

/// <summary>
/// A very small YAML → JSON-tree reader. <b>Only as much as a kubeconfig needs</b>:
/// nested mappings and sequences (block style), scalars, quoted texts, comments,
/// block scalars, one-line flow lists and line indentation. Anchors, aliases, tags,
/// multi-document files, flow mappings (<c>{…}</c>) and nested flow lists are
/// recognised and <b>rejected with a clear error</b> instead of being mis-read. The
/// result is a <see cref="JsonObject"/>/<see cref="JsonArray"/> tree so one kubeconfig
/// parser reads both YAML and JSON.
/// </summary>
public static class MiniYaml
{
    /// <summary>
    /// Returns null for null, empty or comment-only text. Unsupported or inconsistent input throws
    /// a FormatException naming a 1-based line.
    /// </summary>
    public static JsonNode? Parse(string text)
    {
        // CRLF and lone CR become LF before splitting, so indentation and line numbers are the
        // same on every platform. Split always yields at least one line, which Error relies on.
        var r = new Reader((text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList());
        r.SkipDocumentStart();
        if (!r.HasMore) return null;
        var node = r.ParseNode(0);
        // Anything left here lies outside the root node, e.g. a "- x" at column 0 after a root
        // mapping.
        if (r.HasMore)
            throw r.Error("unexpected content (is the indentation consistent?)");
        return node;
    }

    /// <summary>Reader over the prepared lines (comments/empty lines may remain, skipped).</summary>
    private sealed class Reader
    {
        private readonly List<string> _lines;
        private int _pos;

        public Reader(List<string> lines) => _lines = lines;

        /// <summary>Whether at least one node follows.</summary>
        public bool HasMore
        {
            // This is not a pure check: it moves past blank and comment lines, and it can throw on
            // a document marker.
            get { SkipBlank(); return _pos < _lines.Count; }
        }

        /// <summary>Error with a rough line number for diagnostics.</summary>
        public FormatException Error(string what)
            => new($"Kubeconfig line {Math.Min(_pos, _lines.Count - 1) + 1}: {what}.");

        /// <summary>A leading <c>---</c> line is skipped, anything later is a multi-document error.</summary>
        public void SkipDocumentStart()
        {
            while (_pos < _lines.Count && _lines[_pos].Trim() is var t && (t.Length == 0 || t.StartsWith('#'))) _pos++;
            if (_pos < _lines.Count && _lines[_pos].Trim() == "---")
                _pos++;
        }

        // ---------------- lines ----------------

        /// <summary>Skip empty/comment lines; a multi-document marker is an error.</summary>
        private void SkipBlank()
        {
            while (_pos < _lines.Count)
            {
                var t = _lines[_pos].Trim();
                // Only whole-line comments are skipped here; trailing comments are removed by
                // StripComment.
                if (t.Length == 0 || t.StartsWith('#')) { _pos++; continue; }
                if (t == "---" || t == "...")
                    throw Error("several YAML documents in one file aren't supported");
                // Every node's line passes here, so a tab-indented key is refused wherever it stands.
                if (_lines[_pos].TrimStart(' ').StartsWith('\t'))
                    throw Error("tabs can't be used for indentation");
                return;
            }
        }

        /// <summary>Number of leading spaces.</summary>
        private static int Indent(string line) => line.Length - line.TrimStart(' ').Length;

        /// <summary><c>-</c> alone (empty item) or <c>- …</c>.</summary>
        private static bool IsSeqItem(string content)
            => content == "-" || content.StartsWith("- ", StringComparison.Ordinal);

        // ---------------- structure ----------------

        /// <summary>The node that starts with the line that's up next (at least <paramref name="min"/> indentation).</summary>
        public JsonNode? ParseNode(int min)
        {
            SkipBlank();
            if (_pos >= _lines.Count) return null;
            int ind = Indent(_lines[_pos]);
            // A shallower line belongs to an enclosing node; null tells the caller the value is
            // empty.
            if (ind < min) return null;
            // Only a tab right after the leading spaces is rejected; a tab inside the value is
            // kept.
            if (_lines[_pos].Contains('\t') && _lines[_pos].TrimStart(' ').StartsWith('\t'))
                throw Error("tabs can't be used for indentation");
            string t = StripComment(_lines[_pos].Trim());

            // The sequence test comes first, so "- a: b" is a list item rather than a key "- a".
            if (IsSeqItem(t)) return ParseSeq(ind);
            if (FindKeyEnd(t) >= 0) return ParseMap(ind);

            // A single scalar (e.g. the only value in the document)
            _pos++;
            return Scalar(t);
        }

        /// <summary>A mapping whose lines are indented to <paramref name="indent"/>; sibling keys follow in line.</summary>
        private JsonObject ParseMap(int indent)
        {
            var obj = new JsonObject();
            while (true)
            {
                SkipBlank();
                if (_pos >= _lines.Count) break;
                string raw = _lines[_pos];
                int ind = Indent(raw);
                if (ind < indent) break;
                // Nested values are consumed through Value, so a deeper line reaching this point
                // belongs to no key.
                if (ind > indent) throw Error("this line is indented more than the ones before it");
                string t = StripComment(raw.Trim());
                if (IsSeqItem(t))
                    break; // a list belongs to the enclosing node
                int end = FindKeyEnd(t);
                if (end < 0) throw Error("expected \"key: value\"");

                // Keys are unquoted before the duplicate check, so a and "a" collide.
                string key = Unquote(t.Substring(0, end).Trim());
                string rest = t.Substring(end + 1).Trim();
                _pos++;
                if (obj.ContainsKey(key)) throw Error("\"" + key + "\" appears twice");
                // A nested value must be indented deeper than this key, except a dash list, which
                // may sit on the key's own column.
                obj[key] = Value(rest, indent);
            }
            return obj;
        }

        /// <summary>A sequence whose items are indented to <paramref name="indent"/> on the <c>-</c> column.</summary>
        private JsonArray ParseSeq(int indent)
        {
            var arr = new JsonArray();
            while (true)
            {
                SkipBlank();
                if (_pos >= _lines.Count) break;
                string raw = _lines[_pos];
                int ind = Indent(raw);
                string t = StripComment(raw.Trim());
                // Only a dash on exactly this column continues the list; a shallower line ends it.
                if (ind != indent || !IsSeqItem(t))
                {
                    if (ind > indent) throw Error("unexpected indentation in a list");
                    break;
                }
                // Drops the "- " plus any further spaces before the item text.
                string after = t.Length == 1 ? "" : t.Substring(2).TrimStart();
                if (after.Length == 0)
                {
                    _pos++;                                    // "- " alone
                    // The item's content must be deeper than the dash, otherwise the item is null:
                    // "-" followed by "- b" gives [null, "b"].
                    arr.Add(ParseNode(indent + 1));
                }
                else if (FindKeyEnd(after) >= 0 && !after.StartsWith('{') && !after.StartsWith('['))
                {
                    // "- name: context" – a mapping whose first line shares the dash line
                    int fieldInd = indent + (t.Length - after.Length);
                    // For "  - name: a", indent is 2 and after is "name: a", so fieldInd = 2 + (9
                    // - 7) = 4. The line is rewritten in place so ParseMap sees the first key on
                    // the same column as the following "    cluster: x" lines. The line count
                    // doesn't change, so error numbers stay right.
                    _lines[_pos] = new string(' ', fieldInd) + after;
                    arr.Add(ParseMap(fieldInd));
                }
                else
                {
                    // Items starting with { or [ land here even if they contain ": ", so Scalar
                    // parses or rejects them.
                    _pos++;
                    // Passing the dash column means a "- |" block body must be indented deeper
                    // than the dash.
                    arr.Add(Value(after, indent));
                }
            }
            return arr;
        }

        /// <summary>The value to the right of a key; multi-line values start below the key.</summary>
        private JsonNode? Value(string rest, int parentIndent)
        {
            // With no value, a dash list on the key's column (as in "contexts:" then "- name: …")
            // or a deeper line becomes the value; anything else makes the key null.
            if (rest.Length == 0)
            {
                // as a block- or sequence value at the "normal" level, otherwise null
                SkipBlank();
                if (_pos >= _lines.Count) return null;
                int ind = Indent(_lines[_pos]);
                string c = _lines[_pos].Trim();
                if (ind > parentIndent) return ParseNode(parentIndent + 1);
                if (ind == parentIndent && IsSeqItem(StripComment(c))) return ParseSeq(ind);
                return null;
            }
            char c0 = rest[0];
            if (c0 == '>' || c0 == '|') return BlockScalar(rest, parentIndent);
            // This is checked only at the start of the value; & or * later in the text stays
            // literal.
            if (c0 is '&' or '*' or '!') throw Error("YAML anchors, aliases and tags aren't supported");
            return Scalar(rest);
        }

        /// <summary><c>|</c>/<c>|-</c>/<c>|+</c> (literal) and <c>&gt;</c>/<c>&gt;-</c>/<c>&gt;+</c> (folded) scalars.</summary>
        private JsonNode? BlockScalar(string header, int parentIndent)
        {
            bool folded = header[0] == '>';
            // "-" drops every trailing line break and "+" keeps them all; with neither, exactly
            // one is kept.
            bool strip = header.Contains('-');
            bool keep = header.Contains('+');
            var body = new List<string>();
            int? bodyIndent = null;
            while (_pos < _lines.Count)
            {
                string line = _lines[_pos];
                // Blank lines stay in the body until a shallower line appears; trailing ones are
                // counted below.
                if (line.Trim().Length == 0) { body.Add(""); _pos++; continue; }
                int ind = Indent(line);
                if (ind <= parentIndent) break;
                // The first non-blank line fixes the body column, and that many spaces are cut
                // from every later line.
                bodyIndent ??= ind;
                // A line indented between the parent and the body column ends the scalar.
                if (ind < bodyIndent.Value) break;
                body.Add(line.Substring(bodyIndent.Value));
                _pos++;
            }
            int trailing = 0;
            while (body.Count > 0 && body[body.Count - 1].Length == 0) { body.RemoveAt(body.Count - 1); trailing++; }
            // Folding: a single line break becomes a space, and each blank line becomes "\n", so the
            // lines "a", "", "b" give "a\nb". Spaces inside a line stay as written.
            string s = folded ? string.Concat(body.Select((l, i) => l.Length == 0 ? "\n" : i > 0 && body[i - 1].Length > 0 ? " " + l : l)) : string.Join("\n", body);
            if (!strip && body.Count > 0) s += "\n";             // "clip": exactly one trailing line break
            // Keep: a body "a" followed by two blank lines yields "a\n\n\n".
            if (keep) s += new string('\n', trailing);
            return JsonValue.Create(s);
        }

        // ---------------- scalars ----------------

        /// <summary>A plain scalar, quoted text, or an inline flow collection (on one line).</summary>
        private JsonNode? Scalar(string s)
        {
            s = s.Trim();
            switch (s)
            {
                // Empty text is null; other spellings such as "yes" or "nil" stay strings.
                case "~": case "null": case "Null": case "NULL": case "": return null;
                case "true": case "True": case "TRUE": return JsonValue.Create(true);
                case "false": case "False": case "FALSE": return JsonValue.Create(false);
                case "{}": return new JsonObject();
                case "[]": return new JsonArray();
            }
            // s is non-empty here because "" returned above. Each item goes through Scalar, so
            // quoting and null apply per item.
            if (s[0] == '[' && s[s.Length - 1] == ']')
            {
                var arr = new JsonArray();
                foreach (var item in SplitFlow(s.Substring(1, s.Length - 2)))
                    arr.Add(Scalar(item));
                return arr;
            }
            if (s[0] == '{') throw Error("inline { … } mappings aren't supported");
            char q = s[0];
            if (q == '"' || q == '\'') return JsonValue.Create(Unquote(s));
            // Plain scalars, including numbers like 443, stay JSON strings; no numeric conversion
            // happens.
            return JsonValue.Create(s);
        }

        /// <summary>Splits a flow list by top-level commas (quotes may contain commas).</summary>
        private IEnumerable<string> SplitFlow(string inner)
        {
            var parts = new List<string>();
            var cur = new StringBuilder();
            char? quote = null;
            foreach (char ch in inner)
            {
                if (quote != null)
                {
                    cur.Append(ch);
                    if (ch == quote) quote = null;
                    continue;
                }
                // The quotes stay in the item so Scalar can unquote it. A doubled '' closes and
                // reopens the span, so both characters are kept.
                if (ch == '"' || ch == '\'') { quote = ch; cur.Append(ch); continue; }
                if (ch == '[' || ch == '{') throw Error("nested [ ] or { } lists aren't supported");
                if (ch == ',') { parts.Add(cur.ToString()); cur.Clear(); continue; }
                cur.Append(ch);
            }
            if (cur.ToString().Trim().Length > 0 || parts.Count > 0) parts.Add(cur.ToString());
            // Empty items are dropped, so "[a,,b,]" yields two items.
            return parts.Where(p => p.Trim().Length > 0);
        }

        /// <summary>Inner text of a quoted text (double quotes with the usual escapes).</summary>
        private string Unquote(string s)
        {
            // In single quotes the only escape is '' for one '.
            if (s.Length >= 2 && s[0] == '\'' && s[s.Length - 1] == '\'')
                return s.Substring(1, s.Length - 2).Replace("''", "'");
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
            {
                var sb = new StringBuilder();
                for (int i = 1; i < s.Length - 1; i++)
                {
                    // A backslash right before the closing quote is kept as a literal character.
                    if (s[i] != '\\' || i + 1 >= s.Length - 1) { sb.Append(s[i]); continue; }
                    char e = s[++i];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case '0': sb.Append('\0'); break;
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'u':
                            if (i + 4 < s.Length - 1 && int.TryParse(s.AsSpan(i + 1, 4),
                                    System.Globalization.NumberStyles.HexNumber, null, out int cp))
                            { sb.Append((char)cp); i += 4; }
                            else sb.Append("\\u");
                            break;
                        // Unknown escapes keep both the backslash and the character.
                        default: sb.Append('\\').Append(e); break;
                    }
                }
                return sb.ToString();
            }
            if (s.Length > 0 && (s[0] == '"' || s[0] == '\''))
                throw Error("a quoted text isn't closed");
            return s;
        }

        /// <summary>Index of the <c>:</c> that separates key and value (a colon only counts before a space/end); -1 if none.</summary>
        private static int FindKeyEnd(string content)
        {
            if (content.Length == 0) return -1;
            int i = 0;
            // For a quoted key, the scan runs to the closing quote, skipping \x in double quotes
            // and '' in single quotes. The colon must follow that quote directly.
            if (content[0] == '"' || content[0] == '\'')
            {
                char q = content[0];
                for (i = 1; i < content.Length && (content[i] != q || (q == '\'' && i + 1 < content.Length && content[i + 1] == '\'')); i += (content[i] == '\\' && q == '"') || (q == '\'' && content[i] == '\'') ? 2 : 1) { }
                i++;
                return i < content.Length && content[i] == ':' && (i + 1 == content.Length || content[i + 1] == ' ') ? i : -1;
            }
            for (; i < content.Length; i++)
                if (content[i] == ':' && (i + 1 == content.Length || content[i + 1] == ' '))
                    return i;
            return -1;
        }

        /// <summary>Removes a <c>#</c> comment, unless the <c>#</c> sticks to a preceding character (hex color/fragment).</summary>
        private static string StripComment(string s)
        {
            char? quote = null;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (quote != null)
                {
                    // A doubled '' inside single quotes is one apostrophe, not the end of the span.
                    if ((ch == '\\' && quote == '"') || (ch == '\'' && quote == '\'' && i + 1 < s.Length && s[i + 1] == '\'')) { i++; continue; }
                    if (ch == quote) quote = null;
                    continue;
                }
                // A quote opens only at the start or after a space, comma, dash, colon or [, so
                // the apostrophe in "don't" starts no quoted span.
                if ((ch == '"' || ch == '\'') && (i == 0 || s[i - 1] is ' ' or ',' or '-' or ':' or '['))
                { quote = ch; continue; }
                if (ch != '#' || (i != 0 && s[i - 1] != ' ')) continue;
                return s.Substring(0, i).TrimEnd();
            }
            return s;
        }
    }
}

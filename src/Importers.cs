/*
 * Reads connection lists from an ssh client config file and from an XML file of server elements
 * nested in groups. SshConfig scans line by line: each Host line opens a new batch with one
 * Connection per literal alias, and later keywords apply to every connection in that batch until
 * the next Host or Match flushes it into the result. RdcMan reads each server element, preferring
 * values under its properties child, and builds the group path from enclosing group names. File
 * and XML errors are not caught.
 */
using System.Xml.Linq;

namespace GaldeLio.Core;

public static class Importers
{
    public static string DefaultSshConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "config");

    public static List<Connection> SshConfig(string? path = null)
    {
        var text = File.ReadAllText(path ?? DefaultSshConfigPath);
        var result = new List<Connection>();
        var current = new List<Connection>();
        // After a Match line the batch is empty, so keywords in that block change nothing.
        void Flush() { result.AddRange(current); current = new(); }
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // The key ends at the first space, tab or '='; for "Port = 2222" the key is "port" and
            // the value trims to "2222".
            var sep = line.IndexOfAny([' ', '\t', '=']);
            if (sep < 0) continue;
            var key = line[..sep].ToLowerInvariant();
            var value = line[(sep + 1)..].Trim(' ', '=', '\t', '"');
            switch (key)
            {
                case "host":
                    Flush();
                    foreach (var alias in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Patterns and negations are skipped, so "Host web* db1" yields only db1.
                        if (alias.Contains('*') || alias.Contains('?') || alias.StartsWith('!')) continue;
                        current.Add(new Connection { Name = alias, Host = alias, Group = "SSH Config" });
                    }
                    break;
                case "match": Flush(); break;
                // HostName is kept only as a note; Host stays the alias.
                case "hostname": current.ForEach(c => c.Notes = "HostName " + value + " (from ssh config)"); break;
                case "user": current.ForEach(c => c.Username = value); break;
                // A value that does not parse falls back to 22.
                case "port": current.ForEach(c => c.Port = int.TryParse(value, out var p) ? p : 22); break;
                case "identityfile": current.ForEach(c => c.IdentityFile = value); break;
            }
        }
        // Flushes the last block, which has no following Host line.
        Flush();
        return result;
    }

    public static List<Connection> RdcMan(string path)
    {
        var doc = XDocument.Load(path);
        var result = new List<Connection>();
        foreach (var server in doc.Descendants("server"))
        {
            string? Text(string element)
            {
                var node = server.Element("properties")?.Element(element) ?? server.Element(element);
                return node?.Value.Trim();
            }
            var name = Text("name");
            if (string.IsNullOrEmpty(name)) continue;
            var c = new Connection { Kind = ConnectionKind.Rdp, Port = 3389 };
            var colon = name.LastIndexOf(':');
            // "srv01:3390" gives host "srv01" and port 3390; a non-numeric suffix leaves the name
            // whole with port 3389.
            if (colon >= 0 && int.TryParse(name[(colon + 1)..], out var port)) { c.Port = port; name = name[..colon]; }
            c.Host = name;
            var display = Text("displayName");
            c.Name = string.IsNullOrEmpty(display) ? name : display;
            c.Username = server.Element("logonCredentials")?.Element("userName")?.Value.Trim() ?? "";
            c.RdpDomain = server.Element("logonCredentials")?.Element("domain")?.Value.Trim() ?? "";
            // Ancestors yields the nearest group first, so Reverse gives outermost first, e.g.
            // "Prod / Web".
            var groups = server.Ancestors("group")
                .Select(g => g.Element("properties")?.Element("name")?.Value.Trim())
                .Where(n => !string.IsNullOrEmpty(n))
                .Reverse().ToList();
            c.Group = groups.Count == 0 ? "RDCMan" : string.Join(" / ", groups);
            result.Add(c);
        }
        return result;
    }
}

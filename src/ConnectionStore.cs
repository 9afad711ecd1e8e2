using System.Text.Json;
using System.Text.Json.Serialization;

namespace GaldeLio.Core;

/// <summary>
/// Decodes a saved connection, which can be missing almost any field. Kind is given in its full
/// form ("ssh", "rdp", ...), and booleans are true/false rather than 0/1.
/// </summary>
public sealed class ConnectionJsonConverter : JsonConverter<Connection>
{
    /// <summary>
    /// The whole value is parsed into a JsonDocument so keys can come in any order and any of them
    /// can be missing. A wrong type throws JsonException, which fails the whole list; the
    /// ConnectionStore constructor then moves the file aside.
    /// </summary>
    public override Connection Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the object from the reader, which leaves the reader past it as a
        // converter must.
        using var doc = JsonDocument.ParseValue(ref reader);
        var r = doc.RootElement;
        string Str(string key, string def)
        {
            // A missing key gives the default, but a key that is present and not text throws. That
            // includes JSON null.
            if (!r.TryGetProperty(key, out var v)) return def;
            if (v.ValueKind != JsonValueKind.String) throw new JsonException($"\"{key}\" must be text.");
            return v.GetString()!;
        }
        bool Bool(string key, bool def)
        {
            if (!r.TryGetProperty(key, out var v)) return def;
            return v.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw new JsonException($"\"{key}\" must be true or false.")
            };
        }
        int? Int(string key)
        {
            if (!r.TryGetProperty(key, out var v)) return null;
            // A fraction or a value outside Int32 throws. For example, 3.5 or 3000000000 as "port"
            // rejects the file.
            return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
                ? n : throw new JsonException($"\"{key}\" must be a whole number.");
        }
        // TryGetProperty throws InvalidOperationException on a non-object. This check must run
        // before any lookup so a bad entry still surfaces as JsonException.
        if (r.ValueKind != JsonValueKind.Object)
            throw new JsonException("A saved connection must be a JSON object.");
        // Every field falls back to the value this new Connection already carries.
        var c = new Connection();
        if (r.TryGetProperty("id", out var id))
        {
            if (id.ValueKind != JsonValueKind.String || !Guid.TryParse(id.GetString(), out var g))
                throw new JsonException("\"id\" must be a UUID.");
            c.Id = g;
        }
        c.Name = Str("name", c.Name);
        c.Group = Str("group", c.Group);
        // Kind is resolved before anything that depends on it: the linuxManagement upgrade and the
        // default port.
        if (r.TryGetProperty("kind", out var k))
        {
            var key = k.ValueKind == JsonValueKind.String ? k.GetString() : null;
            // "x2go" is no longer a kind of its own; it is read as Linux.
            c.Kind = string.Equals(key, "x2go", StringComparison.OrdinalIgnoreCase)
                ? ConnectionKind.Linux
                : (ConnectionKinds.FromKey(key) ?? throw new JsonException("Unknown connection kind."));
        }
        // SSH used to carry a separate "Enable Linux management" switch. An SSH connection with
        // that flag set is a Linux connection now.
        if (c.Kind == ConnectionKind.Ssh && Bool("linuxManagement", false))
            c.Kind = ConnectionKind.Linux;
        c.Host = Str("host", c.Host);
        // The default port is taken from the final kind, so a stored "ssh" with linuxManagement
        // gets Linux's default.
        c.Port = Int("port") ?? ConnectionKinds.DefaultPort(c.Kind);
        c.Username = Str("username", c.Username);
        c.HasPassword = Bool("hasPassword", c.HasPassword);
        c.AutoLogin = Bool("autoLogin", c.AutoLogin);
        c.IdentityFile = Str("identityFile", c.IdentityFile);
        c.ExtraArgs = Str("extraArgs", c.ExtraArgs);
        c.FtpUseTls = Bool("ftpUseTLS", c.FtpUseTls);
        c.RdpDomain = Str("rdpDomain", c.RdpDomain);
        c.RdpFullScreen = Bool("rdpFullScreen", c.RdpFullScreen);
        c.RdpWidth = Int("rdpWidth") ?? c.RdpWidth;
        c.RdpHeight = Int("rdpHeight") ?? c.RdpHeight;
        c.RdpFixedResolution = Bool("rdpFixedResolution", c.RdpFixedResolution);
        // Unlike Int, a wrong type or out-of-range number here is ignored rather than failing the
        // file.
        if (r.TryGetProperty("agentMaxHeight", out var maxHeight) &&
            maxHeight.ValueKind == JsonValueKind.Number && maxHeight.TryGetInt32(out var maxPixels))
            c.AgentMaxHeight = Share.AgentDisplay.ValidHeight(maxPixels);
        // The default here is false, not Connection's own. Write stores this key only for Agent
        // connections, so every other kind reads false.
        c.AgentAutoResolution = Bool("agentAutoResolution", false);
        // The wake address is read only for a Mac agent and only when it is text. Anything else is
        // ignored silently.
        if (c.IsMacAgent && r.TryGetProperty("agentWakeMacAddress", out var wakeMac) &&
            wakeMac.ValueKind == JsonValueKind.String)
            c.AgentWakeMacAddress = Share.AgentWake.NormalizeMacAddress(wakeMac.GetString());

        c.RdpMultiMonitor = Bool("rdpMultiMonitor", c.RdpMultiMonitor);
        c.RdpRedirectDrives = Bool("rdpRedirectDrives", c.RdpRedirectDrives);
        c.RdpExternal = Bool("rdpExternal", c.RdpExternal);
        c.RdpShareClipboard = Bool("rdpShareClipboard", c.RdpShareClipboard);
        // Strict: a non-text or unknown provider rejects the file. Write stores it only for cloud
        // kinds.
        if (r.TryGetProperty("cloudProvider", out var cp))
            c.CloudProvider = cp.ValueKind == JsonValueKind.String && CloudProviders.FromKey(cp.GetString()) is {} p
                ? p : throw new JsonException("\"cloudProvider\" must be one of azure, aws, gcp.");
        c.CloudAccount = Str("cloudAccount", c.CloudAccount);
        c.CloudScope = Str("cloudScope", c.CloudScope);
        c.WebTrustedCertificates = Str("webTrustedCertificates", c.WebTrustedCertificates);
        c.VncExternal = Bool("vncExternal", c.VncExternal);
        c.KubeServer = Str("kubeServer", c.KubeServer);
        c.Notes = Str("notes", c.Notes);
        return c;
    }

    /// <summary>
    /// Kind-specific keys are written only for their kind, so a reader of any other kind takes its
    /// defaults for them.
    /// </summary>
    public override void Write(Utf8JsonWriter w, Connection c, JsonSerializerOptions options)
    {
        w.WriteStartObject();   // keys in a fixed order
        // An agent height that ValidHeight refuses is left out of the file.
        if (Share.AgentDisplay.ValidHeight(c.AgentMaxHeight) is { } agentMax)
            w.WriteNumber("agentMaxHeight", agentMax);
        if (c.Kind == ConnectionKind.Agent)
            w.WriteBoolean("agentAutoResolution", c.AgentAutoResolution);
        if (c.IsMacAgent && Share.AgentWake.NormalizeMacAddress(c.AgentWakeMacAddress) is { } wakeMac)
            w.WriteString("agentWakeMacAddress", wakeMac);
        w.WriteBoolean("autoLogin", c.AutoLogin);
        if (ConnectionKinds.IsCloud(c.Kind))
        {
            w.WriteString("cloudAccount", c.CloudAccount);
            w.WriteString("cloudProvider", CloudProviders.Key(c.CloudProvider));
            w.WriteString("cloudScope", c.CloudScope);
        }
        w.WriteString("extraArgs", c.ExtraArgs);
        w.WriteBoolean("ftpUseTLS", c.FtpUseTls);
        w.WriteString("group", c.Group);
        w.WriteBoolean("hasPassword", c.HasPassword);
        w.WriteString("host", c.Host);
        // Written upper-case; Read's Guid.TryParse accepts either case.
        w.WriteString("id", c.Id.ToString("D").ToUpperInvariant());
        w.WriteString("identityFile", c.IdentityFile);
        // Linux is stored as "ssh" plus linuxManagement=true. Read turns exactly that pair back
        // into Linux, so the kind survives a round trip.
        w.WriteString("kind", c.Kind == ConnectionKind.Linux ? "ssh" : ConnectionKinds.Key(c.Kind));
        if (c.Kind == ConnectionKind.Linux)
            w.WriteBoolean("linuxManagement", true);
        if (c.Kind == ConnectionKind.Kubernetes)
            w.WriteString("kubeServer", c.KubeServer);
        w.WriteString("name", c.Name);
        w.WriteString("notes", c.Notes);
        w.WriteNumber("port", c.Port);
        w.WriteString("rdpDomain", c.RdpDomain);
        w.WriteBoolean("rdpExternal", c.RdpExternal);
        // Absent when false; Read then falls back to Connection's default for it.
        if (c.RdpFixedResolution) w.WriteBoolean("rdpFixedResolution", true);
        w.WriteBoolean("rdpFullScreen", c.RdpFullScreen);
        w.WriteNumber("rdpHeight", c.RdpHeight);
        w.WriteBoolean("rdpMultiMonitor", c.RdpMultiMonitor);
        w.WriteBoolean("rdpRedirectDrives", c.RdpRedirectDrives);
        w.WriteBoolean("rdpShareClipboard", c.RdpShareClipboard);
        w.WriteNumber("rdpWidth", c.RdpWidth);
        w.WriteString("username", c.Username);
        if (c.Kind == ConnectionKind.Vnc) w.WriteBoolean("vncExternal", c.VncExternal);
        if (c.Kind is ConnectionKind.Vnc or ConnectionKind.Web)
            w.WriteString("webTrustedCertificates", c.WebTrustedCertificates);
        w.WriteEndObject();
    }
}

/// <summary>
/// Your saved server list, kept in <c>connections.json</c>. Passwords are not in this file.
/// </summary>
public sealed class ConnectionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;
    private List<Connection> _connections = [];

    /// <summary>Called whenever the list changes.</summary>
    public event Action? Changed;

    /// <summary>
    /// True while <see cref="ReplaceFromSync"/> or <see cref="RefreshView"/> is inside its
    /// <see cref="Changed"/> notifications, so a subscriber can tell <i>who</i> changed the list —
    /// for instance so a list just pulled from the cloud is not uploaded straight back.
    /// </summary>
    public bool ApplyingSync { get; private set; }

    /// <summary>Replaces the whole list from the cloud; <see cref="Changed"/> fires with <see cref="ApplyingSync"/> set.</summary>
    public void ReplaceFromSync(IEnumerable<Connection> list)
    {
        // The flag is set before Save because Save raises Changed. The finally clears it even if
        // cloning or saving throws.
        ApplyingSync = true;
        try
        {
            // The store keeps Clone() results, not the caller's objects.
            _connections = list.Select(c => c.Clone()).ToList();
            Save();
        }
        finally { ApplyingSync = false; }
    }

    /// <summary>
    /// Set when the server list could not be read and has to start empty, or could not be saved.
    /// The bad file is moved aside first — wiping it on the next save would be unrecoverable,
    /// since every server detail lives in one place.
    /// </summary>
    public string? Problem { get; set; }

    /// <summary>
    /// GaldeLio's own folder under the user's application data; it holds the server list.
    /// <c>GALDELIO_DATA_DIR</c> relocates the whole data folder.
    /// </summary>
    public static string SupportDirectory
    {
        get
        {
            var forced = Environment.GetEnvironmentVariable("GALDELIO_DATA_DIR");
            // An empty variable counts as unset.
            var dir = forced is { Length: > 0 }
                ? forced
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "GaldeLio");
            // Created on every read, so callers can write straight into the returned folder.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public ConnectionStore(string? path = null)
    {
        _path = path ?? Path.Combine(SupportDirectory, "connections.json");
        // No file is an ordinary first run: the list is empty and Problem stays null.
        if (!File.Exists(_path)) return;
        try
        {
            var list = JsonSerializer.Deserialize<List<Connection>>(File.ReadAllText(_path), JsonOptions);
            // A file holding JSON null yields an empty list.
            _connections = list ?? [];
        }
        catch (Exception failure)
        {
            // Lose the bad copy rather than the server list: move it aside, so a later save doesn't
            // destroy the only copy of every server, then say so.
            // The suffix is a second-resolution stamp — two garbled copies in one minute shouldn't
            // overwrite each other, because the first may be all there is of the list.
            var stamp = System.DateTime.Now.ToString("yyyy-MM-dd-HHmmss",
                System.Globalization.CultureInfo.InvariantCulture);
            var aside = Path.Combine(Path.GetDirectoryName(_path)!,
                "connections.unreadable-" + stamp + ".json");
            try
            {
                // Move without overwrite throws if a copy with this stamp already exists. Two
                // failures in the same second therefore end up in the blocked branch below.
                File.Move(_path, aside);
                Problem = $"GaldeLio couldn't read your saved connections ({failure.Message}). " +
                          $"The file was kept as \"{Path.GetFileName(aside)}\" in the same folder, " +
                          "and the server list starts empty.";
            }
            catch
            {
                // Couldn't move it aside either: refuse to save over it rather than destroy the list.
                _saveBlocked = true;
                Problem = $"GaldeLio couldn't read your saved connections ({failure.Message}). " +
                          "To protect the file, changes you make now won't be saved until the file is " +
                          "fixed and GaldeLio is restarted.";
            }
        }
    }

    /// <summary>Where the connections are saved, so they're easy to back up or delete.</summary>
    public string FilePath => _path;

    /// <summary>
    /// The live list, including hidden connections. Later changes show through it.
    /// </summary>
    public IReadOnlyList<Connection> Connections => _connections;

    /// <summary>
    /// Hides connections from what's on screen.
    ///
    /// The app sets this. Everything that mutates below — Delete, Upsert, Import, Merge — runs
    /// against the <i>unfiltered</i> list, so <c>Save()</c> writes every connection, hidden ones
    /// included: hiding must never delete a saved entry.
    /// </summary>
    public Func<Connection, bool>? Hidden { get; set; }

    /// <summary>What's on screen: the list, minus anything hidden.</summary>
    public IReadOnlyList<Connection> Visible =>
        Hidden is { } h ? _connections.Where(c => !h(c)).ToList() : _connections;

    /// <summary>
    /// Fires <see cref="Changed"/> without touching the list — for when something a view depends
    /// on changed instead of the list itself, such as what is hidden.
    /// </summary>
    public void RefreshView()
    {
        // The previous value is restored rather than false, so calling this from inside a sync
        // notification doesn't clear the flag early.
        var was = ApplyingSync;
        ApplyingSync = true;
        try { Changed?.Invoke(); }
        finally { ApplyingSync = was; }
    }

    /// <summary>Distinct groups: named groups first, A→Z, then ungrouped connections.</summary>
    public IReadOnlyList<string> Groups =>
        Visible.Select(c => c.Group).Distinct()
               .OrderBy(g => g.Length == 0)
               .ThenBy(g => g, NaturalComparer.Instance)
               .ToList();

    /// <summary>Connections in one group, filtered, sorted A→Z — same order the UI shows.</summary>
    public IReadOnlyList<Connection> InGroup(string group, string filter) =>
        Visible.Where(c => c.Group == group)
               .Where(c => filter.Length == 0
                        || c.DisplayName.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                        || c.Host.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                        || c.Username.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
               .OrderBy(c => c.DisplayName, NaturalComparer.Instance)
               .ToList();

    /// <summary>
    /// The first match. Upsert and Import keep one entry per Id.
    /// </summary>
    public Connection? Find(Guid id) => _connections.FirstOrDefault(c => c.Id == id);
    public bool Contains(Guid id) => _connections.Any(c => c.Id == id);

    public void Upsert(Connection conn)
    {
        // A clone is stored. Later edits to conn reach the store only through another Upsert.
        var i = _connections.FindIndex(c => c.Id == conn.Id);
        if (i >= 0) _connections[i] = conn.Clone(); else _connections.Add(conn.Clone());
        Save();
    }

    public void Delete(IEnumerable<Guid> ids)
    {
        // Duplicate or unknown ids are harmless. Save and Changed run even when nothing was
        // removed.
        var set = ids.ToHashSet();
        _connections.RemoveAll(c => set.Contains(c.Id));
        Save();
    }

    public void RenameGroup(string oldName, string newName)
    {
        // Renaming onto an existing group merges the two. Renaming to "" makes the entries
        // ungrouped, which sorts last in Groups.
        foreach (var c in _connections.Where(c => c.Group == oldName)) c.Group = newName;
        Save();
    }

    /// <summary>
    /// Sets whether a connection has a stored password, writing to disk only when it actually changed.
    /// </summary>
    public void SetHasPassword(Guid id, bool has)
    {
        var c = Find(id);
        // An unknown id is ignored.
        if (c == null || c.HasPassword == has) return;
        c.HasPassword = has;
        Save();
    }

    /// <summary>
    /// Adds imported connections. One with a known Id replaces it; one that matches an existing
    /// connection under another Id is skipped.
    /// </summary>
    public (int added, int updated, int skipped) Import(IEnumerable<Connection> imported, Func<Guid, bool> hasPasswordHere)
    {
        // Duplicates are checked against the list as it grows, so repeats within one import are
        // skipped too. Names and hosts compare exactly and case-sensitively.
        int added = 0, updated = 0, skipped = 0;
        foreach (var item in imported)
        {
            var c = item.Clone();
            // Whether a password exists for a connection is asked here; an imported file's own
            // flag cannot be trusted.
            c.HasPassword = hasPasswordHere(c.Id);
            var existing = _connections.FindIndex(e => e.Id == c.Id);
            // The imported entry replaces the local one whole; nothing local is merged in.
            if (existing >= 0) { _connections[existing] = c; updated++; continue; }
            // The same connection under a different Id is not added a second time.
            if (_connections.Any(e => e.Kind == c.Kind && e.Host == c.Host && e.Port == c.Port
                    && e.Username == c.Username && e.Name == c.Name)) { skipped++; continue; }
            _connections.Add(c);
            added++;
        }
        Save();
        return (added, updated, skipped);
    }

    /// <summary>
    /// Adds discovered connections, skipping any already here.
    /// </summary>
    public int Merge(IEnumerable<Connection> imported)
    {
        int added = 0;
        // Unlike Import, there is no Id check and no clone. The caller's objects are stored as
        // they are.
        foreach (var c in imported)
        {
            if (_connections.Any(e => e.Kind == c.Kind && e.Host == c.Host && e.Port == c.Port
                    && e.Username == c.Username && e.Name == c.Name)) { continue; }
            _connections.Add(c);
            added++;
        }
        Save();
        return added;
    }

    /// <summary>
    /// Set only in the constructor, so once a file is refused, saving stays off for this store's
    /// lifetime.
    /// </summary>
    private readonly bool _saveBlocked;

    private void Save()
    {
        if (!_saveBlocked)
        {
            try
            {
                // The text is written to a temporary file first, so a failure mid-write leaves the
                // previous file in place.
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(_connections, JsonOptions));
                File.Move(tmp, _path, overwrite: true);
            }
            catch (Exception failure) { Problem = $"Couldn't save your connections: {failure.Message}"; }
        }
        // Changed fires even when nothing was written, so the screen still shows the change.
        Changed?.Invoke();
    }
}

/// <summary>
/// Natural sort order: digits compare by value, not character by character, so
/// "Webserver-10" comes after "Webserver-9". Plain alphabetical order puts "10"
/// before "2", which makes a numbered fleet of servers hard to find.
/// </summary>
/// <remarks>
/// Case-insensitive.
/// </remarks>
public sealed class NaturalComparer : IComparer<string>
{
    /// <summary>
    /// Null counts as empty, so null and "" compare equal and sort first.
    /// </summary>
    public int Compare(string? a, string? b)
    {
        a ??= "";
        b ??= "";
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                // Compare the whole run of digits as one number. Stripping zeros
                // and comparing lengths first is what makes "9" sort before "00010",
                // which a character-by-character comparison gets wrong.
                int startA = i, startB = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                // Leading zeros are dropped, so "a007" and "a7" tie; OrderBy's stability then
                // keeps their input order. An all-zero run becomes "", making "0" sort before "1".
                string numA = a[startA..i].TrimStart('0');
                string numB = b[startB..j].TrimStart('0');
                // A longer run without zeros is a larger number: "Web-9" against "Web-10" compares
                // lengths 1 and 2 and returns negative.
                if (numA.Length != numB.Length) return numA.Length.CompareTo(numB.Length);
                int byValue = string.CompareOrdinal(numA, numB);
                if (byValue != 0) return byValue;
            }
            else
            {
                // Letters compare by their upper-case form, so "web" and "WEB" tie.
                int cmp = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (cmp != 0) return cmp;
                i++; j++;
            }
        }
        // One side has run out of characters: the shorter one sorts first.
        return (a.Length - i).CompareTo(b.Length - j);
    }

    public static readonly NaturalComparer Instance = new();
}

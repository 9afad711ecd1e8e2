using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GaldeLio.Core.Kube;

namespace GaldeLio.Core.Sync;

/// <summary>One connection's secret payload inside a change item.</summary>
public sealed class SyncSecret
{
    [System.Text.Json.Serialization.JsonPropertyName("password")]
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Password { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("kubeconfig")]
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Kubeconfig { get; set; }

    /// <summary>
    /// An empty secret is not locked, and the push then carries no "secret" field.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty => Password is null && Kubeconfig is null;
}

/// <summary>
/// Last-synced bookkeeping: how far down the revision stream we've applied
/// and, per connection, the fingerprint of what the account holds for it.
/// A local settings edit changes its fingerprint, which is how a push finds
/// what to send — no changefile incidents to miss.
/// </summary>
public sealed class SyncState
{
    public int LastRev { get; set; }

    public sealed record KnownItem(int Rev, string Fingerprint);

    /// <summary>connection id (uppercase) → account revision + fingerprint.</summary>
    public Dictionary<string, KnownItem> Known { get; set; } = [];

    /// <summary>
    /// KnownItem is an immutable record, so copying the dictionary keeps edits off the caller's
    /// state.
    /// </summary>
    public SyncState Clone() => new()
    {
        LastRev = LastRev,
        Known = new Dictionary<string, KnownItem>(Known),
    };
}

/// <summary>
/// The sync pull/push.
/// Works on in-memory connections + state; the app persists both.
/// </summary>
public sealed class SyncEngine(AccountApi api, byte[] key, ISyncSecrets secrets)
{
    /// <summary>
    /// The same options serialize Settings and deserialize "data", so both sides round-trip one
    /// shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new();

    /// <summary>The settings payload — every field except the secrets.</summary>
    public static JsonObject Settings(Connection c) =>
        (JsonObject)JsonSerializer.SerializeToNode(c, Json)!;

    /// <summary>This device's secrets for a connection (empty if it has none).</summary>
    public SyncSecret SecretOf(Connection c) => new()
    {
        Password = c.HasPassword ? secrets.Password(c.Id) : null,
        Kubeconfig = KubeSourceText.PastedId(c.Host) is { } pid ? secrets.Kubeconfig(pid) : null,
    };

    /// <summary>
    /// Hash of settings + secrets, joined by a NUL byte, which is valid
    /// in neither JSON.
    /// </summary>
    public string Fingerprint(Connection c)
    {
        var a = Encoding.UTF8.GetBytes(Settings(c).ToJsonString());
        var b = JsonSerializer.SerializeToUtf8Bytes(SecretOf(c));
        // The secrets are part of the hash, so changing only a password still changes the
        // fingerprint and triggers a push. The result is 64 lowercase hex characters.
        var buf = a.Concat([(byte)0]).Concat(b).ToArray();
        return Convert.ToHexStringLower(SHA256.HashData(buf));
    }

    public sealed record Result(int Received, int Sent, int RemovedHere);

    /// <summary>
    /// Pull remote changes since state.LastRev, then push local changes whose
    /// fingerprint differs from the recorded one, over the same connection.
    /// Returns the new connection list + state for the app to save.
    /// </summary>
    public async Task<(List<Connection> Connections, SyncState State, Result Result)>
        RunAsync(IReadOnlyList<Connection> local, SyncState state,
                 CancellationToken ct = default)
    {
        // All work happens on copies, so an exception mid-sync leaves the caller's connections and
        // state untouched.
        var list = local.Select(c => c.Clone()).ToList();
        var st = state.Clone();
        int received = 0, sent = 0, removed = 0;

        // 1. pull
        var delta = await api.CallAsync(HttpMethod.Get,
            $"connections?since={st.LastRev}", null, ct);
        foreach (var item in delta["items"]?.AsArray() ?? [])
            Apply((JsonObject)item!, list, st, ref received, ref removed, false);
        // Max keeps LastRev from moving backwards, and a missing "rev" leaves it unchanged.
        st.LastRev = Math.Max(st.LastRev, delta["rev"]?.GetValue<int>() ?? st.LastRev);

        // 2. push from the delta snapshot, not a second fetch.
        var changes = new JsonArray();
        var sentPrints = new Dictionary<string, string>();
        foreach (var c in list)
        {
            // The uppercase "D" form is the key in Known and also the AAD purpose of the secret.
            var id = c.Id.ToString("D").ToUpperInvariant();
            var fp = Fingerprint(c);
            if (st.Known.TryGetValue(id, out var k) && k.Fingerprint == fp) continue;
            var item = new JsonObject
            {
                ["id"] = id,
                ["baseRev"] = st.Known.TryGetValue(id, out var kk) ? kk.Rev : 0,
                ["data"] = Settings(c),
            };
            var sec = SecretOf(c);
            if (!sec.IsEmpty)
                item["secret"] = SyncCrypto.Lock(
                    JsonSerializer.SerializeToUtf8Bytes(sec), key, id);
            changes.Add(item);
            sentPrints[id] = fp;
        }
        var here = list.Select(c => c.Id.ToString("D").ToUpperInvariant()).ToHashSet();
        // Ids that are still in Known but missing locally were deleted on this device.
        foreach (var (id, _) in st.Known.Where(p => !here.Contains(p.Key)).ToList())
        {
            changes.Add(new JsonObject
            {
                ["id"] = id,
                ["baseRev"] = st.Known[id].Rev,
                ["deleted"] = true,
            });
            sentPrints[id] = ""; // gone here; on a hit it leaves the book
        }
        // With nothing to send, the POST is skipped, but the pulled results are still returned.
        if (changes.Count == 0) return (list, st, new Result(received, 0, removed));

        var push = await api.CallAsync(HttpMethod.Post, "connections",
            new JsonObject { ["changes"] = changes }, ct);
        foreach (var a in push["applied"]?.AsArray() ?? [])
        {
            var id = a!["id"]!.ToString();
            var rev = a["rev"]!.GetValue<int>();
            if (sentPrints.GetValueOrDefault(id) == "") st.Known.Remove(id);
            else st.Known[id] = new SyncState.KnownItem(rev, sentPrints.GetValueOrDefault(id) ?? "");
            sent++;
        }
        foreach (var cf in push["conflicts"]?.AsArray() ?? [])
            Apply((JsonObject)cf!, list, st, ref received, ref removed, true);
        st.LastRev = Math.Max(st.LastRev, push["rev"]?.GetValue<int>() ?? st.LastRev);
        return (list, st, new Result(received, sent, removed));
    }

    /// <summary>Apply one remote item; unchanged-since-sync wins.</summary>
    private void Apply(JsonObject item, List<Connection> list, SyncState st,
                       ref int received, ref int removed, bool overrideLocal)
    {
        // The id is uppercased so it matches the Known keys and the AAD used when locking.
        if (item["id"]?.ToString().ToUpperInvariant() is not { } id
            || !Guid.TryParse(id, out var uuid)) return;
        var rev = item["rev"]?.GetValue<int>() ?? 0;
        var idx = list.FindIndex(c => c.Id == uuid);
        // Edited on this device since the last sync: its fingerprint no longer matches the recorded one.
        var editedHere = idx >= 0 && !overrideLocal
            && st.Known.TryGetValue(id, out var known)
            && Fingerprint(list[idx]) != known.Fingerprint;

        if (item["deleted"]?.GetValue<bool>() == true)
        {
            if (idx >= 0)
            {
                // The remote deletion loses to a local edit. Dropping the Known entry makes the
                // next push resend the connection with baseRev 0.
                if (editedHere)
                { st.Known.Remove(id); return; } // edited locally since → keep it
                list.RemoveAt(idx);
                removed++;
            }
            st.Known.Remove(id);
            return;
        }

        Connection? serverConn;
        try { serverConn = item["data"]?.Deserialize<Connection>(Json); }
        catch (JsonException) { return; } // bad row: skip, don't abandon the sync
        // A payload whose id differs from the item's id is ignored.
        if (serverConn is null || serverConn.Id != uuid) return;
        // A local edit since the last sync wins over the remote update, as over a remote deletion:
        // its settings and secrets stay, and the push sends it on top of the new revision.
        if (editedHere)
        { st.Known[id] = st.Known[id] with { Rev = rev }; return; }

        var sealedSec = item["secret"]?.ToString();
        if (sealedSec is { Length: > 0 })
        {
            // Unlike a bad data row, a secret that won't unlock aborts the whole run.
            var plain = SyncCrypto.Unlock(sealedSec, key, id)
                ?? throw new SyncException(
                    "A saved password in your account can't be unlocked with this PC's sync passphrase.");
            var s = JsonSerializer.Deserialize<SyncSecret>(plain) ?? new SyncSecret();
            if (s.Password is { } pw) secrets.SavePassword(uuid, pw);
            // A kubeconfig is stored only when the incoming host maps to a pasted id.
            if (s.Kubeconfig is { } kc
                && KubeSourceText.PastedId(serverConn.Host) is { } pid)
                secrets.SaveKubeconfig(pid, kc);
        }

        if (idx >= 0) list[idx] = serverConn; else list.Add(serverConn);
        // The fingerprint is taken after the secrets are saved, so it covers them.
        st.Known[id] = new SyncState.KnownItem(rev, Fingerprint(serverConn));
        received++;
    }
}

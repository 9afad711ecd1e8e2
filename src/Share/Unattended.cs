#nullable disable warnings
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GaldeLio.Core.Share;

/// <summary>
/// Unattended access ("install"). The installer sends a password verifier (salt, iterations, key) and
/// gets back the computer's ID, which is derived from the agent's static public key. Later, the owner
/// connects to the installed computer and both sides prove they hold the password-derived key with an
/// HMAC over a pair of nonces.
/// </summary>
public static class Unattended
{
    /// <summary>PBKDF2-SHA256 iteration count for new password verifiers.</summary>
    public const int Iterations = 210_000;
    public const int MinPasswordLength = 8;
    public const int MaxFailures = 5;
    public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(15);

    // ---- small shared crypto ----

    public static string NewSecret() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>A computer's public ID, derived from its install secret: the first 32 hex characters of
    /// its SHA-256 hash.</summary>
    public static string HostId(string secret) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret)))[..32];
    /// <summary>
    /// Only lowercase hex is accepted, matching HostId's ToHexStringLower output.
    /// </summary>
    public static bool IsHostId(string id) => id is { Length: 32 } && id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>Installer side: random salt + PBKDF2 the password once. Only (salt, iterations, key)
    /// is sent — never the password.</summary>
    public static (string Salt, int Iterations, string Key) MakeVerifier(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        // The 16-byte salt and 210,000 iterations fall within the ranges ReadInstallOffer accepts.
        return (Convert.ToBase64String(salt), Iterations, Convert.ToBase64String(DeriveKey(password, salt, Iterations)));
    }
    public static byte[] DeriveKey(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// 16 random bytes encode to 24 base64 characters.
    /// </summary>
    public static string NewNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    /// <summary>HMAC proof of password possession: an HMAC with the password-derived key over both
    /// nonces, bound to which side is speaking.</summary>
    public static string Proof(byte[] key, string role, string agentNonce, string viewerNonce) =>
        Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes($"rd-{role}\n{agentNonce}\n{viewerNonce}")));
    public static bool CheckProof(byte[] key, string role, string agentNonce, string viewerNonce, string mac)
    {
        var got = TryBase64(mac);
        // HMAC-SHA256 is 32 bytes, so any other length is rejected before the fixed-time
        // comparison.
        return got is { Length: 32 } && CryptographicOperations.FixedTimeEquals(got, Convert.FromBase64String(Proof(key, role, agentNonce, viewerNonce)));
    }
    /// <summary>
    /// Capping at 200 characters bounds the decoded size to at most 150 bytes. Empty, oversized or
    /// malformed text all give null.
    /// </summary>
    public static byte[]? TryBase64(string? text) { if (string.IsNullOrEmpty(text) || text.Length > 200) return null; try { return Convert.FromBase64String(text); } catch (FormatException) { return null; } }
    /// <summary>
    /// 32 bytes encode to 43 characters once padding is trimmed.
    /// </summary>
    static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Missing, non-string or non-object input all read as "", so callers can compare against
    /// literals without null checks.
    /// </summary>
    public static string Field(JsonElement m, string name) => m.ValueKind == JsonValueKind.Object && m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>The offer for "install": validate the shapes before trusting them (they come from
    /// the wire — a malformed verifier must be treated as no offer, never crash the agent).</summary>
    public static (string Salt, int Iterations, string Key)? ReadInstallOffer(JsonElement m)
    {
        // Field returns "" for a non-object, so the TryGetProperty below only ever runs on a JSON
        // object.
        if (Field(m, "type") != "install") return null;
        var salt = Field(m, "salt"); var key = Field(m, "key");
        // A missing or non-integer value becomes 0, which fails the range check.
        var iterations = m.TryGetProperty("iterations", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
        // The key must be exactly 32 bytes, matching DeriveKey's output. The iteration bounds
        // match the checks the viewer applies to a challenge.
        var ok = TryBase64(salt) is { Length: >= 16 and <= 64 } && TryBase64(key) is { Length: 32 } && iterations is >= 10_000 and <= 10_000_000;
        return ok ? (salt, iterations, key) : null;
    }

    /// <summary>Build the agent's config from the offer, generating a new static key pair whose public
    /// key determines the host secret and therefore the computer ID.</summary>
    public static InstalledAgentConfig NewConfig((string Salt, int Iterations, string Key) offer, string ownerEmail, string ownerName)
    {
        // The key pair is disposed once its private and public parts are exported into the config.
        using var keys = E2E.NewKey();
        var pub = E2E.PublicBytes(keys);
        var secret = E2E.HostSecret(pub);
        return new InstalledAgentConfig
        {
            HostId = HostId(secret), Secret = secret, Owner = ownerEmail, OwnerName = ownerName,
            Salt = offer.Salt, Iterations = offer.Iterations, Key = offer.Key, Installed = DateTime.UtcNow,
            StaticKey = Convert.ToBase64String(keys.ExportParameters(includePrivateParameters: true).D!),
            StaticPub = Convert.ToBase64String(pub),
        };
    }

    // ---- installer side ----

    /// <summary>Send the install offer through the link and read back the agent's answer: its computer
    /// ID + name + OS, where the ID must match the static public key the agent reports.</summary>
    public static async Task<InstalledComputer> InstallAsync(RelayLink link, string password, CancellationToken stop)
    {
        var (salt, iterations, key) = MakeVerifier(password);
        await link.SendMessageAsync(new { type = "install", salt, iterations, key }, stop);
        while (true)
        {
            var reply = await link.ReadMessageAsync(stop);
            switch (Field(reply, "type"))
            {
                case "installed":
                    var id = Field(reply, "id");
                    if (!IsHostId(id)) throw new ShareException("The agent's answer couldn't be read.");
                    var staticKey = TryBase64(Field(reply, "static"));
                    // The public ID must be derivable from the agent's static public key — otherwise an
                    // answer with an arbitrary ID would be accepted.
                    if (staticKey is not { Length: 65 } || HostId(E2E.HostSecret(staticKey)) != id)
                        throw new ShareException("Their GaldeLio Agent is out of date. Ask them to download it again from the link, then make a new invite.");
                    // The name is cut to 64 characters, and an empty name becomes "Computer".
                    var name = Field(reply, "name"); return new InstalledComputer(id, name.Length > 0 ? name[..Math.Min(64, name.Length)] : "Computer", Field(reply, "os"));
                case "decline": throw new ShareException("They declined. Nothing was installed.");
                // Unknown reply types fall through and the loop keeps reading.
                case "install-failed": { var r = Field(reply, "reason"); throw new ShareException("The agent couldn't install itself: " + (r.Length > 0 ? r : "no reason given.")); }
                case "allow": throw new ShareException("Their GaldeLio Agent is too old to install. Ask them to download it again from the link, then make a new invite.");
            }
        }
    }

    // ---- computer side, later connects ----

    /// <summary>Connect to an installed computer as its owner and pass the password challenge. If the
    /// computer doesn't know the password, the challenge fails and nothing is shared. Returns the secured
    /// link, ready for the remote-control loop.</summary>
    public static async Task<RelayLink> ConnectInstalledAsync(Uri site, string deviceToken, string hostId, string password, string viewerName, string action, CancellationToken stop, int? maxHeight = null, AgentDisplay.Viewport? viewport = null)
    {
        if (!IsHostId(hostId)) throw new ShareException("This saved computer has no valid computer ID. Remove it and add it again.");
        var link = await ShareRelay.ConnectInstalledLinkAsync(site, deviceToken, hostId, viewerName, stop);
        try
        {
            while (true)
            {
                var paired = await link.ReadMessageAsync(stop);
                // Messages that arrive before "paired" are skipped.
                if (Field(paired, "type") != "paired") continue;
                // The link is secured for this host ID before the challenge is read.
                await link.SecureAsViewerAsync(hostId, stop);
                while (true)
                {
                    var offer = await link.ReadMessageAsync(stop);
                    switch (Field(offer, "type"))
                    {
                        case "challenge": break;
                        case "denied": { var r = Field(offer, "reason"); throw new ShareException(r.Length > 0 ? r : "The computer refused the connection."); }
                        // Unrelated messages are ignored until a challenge or a denial arrives.
                        default: continue;
                    }
                    var salt = TryBase64(Field(offer, "salt"));
                    // The message type was already "challenge", so offer is an object and
                    // TryGetProperty can't throw here; a value that isn't a number reads as 0.
                    var iterations = offer.TryGetProperty("iterations", out var itv) && itv.ValueKind == JsonValueKind.Number && itv.TryGetInt32(out var it) ? it : 0;
                    var agentNonce = Field(offer, "nonce");
                    // These are the same iteration bounds the agent accepted at install. NewNonce
                    // produces 24 characters (16 bytes in base64), which falls inside 16..64.
                    if (salt == null || iterations is < 10_000 or > 10_000_000 || agentNonce.Length is < 16 or > 64)
                        throw new ShareException("The computer's question couldn't be read.");
                    var key = DeriveKey(password, salt, iterations);
                    var viewerNonce = NewNonce();
                    var proof = new Dictionary<string, object?> { { "type", "proof" }, { "nonce", viewerNonce }, { "action", action }, { "mac", Proof(key, "viewer", agentNonce, viewerNonce) } };
                    // Size hints go only with "screen", and values that fail validation are left
                    // out.
                    if (action == "screen" && AgentDisplay.ValidHeight(maxHeight) is { } mh) proof["maxHeight"] = mh;
                    if (action == "screen" && viewport != null && AgentDisplay.ValidViewport(viewport.Width, viewport.Height) is { } vp) { proof["viewportWidth"] = vp.Width; proof["viewportHeight"] = vp.Height; }
                    await link.SendMessageAsync(proof, stop);
                    var ans = await link.ReadMessageAsync(stop);
                    switch (Field(ans, "type"))
                    {
                        case "allow":
                        case "uninstalled":
                            // Both answers carry the agent-role MAC over the same two nonces.
                            // Because the role is part of the HMAC input, echoing back the
                            // viewer's own MAC doesn't pass this check.
                            if (!CheckProof(key, "agent", agentNonce, viewerNonce, Field(ans, "mac"))) throw new ShareException("The computer couldn't prove it is the one you set up. Nothing was shared.");
                            return link;
                        case "denied": { var r = Field(ans, "reason"); throw new ShareException(r.Length > 0 ? r : "The computer refused the connection."); }
                        default: throw new ShareException("The computer answered something unexpected.");
                    }
                }
            }
        }
        catch { await link.DisposeAsync(); throw; }
    }
}

/// <summary>Agent-side password gate for unattended access: only the owner's account is accepted; a
/// password proof is checked against the stored verifier (5 strikes → 15 min lockout), and an
/// authenticated allow is sent for "screen" sessions. For an "uninstall", the allow-MAC is kept so the
/// agent can report back on the same session with <see cref="ConfirmUninstallAsync"/>.</summary>
public sealed class UnattendedGate
{
    readonly InstalledAgentConfig _config;
    readonly Func<DateTime> _now;
    readonly object _lock = new();
    readonly List<DateTime> _failures = new();
    DateTime _lockedUntil = DateTime.MinValue;
    string? _pendingUninstallMac;

    /// <summary>
    /// Without an injected clock, time is taken as UTC.
    /// </summary>
    public UnattendedGate(InstalledAgentConfig config, Func<DateTime>? clock = null) { _config = config; _now = clock ?? (() => DateTime.UtcNow); }

    public async Task<Result> CheckAsync(RelayLink link, JsonElement paired, CancellationToken stop)
    {
        var who = Unattended.Field(paired, "viewer");
        var email = Unattended.Field(paired, "email");
        // The owner's email is matched case-insensitively.
        if (!string.Equals(email, _config.Owner, StringComparison.OrdinalIgnoreCase))
            return await DenyAndClose($"This computer only accepts the GaldeLio account that set it up{(_config.OwnerName.Length > 0 ? " (" + _config.OwnerName + ")" : "")}.");
        bool locked;
        // _lock guards _failures and _lockedUntil, because several sessions can run checks at
        // once.
        lock (_lock) locked = _now() < _lockedUntil;
        if (locked) return await DenyAndClose("Too many wrong passwords. Try again in 15 minutes.");

        var agentNonce = Unattended.NewNonce();
        await link.SendMessageAsync(new { type = "challenge", salt = _config.Salt, iterations = _config.Iterations, nonce = agentNonce }, stop);
        JsonElement proof;
        try
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(stop);
            wait.CancelAfter(TimeSpan.FromSeconds(60));
            proof = await link.ReadMessageAsync(wait.Token);
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested) { return await DenyAndClose("No answer to the password check."); }
        var viewerNonce = Unattended.Field(proof, "nonce");
        var key = Convert.FromBase64String(_config.Key);
        var ok = Unattended.Field(proof, "type") == "proof" && viewerNonce.Length is >= 16 and <= 64
            && Unattended.CheckProof(key, "viewer", agentNonce, viewerNonce, Unattended.Field(proof, "mac"));
        if (!ok)
        {
            lock (_lock)
            {
                var now = _now();
                // Failures older than the lockout window are dropped before counting, so five
                // wrong proofs within 15 minutes lock the gate. Example: failures at minutes 0, 2,
                // 4, 6 and 8 lock it until minute 23, while one failure every 16 minutes never
                // locks.
                _failures.RemoveAll(t => now - t > Unattended.Lockout);
                _failures.Add(now);
                // The count restarts after a lockout, so once it ends the next locked period again
                // needs five fresh failures.
                if (_failures.Count >= Unattended.MaxFailures) { _lockedUntil = now + Unattended.Lockout; _failures.Clear(); }
            }
            return await DenyAndClose("Wrong password for this computer.");
        }
        // A correct proof wipes earlier failures, so only consecutive wrong guesses lead to a
        // lockout.
        lock (_lock) _failures.Clear();
        // Any action other than "uninstall", including a missing one, is treated as a screen
        // session.
        var action = Unattended.Field(proof, "action") == "uninstall" ? "uninstall" : "screen";
        var allowMac = Unattended.Proof(key, "agent", agentNonce, viewerNonce);
        // For "uninstall" no allow is sent yet. The MAC is held until ConfirmUninstallAsync, and
        // the viewer checks it on the "uninstalled" answer.
        if (action == "screen") await link.SendMessageAsync(new { type = "allow", mac = allowMac }, stop);
        else _pendingUninstallMac = allowMac;
        // The owner's requested maximum image height for this session ("screen" only), range-checked by
        // AgentDisplay.ValidHeight.
        int? maxHeight = action == "screen" && proof.TryGetProperty("maxHeight", out var mh) && mh.ValueKind == JsonValueKind.Number && mh.TryGetInt32(out var h) ? AgentDisplay.ValidHeight(h) : null;
        AgentDisplay.Viewport? viewport = null;
        if (action == "screen" && proof.TryGetProperty("viewportWidth", out var vw) && vw.ValueKind == JsonValueKind.Number && vw.TryGetInt32(out var vwv) && proof.TryGetProperty("viewportHeight", out var vh) && vh.ValueKind == JsonValueKind.Number && vh.TryGetInt32(out var vhv)) viewport = AgentDisplay.ValidViewport(vwv, vhv);
        return new Result(true, who, email, action, "", maxHeight, viewport);

        async Task<Result> DenyAndClose(string reason)
        {
            // A failed send of the denial is ignored, so a broken link still produces a denied
            // Result.
            try { await link.SendMessageAsync(new { type = "denied", reason }, stop); } catch { }
            return new Result(false, who, email, "", reason);
        }
    }

    /// <summary>Called after an allowed "uninstall" session: prove on the still-secured link that the
    /// password checked out.</summary>
    public Task ConfirmUninstallAsync(RelayLink link, CancellationToken stop) =>
        link.SendMessageAsync(new { type = "uninstalled", mac = _pendingUninstallMac ?? "" }, stop);

    public sealed record Result(bool Allowed, string Who, string Email, string Action, string Reason, int? MaxHeight = null, AgentDisplay.Viewport? Viewport = null);
}

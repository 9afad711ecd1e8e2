using System.Security.Cryptography;
using System.Text.Json;

namespace GaldeLio.Core.Share;

// What a computer knows about itself once someone has enrolled it: its own id and the secret it
// comes from, the static key pair that proves it's that id, who owns it, and the salted key
// material used at sign-in.
public sealed class InstalledAgentConfig
{
    /// <summary>
    /// Web defaults give camelCase property names.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// IsComplete chains StaticPub to Secret to HostId, the same chain the viewer checks in the
    /// handshake. Empty Owner or zero Iterations makes the config incomplete.
    /// </summary>
    public string HostId { get; set; } = "";
    public string Secret { get; set; } = "";
    public string StaticKey { get; set; } = "";
    public string StaticPub { get; set; } = "";
    public string Owner { get; set; } = "";
    public string OwnerName { get; set; } = "";
    /// <summary>
    /// IsComplete needs at least 16 bytes of salt and exactly 32 bytes for Key and StaticKey.
    /// </summary>
    public string Salt { get; set; } = "";
    public string Key { get; set; } = "";
    public string Site { get; set; } = "";
    public int Iterations { get; set; }
    public DateTime Installed { get; set; }
    public bool SetSoftwareSas { get; set; }

    // Every part is present, well-formed, and consistent with the others.
    public bool IsComplete =>
        Unattended.IsHostId(HostId) && Unattended.HostId(Secret) == HostId && Owner.Length > 0 && Iterations > 0 &&
        Unattended.TryBase64(Salt)?.Length >= 16 &&
        Unattended.TryBase64(Key)?.Length == 32 &&
        Unattended.TryBase64(StaticKey)?.Length == 32 &&
        Unattended.TryBase64(StaticPub) is { Length: 65 } staticPub &&
        E2E.HostSecret(staticPub) == Secret;

    /// <summary>
    /// A value that isn't base64 throws FormatException, so check IsComplete first. The caller
    /// disposes the returned key.
    /// </summary>
    public ECDiffieHellman OpenStaticKey() =>
        E2E.ImportPrivate(Convert.FromBase64String(StaticKey), Convert.FromBase64String(StaticPub));
}

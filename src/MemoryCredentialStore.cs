namespace GaldeLio.Core;

/// <summary>
/// Credential store that keeps saved passwords only for the life of the process.
/// </summary>
public sealed class MemoryCredentialStore : ICredentialStore
{
    private readonly Dictionary<Guid, string> _items = [];

    public string? Get(Guid id) => _items.GetValueOrDefault(id);

    /// <summary>
    /// Replaces any earlier password for the same id. Always returns null.
    /// </summary>
    public string? Save(Guid id, string password)
    {
        _items[id] = password;
        return null;
    }

    public string? Delete(Guid id)
    {
        // Removing an id that is not stored does nothing.
        _items.Remove(id);
        return null;
    }
}

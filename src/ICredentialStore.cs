/*
 * Gets, saves and deletes a password by id; each returns a nullable string.
 */
namespace GaldeLio.Core;

public interface ICredentialStore
{
    string? Get(Guid id);
    string? Save(Guid id, string password);
    string? Delete(Guid id);
}

/*
 * Loads, saves and deletes a tenant and refresh token per connection id; Load returns a nullable
 * pair.
 */
namespace GaldeLio.Core;

public interface ICloudShellTokenStore
{
    (string Tenant, string Refresh)? Load(Guid connectionId);
    void Save(Guid connectionId, string tenant, string refreshToken);
    void Delete(Guid connectionId);
}

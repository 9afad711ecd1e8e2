/*
 * Reads and saves passwords by id and kubeconfig texts by pasted id; both reads are nullable.
 */
namespace GaldeLio.Core.Sync;

public interface ISyncSecrets
{
    string? Password(Guid id);
    void SavePassword(Guid id, string password);
    string? Kubeconfig(Guid pastedId);
    void SaveKubeconfig(Guid pastedId, string text);
}

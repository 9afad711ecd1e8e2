/*
 * Names three prompt kinds: login password, host key, and any other.
 */
namespace GaldeLio.Core;

public enum PromptKind
{
    LoginPassword = 0,
    HostKey = 1,
    Other = 2,
}

/*
 * Pairs a sign-in base URL with a management base URL, and provides one preset instance.
 */
namespace GaldeLio.Core;

/// <summary>
/// As a record, equality compares both URL strings.
/// </summary>
public sealed record CloudShellEndpoints(string Login, string Management)
{
    /// <summary>Azure public cloud (microsoftonline / management.azure.com).</summary>
    public static readonly CloudShellEndpoints Azure = new(
        Login: "https://login.microsoftonline.com/",
        Management: "https://management.azure.com/");
}

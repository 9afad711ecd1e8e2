/*
 * Maps each cloud provider to a lowercase key, reads such keys back, and supplies display text for
 * the provider and for what its account and scope fields mean. Key and FromKey round-trip for the
 * three providers in All.
 */
namespace GaldeLio.Core;

/// <summary>Labels for each supported cloud management CLI.</summary>
public static class CloudProviders
{
    public static readonly CloudProvider[] All = [CloudProvider.Azure, CloudProvider.Aws, CloudProvider.Gcp];

    public static string Key(this CloudProvider p) => p.ToString().ToLowerInvariant();

    /// <summary>
    /// Matching ignores case. A null or unknown word gives null rather than throwing.
    /// </summary>
    public static CloudProvider? FromKey(string? word) => word?.ToLowerInvariant() switch
    {
        "azure" => CloudProvider.Azure,
        "aws" => CloudProvider.Aws,
        "gcp" => CloudProvider.Gcp,
        _ => null,
    };

    /// <summary>
    /// Any value not named here falls to the Azure text, as it also does in AccountLabel and
    /// ScopeLabel.
    /// </summary>
    public static string Label(this CloudProvider p) => p switch
    {
        CloudProvider.Aws => "AWS",
        CloudProvider.Gcp => "Google Cloud",
        _ => "Azure",
    };

    /// <summary>What the account (profile) means for this provider.</summary>
    public static string AccountLabel(this CloudProvider p) => p switch
    {
        CloudProvider.Aws => "Profile",
        CloudProvider.Gcp => "Configuration",
        _ => "Tenant",
    };

    public static string ScopeLabel(this CloudProvider p) => p switch
    {
        CloudProvider.Aws => "Region",
        CloudProvider.Gcp => "Project",
        _ => "Subscription",
    };
}

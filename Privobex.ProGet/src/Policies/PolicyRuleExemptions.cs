namespace Privobex.ProGet.Policies;

/// <summary>
/// The rule categories a policy exception skips for the packages it matches.
/// </summary>
[Flags]
public enum PolicyRuleExemptions
{
    None = 0,
    Licenses = 1,
    Deprecation = 2,
    Unlisted = 4,
    LatestPatch = 8,
    AgedPackage = 16,
    RecentlyPublished = 32
}

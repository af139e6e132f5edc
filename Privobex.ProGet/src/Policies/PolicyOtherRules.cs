using Privobex.Serialization;

#nullable enable

namespace Privobex.ProGet.Policies;

#pragma warning disable CA1716 // identifiers should not match keywords

/// <summary>
/// Stores per-policy settings for the extra package rules; a null property means the rule is unset
/// for this policy. RecentlyPublishedDays and AgedYears are thresholds only and are not counted by
/// AllNull, so a policy holding only thresholds still reports AllNull as true.
/// </summary>
public sealed class PolicyOtherRules
{
    /// <summary>
    /// <inheritdoc cref="PolicyRuleType.Unlisted"/>
    /// </summary>
    [Persistent]
    public PolicyRule? Unlisted { get; set; }
    /// <summary>
    /// <inheritdoc cref="PolicyRuleType.Deprecated"/>
    /// </summary>
    [Persistent]
    public PolicyRule? Deprecated { get; set; }
    /// <summary>
    /// <inheritdoc cref="PolicyRuleType.UnassessedVulnerability"/>
    /// </summary>
    [Persistent]
    public PolicyRule? UnassessedVulnerability { get; set; }
    /// <summary>
    /// <inheritdoc cref="PolicyRuleType.UndetectableLicense"/>
    /// </summary>
    [Persistent]
    public PolicyRule? UndectableLicense { get; set; }
    /// <summary>
    /// <inheritdoc cref="PolicyRuleType.UnspecifiedLicense"/>
    /// </summary>
    [Persistent]
    public PolicyRule? UnspecifiedLicense { get; set; }
    /// <summary>
    /// <inheritdoc cref="PolicyRuleType.LatestPatch"/>
    /// </summary>
    [Persistent]
    public PolicyRule? LatestPatch { get; set; }
    /// <summary>
    /// <inheritdoc cref="PolicyRuleType.RecentlyPublished"/>
    /// </summary>
    [Persistent]
    public PolicyRule? RecentlyPublished { get; set; }
    /// <summary>
    /// <inheritdoc cref="PolicyRuleType.Aged"/>
    /// </summary>
    [Persistent]
    public PolicyRule? Aged { get; set; }

    /// <summary>
    /// Gets the threshold number of days that a package is considered 'recently published'.
    /// </summary>
    [Persistent]
    public int? RecentlyPublishedDays { get; set; }

    /// <summary>
    /// Gets the threshold number of years that a package is considered 'aged'.
    /// </summary>
    [Persistent]
    public decimal? AgedYears { get; set; }

    /// <summary>
    /// Gets a value indicating whether all rules are unset.
    /// </summary>
    public bool AllNull =>
        this.Unlisted == null &&
        this.Deprecated == null &&
        this.UnassessedVulnerability == null &&
        this.UndectableLicense == null &&
        this.UnspecifiedLicense == null &&
        this.LatestPatch == null &&
        this.RecentlyPublished == null &&
        this.Aged == null;
}

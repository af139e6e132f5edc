/*
 * Carries the settings of one feed retention rule as get/set properties. Each is marked
 * [Persistent] from Privobex.Serialization, and the nullable ones can stay null, which is distinct
 * from zero or empty.
 */
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Deserializes PackageRetentionRule.Configuration_Text.
/// </summary>
public sealed class FeedRetentionRuleConfiguration
{
    [Persistent]
    public bool DeletePrereleaseVersions { get; set; }
    [Persistent]
    public bool DeleteCached { get; set; }
    [Persistent]
    public int? KeepVersionCount { get; set; }
    [Persistent]
    public int? KeepUsedWithinDays { get; set; }

    [Persistent]
    public string? DeletePackageIds { get; set; }
    [Persistent]
    public string? KeepPackageIds { get; set; }

    /// <summary>
    /// Held as a long, unlike the int counts, so it can exceed the int maximum of 2,147,483,647.
    /// </summary>
    [Persistent]
    public long? SizeTrigger { get; set; }
    [Persistent]
    public bool SizeExclusive { get; set; }

    [Persistent]
    public int? TriggerDownloadCount { get; set; }

    [Persistent]
    public string? DeleteVersions { get; set; }
    [Persistent]
    public string? KeepVersions { get; set; }

    [Persistent]
    public bool KeepIfActivelyConsumed { get; set; }
    [Persistent]
    public int? KeepConsumedWithinDays { get; set; }

    [Persistent]
    public int? KeepOldImageCount { get; set; }
    [Persistent]
    public bool DeleteEmptyFolders { get; set; }
}

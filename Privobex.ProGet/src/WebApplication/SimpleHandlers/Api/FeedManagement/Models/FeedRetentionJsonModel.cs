/*
 * Carries one feed retention rule between its stored FeedRetentionRuleConfiguration and the API
 * JSON. The constructor copies a stored rule in, splitting comma-separated package id and version
 * lists into arrays. ToConfig builds a new configuration from the JSON values and joins those
 * arrays back with commas, so the two directions are meant to round-trip.
 */
using Privobex.Diagnostics;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.Serialization;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.FeedManagement.Models;

internal sealed class FeedRetentionJsonModel
{
    public FeedRetentionJsonModel()
    {
    }
    /// <summary>
    /// FeedModel calls this once for each stored rule of a feed.
    /// </summary>
    public FeedRetentionJsonModel(FeedRetentionRuleConfiguration s)
    {
        this.DeleteCached = s.DeleteCached;
        this.DeletePrereleaseVersions = s.DeletePrereleaseVersions;
        // A stored "a, b,,c" becomes ["a","b","c"], and an empty or whitespace-only list becomes
        // null.
        this.DeletePackageIds = FromCsv(s.DeletePackageIds);
        this.KeepPackageIds = FromCsv(s.KeepPackageIds);
        this.DeleteVersions = FromCsv(s.DeleteVersions);
        this.KeepVersions = FromCsv(s.KeepVersions);
        this.KeepUsedWithinDays = s.KeepUsedWithinDays;
        this.KeepVersionsCount = s.KeepVersionCount;
        this.SizeExclusive = s.SizeExclusive;
        this.SizeTriggerKb = s.SizeTrigger;
        this.TriggerDownloadCount = s.TriggerDownloadCount;
        this.KeepConsumedWithinDays = s.KeepConsumedWithinDays;
        this.KeepIfActivelyConsumed = s.KeepIfActivelyConsumed;
    }

    [JsonProperty("deletePrereleaseVersions")]
    public bool DeletePrereleaseVersions { get; set; }
    [JsonProperty("keepVersionsCount")]
    public int? KeepVersionsCount { get; set; }
    [JsonProperty("keepUsedWithinDays")]
    public int? KeepUsedWithinDays { get; set; }
    [JsonProperty("deletePackageIds")]
    public string[] DeletePackageIds { get; set; }
    [JsonProperty("keepPackageIds")]
    public string[] KeepPackageIds { get; set; }
    [JsonProperty("keepVersions")]
    public string[] KeepVersions { get; set; }
    [JsonProperty("deleteVersions")]
    public string[] DeleteVersions { get; set; }
    [JsonProperty("deleteCached")]
    public bool DeleteCached { get; set; }
    /// <summary>
    /// Copied to and from SizeTrigger as is; no unit conversion is done.
    /// </summary>
    [JsonProperty("sizeTriggerKb")]
    public long? SizeTriggerKb { get; set; }
    [JsonProperty("sizeExclusive")]
    public bool SizeExclusive { get; set; }
    [JsonProperty("triggerDownloadCount")]
    public int? TriggerDownloadCount { get; set; }
    [JsonProperty("keepConsumedWithinDays")]
    public int? KeepConsumedWithinDays { get; set; }
    [JsonProperty("keepIfActivelyConsumed")]
    public bool KeepIfActivelyConsumed { get; set; }
    [JsonProperty("keepPackageUsageRemovedDays")]
    public int? KeepPackageUsageRemovedDays { get; set; }

    /// <summary>
    /// Returns a new configuration each time; null arrays become null lists.
    /// </summary>
    public FeedRetentionRuleConfiguration ToConfig()
    {
        return new FeedRetentionRuleConfiguration()
        {
            DeleteCached = this.DeleteCached,
            DeletePackageIds = ToCsv(this.DeletePackageIds),
            DeletePrereleaseVersions = this.DeletePrereleaseVersions,
            DeleteVersions = ToCsv(this.DeleteVersions),
            KeepConsumedWithinDays = this.KeepConsumedWithinDays,
            KeepIfActivelyConsumed = this.KeepIfActivelyConsumed,
            KeepPackageIds = ToCsv(this.KeepPackageIds),
            KeepUsedWithinDays = this.KeepUsedWithinDays,
            KeepVersionCount = this.KeepVersionsCount,
            KeepVersions = ToCsv(this.KeepVersions),
            SizeExclusive = this.SizeExclusive,
            SizeTrigger = this.SizeTriggerKb,
            TriggerDownloadCount = this.TriggerDownloadCount
        };
    }

    /// <summary>
    /// Entries are trimmed and empty ones are dropped, so stray commas and spaces disappear.
    /// </summary>
    private static string[] FromCsv(string csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
        {
            return null;
        }

        return [.. csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
    }

    /// <summary>
    /// ["a","b"] gives "a,b". An empty array gives "", which FromCsv reads back as null, and an
    /// element that itself contains a comma comes back as separate entries.
    /// </summary>
    private static string ToCsv(string[] values)
    {
        if (values == null)
        {
            return null;
        }

        return string.Join(',', values);
    }
}

using System.IO.Enumeration;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Applies a feed's active retention rules in sequence order. An item is deleted only when it meets
/// every condition of a rule; in a dry run the deletions are only logged.
/// </summary>
public sealed class RetentionRunner(IRetentionFeed feed, ILogSink log, int executionId)
{
    /// <summary>
    /// What the runner is doing now; <see cref="StatusMessageChanged"/> is raised on every change.
    /// </summary>
    public string? StatusMessage { get; private set; }

    public event EventHandler? StatusMessageChanged;

    public async Task PerformRetentionAsync(bool dryRun, CancellationToken cancellationToken = default)
    {
        if (dryRun)
            log.LogInformation("Retention rules run in dry run mode: nothing will be deleted.");

        var rules = (await DB.FeedRetentionRules_GetRulesAsync(feed.FeedId).ConfigureAwait(false)).Where(r => r.Active_Indicator).ToList();
        if (rules.Count == 0)
        {
            log.LogInformation("No active retention rules are defined for this feed.");
            return;
        }

        foreach (var row in rules)
        {
            cancellationToken.ThrowIfCancellationRequested();
            this.SetStatus($"Running retention rule #{row.Sequence_Number}...");
            log.LogInformation($"Running retention rule #{row.Sequence_Number}...");

            var rule = Persistence.DeserializeFromPersistedObjectXml<FeedRetentionRuleConfiguration>(row.FeedRetention_Configuration, true)!;

            // The feed is enumerated again for every rule, so items deleted by an earlier rule are gone.
            var items = new List<IRetentionItem>();
            await foreach (var item in feed.EnumerateItemsAsync(rule, cancellationToken).ConfigureAwait(false))
                items.Add(item);

            var matches = await this.SelectItemsAsync(rule, items, cancellationToken).ConfigureAwait(false);

            int deleted = 0;
            foreach (var item in matches)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = item.Version is null ? item.Name : $"{item.Name} {item.Version}";
                if (dryRun)
                {
                    log.LogInformation($"Would delete {name} (dry run).");
                    continue;
                }

                this.SetStatus($"Rule #{row.Sequence_Number}: deleting {deleted + 1} of {matches.Count}...");
                log.LogInformation($"Deleting {name}...");
                // A failed delete is logged and the remaining items are still processed.
                try
                {
                    await feed.DeleteItemAsync(item, cancellationToken).ConfigureAwait(false);
                    deleted++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log.LogError($"Unable to delete {name}: {ex.Message}", ex);
                }
            }

            if (dryRun)
            {
                log.LogInformation($"Rule #{row.Sequence_Number} would delete {matches.Count} item(s).");
            }
            else
            {
                log.LogInformation($"Rule #{row.Sequence_Number} deleted {deleted} item(s).");
                await DB.Context.Default.FeedRetentionRules_SetLastDeletedExecutionAsync(feed.FeedId, row.Sequence_Number, executionId, deleted).ConfigureAwait(false);
            }
        }

        this.SetStatus("Retention rules complete.");
    }

    /// <summary>
    /// Returns the items the rule deletes, least recently used first. Name and version filters are
    /// comma-separated wildcard patterns (* and ?).
    /// </summary>
    private async Task<List<IRetentionItem>> SelectItemsAsync(FeedRetentionRuleConfiguration rule, List<IRetentionItem> items, CancellationToken cancellationToken)
    {
        var ignoreNameCase = !feed.HasCaseSensitivePackageNames;
        var now = DateTime.UtcNow;

        // The newest versions (by version) or images (by publish date) of each name are kept.
        var kept = new HashSet<IRetentionItem>();
        foreach (var group in items.GroupBy(i => i.Name, ignoreNameCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal))
        {
            if (rule.KeepVersionCount is int versionCount)
                kept.UnionWith(group.OrderByDescending(i => i.Version).Take(versionCount));
            if (rule.KeepOldImageCount is int imageCount)
                kept.UnionWith(group.OrderByDescending(i => i.PublishDate).Take(imageCount));
        }

        var deleteNames = Split(rule.DeletePackageIds);
        var keepNames = Split(rule.KeepPackageIds);
        var deleteVersions = Split(rule.DeleteVersions);
        var keepVersions = Split(rule.KeepVersions);

        var matches = items
            .Where(i => !kept.Contains(i)
                && (!rule.DeleteCached || i.Cached)
                && (!rule.DeletePrereleaseVersions || i.Version?.IsPrerelease == true)
                && (deleteNames.Length == 0 || Matches(deleteNames, i.Name, ignoreNameCase))
                && !Matches(keepNames, i.Name, ignoreNameCase)
                && (deleteVersions.Length == 0 || Matches(deleteVersions, i.Version?.ToString(), true))
                && !Matches(keepVersions, i.Version?.ToString(), true)
                && !(rule.TriggerDownloadCount is int downloads && i.Downloads >= downloads)
                && !(rule.KeepUsedWithinDays is int usedDays && i.LastUsed >= now.AddDays(-usedDays))
                && !(rule.KeepIfActivelyConsumed && i.HasActiveReleases)
                && !(rule.KeepConsumedWithinDays is int consumedDays && i.MostRecentReleaseDate >= now.AddDays(-consumedDays)))
            .OrderBy(i => i.LastUsed)
            .ToList();

        // SizeTrigger is in KB. Without it every match is deleted; with it, matches are deleted only
        // until the matched items (SizeExclusive) or the whole feed are within the quota.
        if (rule.SizeTrigger is long quotaKBytes)
        {
            var quota = quotaKBytes * 1024;
            var size = rule.SizeExclusive ? matches.Sum(i => i.Size) : await feed.GetFeedSizeAsync(cancellationToken).ConfigureAwait(false);
            log.LogDebug($"Size is {size / 1024} KB against a quota of {quotaKBytes} KB.");

            int count = 0;
            while (count < matches.Count && size > quota)
                size -= matches[count++].Size;

            matches.RemoveRange(count, matches.Count - count);
        }

        return matches;
    }

    private void SetStatus(string message)
    {
        this.StatusMessage = message;
        this.StatusMessageChanged?.Invoke(this, EventArgs.Empty);
    }

    private static string[] Split(string? patterns) => patterns?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];

    private static bool Matches(string[] patterns, string? value, bool ignoreCase) => value is not null && patterns.Any(p => FileSystemName.MatchesSimpleExpression(p, value, ignoreCase));
}

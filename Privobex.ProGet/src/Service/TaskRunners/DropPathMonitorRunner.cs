/*
 * Every 60 seconds, on every node rather than only the primary, and unless API and jobs are
 * disabled, finds active feeds with a non-blank drop path and starts one subtask per feed keyed by
 * its id. Each subtask skips Conan feeds and logs a warning for a missing directory. Otherwise it
 * imports the directory's files through the asset or package import, deleting each file after
 * import, with overwriting governed by configuration.
 */
using System.ComponentModel;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Conan;
using Tables = Privobex.ProGet.Data.Tables;
using DescriptionAttribute = System.ComponentModel.DescriptionAttribute;

namespace Privobex.ProGet.Service.TaskRunners;

[DisplayName("Drop Path Monitor")]
[Description("Scans feed drop paths for packages to import.")]
internal sealed class DropPathMonitorRunner : Privobex.TaskRunnerWithSubtasks<int>
{
    /// <summary>
    /// False lets this runner execute on non-primary nodes as well.
    /// </summary>
    public override bool ExecuteOnlyWhenPrimary => false;
    public override TimeSpan TimedInterval => TimeSpan.FromSeconds(60);

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        if (ProGetConfig.Service.DisableApiAndJobs)
            return;

        this.LogDebug("Getting list of feeds with a drop path...");
        // Inactive feeds are skipped, and so are feeds with a blank drop path.
        var feeds = (await DB.Feeds_GetFeedsAsync(IncludeInactive_Indicator: YNIndicator.No))
            .Where(f => !string.IsNullOrWhiteSpace(f.DropPath_Text))
            .ToList();

        if (feeds.Count == 0)
        {
            this.LogDebug("No feeds with a drop path.");
            return;
        }

        // Extension initialization is awaited only when at least one feed has a drop path to scan.
        await ExtensionsManager.WaitForInitializationAsync().ConfigureAwait(false);

        this.LogDebug($"Found {feeds.Count} feeds with a drop path.");
        foreach (var feed in feeds)
        {
            this.StartSubtask(feed.Feed_Id, context => ImportFeedAsync(context, feed), "Scanning drop path...");
        }
    }

    private static async Task ImportFeedAsync(SubtaskContext context, Tables.Feeds dbFeed)
    {
        using var feed = Feed.GetFeed(dbFeed);

        // Routes the feed's warnings and import logs to this subtask's log.
        feed.SetLogger(context);

        if (string.IsNullOrWhiteSpace(feed.Data.DropPath_Text))
            return;

        if (feed is ConanFeed)
            return;

        if (!System.IO.Directory.Exists(feed.Data.DropPath_Text))
        {
            feed.LogWarning($"Drop path {feed.Data.DropPath_Text} does not exist.");
            return;
        }

        // Asset feeds are matched before IPackageFeed, so an asset feed always goes through
        // ImportAssetsAsync.
        if (feed is AssetFeed af)
        {
            await af.ImportAssetsAsync(
                diskPath: feed.Data.DropPath_Text,
                deleteAfterImport: true,
                allowOverwrite: ProGetConfig.Feeds.AllowDropPathImportOverwrite,
                cancellationToken: context.CancellationToken
            );
        }
        else if (feed is IPackageFeed pkgFeed)
        {
            // Package imports read only the top level of the drop path and do not import file
            // modified dates.
            await pkgFeed.ImportPackagesAsync(
                importPath: feed.Data.DropPath_Text,
                deleteAfterImport: true,
                allowOverwrite: ProGetConfig.Feeds.AllowDropPathImportOverwrite,
                enumerateSubDirectories: false,
                importModifiedDate: false,
                cancellationToken: context.CancellationToken
            );
        }
    }
}

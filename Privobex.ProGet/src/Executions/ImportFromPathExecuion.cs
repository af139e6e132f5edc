/*
 * Imports the files in a filesystem directory into a feed, choosing the import by feed kind. It
 * resolves the feed and sends the feed's logging to this execution's log. It then checks that the
 * path exists and waits for extension initialization. Finally it passes the path and the persisted
 * flags to the asset feed or package feed import. Other feed kinds do nothing. The subdirectory
 * and modified-date options reach only package feeds.
 */
using System.IO;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.Serialization;

namespace Privobex.ProGet.Executions;

public sealed class ImportFromPathExecuion : ManualExecution
{
    [Persistent]
    public int FeedId { get; set; }

    [Persistent]
    public bool Overwrite { get; set; }

    [Persistent]
    public bool DeleteFiles { get; set; }

    [Persistent]
    public bool EnumerateSubDirectories { get; set; }

    [Persistent]
    public string ImportPath { get; set; }

    [Persistent]
    public bool ImportModifiedDate { get; set; }

    public override async Task ExecuteAsync(IManualExecutionContext context)
    {
        var log = context.Log;

        var feed = Feed.GetFeedOrNull(this.FeedId);
        if (feed == null)
        {
            log.LogError($"Feed (id={this.FeedId}) not found.");
            return;
        }

        // Set before the path check, so the feed's warning about a missing path appears in this
        // execution's log.
        feed.SetLogger(log);

        if (!Directory.Exists(this.ImportPath))
        {
            feed.LogWarning("Import path " + this.ImportPath + " does not exist.");
            return;
        }

        // No import starts until extension initialization has completed.
        await ExtensionsManager.WaitForInitializationAsync().ConfigureAwait(false);

        if (feed is AssetFeed assetFeed)
        {
            // Asset feeds read from ImportPath using this job's delete and overwrite flags.
            await assetFeed.ImportAssetsAsync(this.ImportPath, this.DeleteFiles, this.Overwrite, context.CancellationToken);
        }
        else if (feed is IPackageFeed packageFeed)
        {
            // Package feeds also receive the subdirectory enumeration and modified-date flags.
            await packageFeed.ImportPackagesAsync(this.ImportPath, this.DeleteFiles, this.Overwrite, this.EnumerateSubDirectories, this.ImportModifiedDate, context.CancellationToken);
        }
    }
}

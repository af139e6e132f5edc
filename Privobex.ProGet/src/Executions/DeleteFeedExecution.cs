using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.Serialization;

namespace Privobex.ProGet.Executions;

/// <summary>
/// Deletes a feed that DeleteFeedPage has already disabled, and with DeleteFromPackageStore also
/// the files in its package store.
/// </summary>
public sealed class DeleteFeedExecution : ManualExecution
{
    [Persistent]
    public int FeedId { get; set; }
    [Persistent]
    public bool DeleteFromPackageStore { get; set; }

    public override async Task ExecuteAsync(IManualExecutionContext context)
    {
        if (this.DeleteFromPackageStore)
        {
            // The store is emptied before the feed row goes, while its storage settings can still
            // be read.
            using var feed = Feed.GetFeed(this.FeedId);
            context.Log.LogInformation($"Deleting the package store files of feed {feed.FeedName}...");
            foreach (var item in await feed.RawFileSystem.ListContentsAsync(string.Empty, context.CancellationToken).ToListAsync(context.CancellationToken))
            {
                if (item.IsDirectory)
                    await feed.RawFileSystem.DeleteDirectoryAsync(item.Name, true, context.CancellationToken);
                else
                    await feed.RawFileSystem.DeleteFileAsync(item.Name, context.CancellationToken);
            }
        }

        context.Log.LogInformation($"Deleting feed {this.FeedId}...");
        await DB.Context.Default.Feeds_DeleteFeedAsync(this.FeedId);
    }
}

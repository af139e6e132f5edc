/*
 * Copies every file from a persisted FileSystem source into an asset feed, rebuilding the source's
 * directory tree under TargetRoot. ExecuteAsync first adds up the size of the whole source so that
 * GetProgress can report an overall percentage. It then walks the tree depth-first, importing a
 * directory's files before it recurses into that directory's subdirectories. The import loop and
 * the ReportCopyProgress callback given to the feed write the progress fields, and GetProgress
 * reads them. The feed is disposed when the method returns, and the source is disposed in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Feeds.Assets;
using Privobex.Serialization;

namespace Privobex.ProGet.Executions;

public sealed class ImportCloudAssetsExecution : ManualExecution
{
    /// <summary>
    /// Name of the file being copied; once it is set, GetProgress reports file-level progress
    /// instead of the base status.
    /// </summary>
    private string currentFile;
    private long currentCopied;
    private long currentLength;
    /// <summary>
    /// Bytes of files already copied or skipped; GetProgress adds currentCopied to it to get the
    /// overall percentage.
    /// </summary>
    private long totalCopiedSize;
    private long totalSize;

    [Persistent]
    public int FeedId { get; set; }

    [Persistent]
    public FileSystem Source { get; set; }

    [Persistent]
    public string TargetRoot { get; set; }

    [Persistent]
    public bool Overwrite { get; set; }

    public override ActiveExecutionStatus GetProgress()
    {
        if (!string.IsNullOrEmpty(this.currentFile))
        {
            // File percent is currentCopied / currentLength * 100, so 25 MB copied of 100 MB gives
            // 25 with 75 MB remaining. Overall percent is (totalCopiedSize + currentCopied) /
            // totalSize * 100, so 200 + 50 of 1000 gives 25. When totalSize is 0 the overall value
            // is null, which avoids dividing by zero.
            return new ActiveExecutionStatus(
                new OperationStatus(
                    "Importing items...",
                    progress: new StatementProgress((int)(((double)this.currentCopied / this.currentLength) * 100), this.currentFile + " (" + AH.FormatSize(this.currentLength - this.currentCopied) + " remaining)")
                ),
                totalSize > 0 ? (int)(((double)(this.totalCopiedSize + this.currentCopied) / this.totalSize) * 100) : null
            );
        }
        else
        {
            return base.GetProgress();
        }
    }

    public override async Task ExecuteAsync(IManualExecutionContext context)
    {
        // The feed is checked before Source, so a missing feed is the error that gets reported
        // when both are wrong.
        using var feed = AssetFeed.GetAssetFeed(FeedId);
        if (feed == null)
        {
            context.Log.LogError($"Asset feed (ID={FeedId}) not found.");
            return;
        }

        if (Source == null)
        {
            context.Log.LogError("Missing required argument \"Source\".");
            return;
        }

        // The nested import function captures this local, and the finally block below disposes it.
        var source = Source;

        try
        {
            int filesImported = 0;

            // traverse the directory structure to calculate size
            context.Log.LogInformation("Calculating amount of data to transfer...");
            // An empty path with recursion set measures the whole source; a null result leaves
            // totalSize at 0, which turns off the overall percentage.
            this.totalSize = (await source.GetDirectoryContentSizeAsync(string.Empty, true, cancellationToken: context.CancellationToken)) ?? 0;
            context.Log.LogDebug($"Total amount of data: {this.totalSize}");

            // Creates the target directory, then lists its existing children once, so the skip
            // check does not query the feed for each file.
            async Task ImportDirectoryAsync(string sourceRoot, string targetRoot)
            {
                await feed.CreateDirectoryAsync(targetRoot, null, null);
                var existingChildren = (await feed.ListItemsAsync(targetRoot, false)).ToDictionary(i => i.Name);

                var subDirectories = new List<string>();
                await foreach (var sourceItem in source.ListContentsAsync(sourceRoot, default))
                {
                    if (sourceItem.IsDirectory)
                    {
                        subDirectories.Add(sourceItem.Name);
                        continue;
                    }
                    else if (!this.Overwrite && existingChildren.Keys.Any(k => k.Equals(sourceItem.Name, feed.FeedConfig.CaseSensitiveMode ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)))
                    {
                        context.Log.LogDebug(PathEx.Combine('/', sourceRoot, sourceItem.Name) + " already exists.");
                        this.totalCopiedSize += sourceItem.Size ?? 0;
                        continue;
                    }

                    // Per-file fields are reset before opening the stream, so GetProgress shows
                    // the new file at 0%.
                    this.currentFile = sourceItem.Name;
                    this.currentCopied = 0;
                    this.currentLength = sourceItem.Size ?? 0;
                    context.Log.LogInformation("Importing " + PathEx.Combine('/', sourceRoot, sourceItem.Name) + "...");
                    using (var input = await source.OpenReadAsync(PathEx.Combine('/', sourceRoot, sourceItem.Name), FileAccessHints.SequentialAccess, context.CancellationToken))
                    {
                        // The feed calls ReportCopyProgress with the running byte count, and that
                        // count updates currentCopied while the stream is read.
                        await feed.CreateFileAsync(
                            PathEx.Combine('/', targetRoot, sourceItem.Name),
                            this.Overwrite,
                            input,
                            modified: null,
                            created: null,
                            reportProgress: this.ReportCopyProgress
                        );
                        filesImported++;
                        // The finished file's size moves into totalCopiedSize and currentCopied
                        // returns to zero, so its bytes are not counted twice in the overall sum.
                        this.totalCopiedSize += sourceItem.Size ?? 0;
                        this.currentCopied = 0;
                    }
                }

                // child loop
                foreach (string d in subDirectories)
                {
                    // Subdirectories are handled only after every file in this directory, and each
                    // one gets the same name under the target path.
                    await ImportDirectoryAsync(PathEx.Combine('/', sourceRoot, d), PathEx.Combine('/', targetRoot, d));
                }
            }

            // A null TargetRoot imports into the feed's root.
            await ImportDirectoryAsync(string.Empty, this.TargetRoot ?? string.Empty);
            context.Log.LogInformation($"Import complete: {filesImported} files imported.");
        }
        finally
        {
            source.Dispose();
        }
    }

    private void ReportCopyProgress(long bytesCopied)
    {
        this.currentCopied = bytesCopied;
    }
}

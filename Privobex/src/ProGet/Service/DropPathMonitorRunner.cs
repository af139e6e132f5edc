/*
 * Imports package files dropped into feed folders. It runs on every node, not only the primary, at
 * a configured interval, and does nothing while API and jobs are disabled. RunAsync picks feeds
 * with a non-blank drop path, waits for extensions, then starts one subtask per feed keyed by feed
 * id. Each subtask hands the folder to a specialized feed's own importer, or for a plain drop-path
 * feed installs up to 1000 matching files and deletes the ones that installed without error.
 */
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Embedded;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Upgrades;

namespace Privobex.ProGet.Service;

/// <summary>
/// Scheduled job that scans feed drop paths to import packages.
/// </summary>
[DisplayName("Drop Path Monitor")]
[Description("Scans feed drop paths for packages to import.")]
internal sealed class DropPathMonitorRunner : ProGetTaskRunner
{
    /// <inheritdoc />
    public override bool ExecuteOnlyWhenPrimary => false;

    /// <inheritdoc />
    public override TimeSpan? TimedInterval => new TimeSpan(0, 0, ProGetConfig.Service.DropPathMonitorExecuterThrottle);

    /// <inheritdoc />
    protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
    {
        if (ProGetConfig.Service.DisableApiAndJobs)
            return;

        LogSink.LogDebug(this, "Getting list of feeds with a drop path...");
        var allFeeds = await DB.Feeds_GetFeedsAsync(false);
        // Feeds whose drop path is null, empty or whitespace are skipped.
        var feeds = allFeeds.Where(f => !string.IsNullOrWhiteSpace(f.DropPath_Text)).ToList();
        if (feeds.Count == 0)
        {
            LogSink.LogDebug(this, $"No feeds with a drop path.");
            return;
        }

        // Waiting happens only after at least one feed qualifies, so runs with no drop paths
        // return without it.
        await ExtensionsManager.WaitForInitializationAsync().ConfigureAwait(false);

        LogSink.LogDebug(this, $"Found {feeds.Count} feeds with a drop path.");
        foreach (var feed in feeds)
        {
            this.StartSubtask(feed.Feed_Id, c => ImportFeedAsync(c, feed), "Scanning drop path...");
        }
    }

    private static async Task ImportFeedAsync(TaskRunnerSubtask<int> context, Feeds dbFeed)
    {
        // The feed is disposed when the subtask ends; SetLogger routes its log output to this
        // subtask.
        using var feed = Feed.GetFeed(dbFeed);
        feed.SetLogger(context);

        // Checked again on the feed object built from the row; a missing folder is logged as a
        // warning and skipped.
        if (string.IsNullOrWhiteSpace(feed.DropPath))
            return;

        if (!Directory.Exists(feed.DropPath))
        {
            LogSink.LogWarning(feed, "Drop path " + feed.DropPath + " does not exist.");
            return;
        }

        // The specialized interface is tested first, so a feed implementing both uses its own
        // importer; a feed implementing neither is skipped without a message.
        if (feed is ISpecializedDropPathFeed specializedDropPath)
        {
            // Unlike the standard path, this receives the overwrite setting and the subtask's
            // cancellation token.
            await specializedDropPath.ImportItemsAsync(feed.DropPath, true, ProGetConfig.Feeds.AllowDropPathImportOverwrite, context.CancellationToken);
        }
        else if (feed is IDropPathFeed dropPath)
        {
            await ImportStandardFeedAsync(feed, dropPath);
        }
    }

    private static async Task ImportStandardFeedAsync(Feed feed, IDropPathFeed dropPathFeed)
    {
        var filesProcessed = new List<string>();
        bool first = true;
        bool allowOverwrite = ProGetConfig.Feeds.AllowDropPathImportOverwrite;

        LogSink.LogDebug(feed, "Scanning for packages in " + feed.DropPath + "...");
        // The folder may have been removed since ImportFeedAsync checked it.
        if (Directory.Exists(feed.DropPath))
        {
            // The feed orders the files before truncation, so its ordering decides which 1000 are
            // taken; the rest wait for later runs. Only the top directory is enumerated.
            var fileNames = dropPathFeed.SortBeforeImport(Directory.EnumerateFiles(feed.DropPath, "*.*")).Take(1000).ToList();
            LogSink.LogDebug(feed, $"Importing {fileNames.Count} files from the drop path...");
            foreach (var fileName in fileNames)
            {
                // Extensions match case-insensitively; files with other extensions are neither
                // installed nor deleted.
                if (dropPathFeed.PackageFileExtensions.Any(e => fileName.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
                {
                    // The flag turns false once any matching file is seen and gates the delete and
                    // summary step below.
                    if (first)
                    {
                        first = false;
                    }

                    LogSink.LogDebug(feed, "Found " + fileName);
                    try
                    {
                        // Opened read-only, async, allowing others to read or delete the file
                        // while it is being installed.
                        using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, true))
                        {
                            // Only the file name, without its folder, is passed; when overwriting
                            // is off the IgnoreIfExists option is used.
                            await dropPathFeed.InstallPackageAsync(PathEx.GetFileName(fileName), stream, allowOverwrite ? InstallPackageOptions.None : InstallPackageOptions.IgnoreIfExists).ConfigureAwait(false);
                        }

                        LogSink.LogDebug(feed, "Package added.");
                        // Only files whose install returned without throwing are recorded, so
                        // failed files stay in the folder and are tried again next run.
                        filesProcessed.Add(fileName);
                    }
                    catch (PackageAlreadyExistsException ex)
                    {
                        LogSink.LogWarning(feed, $"The package {ex.PackageId}.{ex.PackageVersion} already exists and will not be installed because the \"Feeds.AllowDropPathImportOverwrite\" configuration setting is not \"true\". You can change this value on the Advanced Settings page under Administration.");
                    }
                    catch (Exception ex)
                    {
                        LogSink.LogWarning(feed, "Error installing package: " + ex.Message);
                    }
                }
            }
        }
        else
        {
            LogSink.LogWarning(feed, "Drop path " + feed.DropPath + " does not exist.");
        }

        // Runs whenever a matching file was seen, even if none installed, in which case the
        // summary reports zero.
        if (!first)
        {
            foreach (var fileName in filesProcessed)
            {
                try
                {
                    // A file that cannot be deleted stays in the folder and is picked up again on
                    // the next scan.
                    File.Delete(fileName);
                }
                catch (Exception ex)
                {
                    LogSink.LogWarning(feed, "Error deleting imported package " + fileName + " from bulk import path.", ex.ToString());
                }
            }

            LogSink.LogDebug(feed, $"Indexed {filesProcessed.Count} packages in {feed.FeedName} feed.");
        }
    }
}

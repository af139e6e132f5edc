/*
 * Copies every package version of one or more Debian source feeds into a single Debian2 target
 * feed. The target feed is opened once and held for the whole run, while each source feed is
 * opened, listed from the database and disposed in turn. Each package is streamed out of its
 * source feed and added to the target with metadata that maps the source feed's name to the Debian
 * distribution and its package group to the component. A failure on one package is logged and the
 * loop moves on to the next.
 */
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.Serialization;

namespace Privobex.ProGet.Executions;

public sealed class MigrateDebianFeedExecution : ManualExecution
{
    [Persistent]
    public int[]? FromFeedIds { get; set; }
    [Persistent]
    public int ToFeedId { get; set; }

    public override async Task ExecuteAsync(IManualExecutionContext context)
    {
        // A null list fails the whole execution, while an empty array passes and imports nothing.
        if (this.FromFeedIds == null)
            throw new ExecutionFailureException("No source Feeds specified.");

        using var toFeed = Debian2Feed.GetDebianFeed(this.ToFeedId) ?? throw new ExecutionFailureException($"Feed (id={this.ToFeedId}) not found.");

        foreach (var fromFeedId in this.FromFeedIds)
        {
            using var fromFeed = DebianFeed.GetDebianFeed(fromFeedId) ?? throw new ExecutionFailureException($"Feed (id={fromFeedId}) not found.");
            context.Log.LogInformation($"Importing from {fromFeed.FeedName} to {toFeed}...");

            var count = 0;
            var packages = await DB.FeedPackageVersions_GetPackageVersionsAsync(fromFeed.FeedId);
            foreach (var srcPackage in packages)
            {
                context.Log.LogDebug($"Importing {srcPackage.GetPUrl()}...");

                try
                {
                    using var stream = await fromFeed.OpenForImportAsync(srcPackage, context.CancellationToken);
                    // A null stream means the package content could not be opened, so it is logged
                    // as a warning and skipped.
                    if (stream == null)
                    {
                        context.Log.LogWarning($"Package {srcPackage.GetPUrl()} could not be opened; skipping...");
                        continue;
                    }

                    await toFeed.AddPackageAsync(
                        stream,
                        InstallPackageOptions.Default,
                        new PackageInstallMetadata
                        {
                            DebianDistribution = fromFeed.FeedName,
                            DebianComponent = srcPackage.PackageGroup_Name,
                            Published = srcPackage.Published_Date,
                            Listed = srcPackage.Listed_Indicator
                        },
                        context.CancellationToken
                    );
                }
                catch (Exception ex)
                {
                    context.Log.LogError($"Failed to import {srcPackage.GetPUrl()}: {ex}");
                }

                // The count is incremented after the catch, so a package whose add threw is still
                // counted, while a package skipped for a null stream is not.
                count++;
            }

            context.Log.LogInformation($"Import completed ({count} packages imported).");
        }
    }
}

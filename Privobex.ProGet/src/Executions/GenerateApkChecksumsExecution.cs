/*
 * Fills in missing control checksums for packages in APK feeds. It loads feeds from the database,
 * keeps those whose type name is APK in any letter case, and for each lists the package versions
 * that have no stored checksum. Each package file is opened, made seekable if needed, its control
 * checksum read, and the result saved back to the database. Packages whose file or control stream
 * can't be found are logged and skipped, so one bad package doesn't stop the rest.
 */
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Apk;
using PgDb = Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.Executions;

public sealed class GenerateApkChecksumsExecution : ManualExecution
{
    public override async Task ExecuteAsync(IManualExecutionContext context)
    {
        var feeds = (await PgDb.Feeds_GetFeedsAsync(YNIndicator.Yes)).Where(f => f.FeedType_Name.Equals("APK", StringComparison.OrdinalIgnoreCase)).ToList();
        context.Log.LogInformation(feeds.Count switch { 0 => "No APK feeds found", 1 => "1 APK feed found", _ => $"{feeds.Count} APK feeds found" });

        foreach (var dbFeed in feeds)
        {
            // Each feed gets its own child log scope, passed to the feed through SetLogger, so
            // messages are grouped under the feed name.
            using var log = context.Log.CreateChildScope($"{dbFeed.Feed_Name} Feed");

            using var feed = new ApkFeed(dbFeed);
            feed.SetLogger(log);

            // Only versions with null Checksum_Bytes are processed, so rerunning the execution
            // skips packages already handled.
            var packages = PgDb.Context.Default.Apk_GetPackageVersions(dbFeed.Feed_Id, null, null, null, null).Where(p => p.Checksum_Bytes == null).ToList();
            log.LogDebug($"Found {packages.Count} packages in feed without a checksum.");

            foreach (var package in packages)
            {
                var purl = package.GetPUrl();

                log.LogInformation($"Computing checksum for {purl}...");
                using var packageStream = await feed.OpenLocalPackageAsync(package, OpenPackageOptions.RandomAccess, context.CancellationToken);
                if (packageStream == null)
                {
                    log.LogError($"Package file not found for {purl}.");
                    continue;
                }

                // TryGetControlChecksum receives a seekable stream; GetSeekableStream supplies one
                // when the package stream can't seek.
                using var stream = GetSeekableStream(packageStream);
                if (!PkgInfo.TryGetControlChecksum(stream, out var checksum))
                {
                    log.LogError($"Could not find control stream in {purl}.");
                    continue;
                }

                log.LogDebug("Checksum is Q1" + Convert.ToBase64String(checksum));
                await PgDb.Apk_CreateOrUpdatePackageVersionAsync(dbFeed.Feed_Id, package.PackageVersion_Id, checksum);
            }
        }
    }

    /// <summary>
    /// Returns the stream itself when it can already seek; otherwise copies it to its end into a
    /// TemporaryStream and rewinds to position 0 so the reader starts at the first byte.
    /// </summary>
    internal static Stream GetSeekableStream(Stream stream)
    {
        if (stream.CanSeek)
            return stream;

        var ms = new TemporaryStream();
        stream.CopyTo(ms);
        ms.Position = 0;
        return ms;
    }
}

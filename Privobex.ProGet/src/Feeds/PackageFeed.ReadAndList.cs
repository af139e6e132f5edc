using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.FileSystems;
using Privobex.ExecutionEngine;
using Privobex.Serialization;
using Privobex.UPack;
using Privobex.UPack.Packaging;
using Privobex.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Base class for all package feeds.
/// </summary>
/// <typeparam name="TPackageVersionRow">The database row type that contains package information and the correct number of primary keys.</typeparam>
/// <typeparam name="TVersion">Type of the version object associated with the package type.</typeparam>
/// <typeparam name="TManifest">The type of the package manifest.</typeparam>
/// <typeparam name="TPackage">The type of the package metadata.</typeparam>
public abstract partial class PackageFeed<TPackageVersionRow, TVersion, TManifest, TPackage, TConnector> : Feed<TConnector>, IPackageFeed, IReindexFeed, IPackageQueryableFeed<TPackageVersionRow, TVersion>, IRetentionFeed<StandardRetentionPackage<TVersion>>
    where TPackageVersionRow : class, IFeedPackageVersionTable<TPackageVersionRow>
    where TVersion : IPackageVersion<TVersion>, IParsable<TVersion>, IEquatable<TVersion>, IComparable<TVersion>
    where TManifest : IPackageManifest<TManifest>
    where TPackage : IPackageMetadata
    where TConnector : Connector, IConnector<TPackage, TConnector>
{
    /// <summary>
    /// Opens a read stream to the file.
    /// </summary>
    /// <param name="fileName">Name of the file to open.</param>
    /// <param name="logError">Whether to log the error if the file could not be opened.</param>
    /// <returns>Read stream of the specified file.</returns>
    /// <param name="cancellationToken">A token that can be used to cancel the operation.</param>
    protected async Task<Stream> OpenReadAsync(string fileName, bool logError, CancellationToken cancellationToken)
    {
        try
        {
            // Sequential scan is requested because package files are read from start to end.
            return await this.FileSystem.OpenReadAsync(fileName, FileAccessHints.SequentialScan, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The error is always swallowed, so callers must check for a null return whether or
            // not it gets logged.
            if (logError)
                this.LogError("Could not open " + fileName + ": " + ex.Message, ex);

            // A null result means the file could not be opened. Cancellation is caught as well, so
            // it also produces null.
            return null;
        }
    }

    /// <summary>
    /// Called when a package has been downloaded from ProGet.
    /// </summary>
    /// <param name="package">Package that was downloaded.</param>
    /// <param name="context">Context of package download.</param>
    /// <param name="cancellationToken">A token that can be used to cancel the operation.</param>
    public virtual async Task OnPackageDownloadedAsync(TPackage package, IPackageDownloadContext? context, CancellationToken cancellationToken)
    {
        // The download is recorded whether or not deployment records or download statistics are
        // enabled.
        this.RecordDownload(package.PUrl);

        // Deployment data is recorded only when the feed has deployment records turned on and the
        // download context supplies that data. A null context skips this step.
        if (this.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.DeploymentRecords) && context?.GetDeploymentData() is IPackageDeploymentData deploymentData)
        {
            await Privobex.ProGet.Data.DB.Packages_RecordPackageDeploymentAsync(
                this.FeedId,
                package.Name,
                null,
                package.Version.ToString(),
                deploymentData.Application,
                deploymentData.Url,
                deploymentData.Target,
                deploymentData.Date.UtcDateTime,
                deploymentData.UserName,
                deploymentData.Description
            );

            // Deployment notifications are sent only after the deployment has been recorded.
            await Notifiers.NotifierMan.SendPackageNotificationsAsync(this, package, "PKGDPL", cancellationToken);
        }

        // The values are truncated to 200, 128 and 255 characters so they fit their stored
        // columns. Missing context values are stored as empty strings, not null.
        if (this.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatistics))
            await Privobex.ProGet.Data.DB.PackageDownloads_AddDownloadAsync(this.FeedName, package.PUrl.Name.ToReadableName().Truncate(200), package.Version.OriginalString.Truncate(128), context?.UserName ?? "", context?.ClientIPAddress ?? "", context?.UserAgent?.Truncate(255) ?? "");
    }

    protected virtual async IAsyncEnumerable<TPackage> GetConnectorPackagesAsync(
        Func<TConnector, CancellationToken, IAsyncEnumerable<TPackage>> getConnectorPackages,
        IEnumerable<TPackage>? localPackages,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Local packages go into the set before any connector is read, so a local package always
        // hides a connector package that the set treats as equal. Duplicates within the local list
        // collapse to a single entry here.
        var seenPackages = localPackages != null ? new HashSet<TPackage>(localPackages) : new HashSet<TPackage>();

        // The local packages are yielded in hash set order, so the input order of localPackages is
        // not kept.
        foreach (var package in seenPackages)
        {
            yield return package;
        }

        var connectorEnumerator = this.Connectors
            .GetEnumerator();

        try
        {
            // Connectors are read one after another, so a package from an earlier connector wins
            // over an equal one from a later connector.
            while (connectorEnumerator.MoveNext())
            {
                var connector = connectorEnumerator.Current;
                var connectorPackages = getConnectorPackages(connector, cancellationToken);

                // Each connector's async enumerator is disposed before the next connector starts,
                // including when the caller stops enumerating early.
                await using var packageEnumerator = connectorPackages
                    .GetAsyncEnumerator();

                while (await packageEnumerator.MoveNextAsync())
                {
                    var package = packageEnumerator.Current;

                    // First item added wins
                    if (seenPackages.Add(package))
                    {
                        yield return package;
                    }
                }
            }
        }
        finally
        {
            // The connector enumerator is disposed explicitly because this iterator can be
            // abandoned partway through. The finally block still runs when the consumer disposes
            // it.
            connectorEnumerator.Dispose();
        }
    }

    /// <summary>
    /// Returns the packages of the feed that are not cached.
    /// </summary>
    /// <param name="cancellationToken">A token that can be used to stop the enumeration.</param>
    public IEnumerable<Privobex.ProGet.Data.Tables.Packages_FeedSync> QueryPackages(CancellationToken cancellationToken)
    {
        // Passing null for both filters requests every package version in the feed.
        foreach (var p in this.GetPackageVersions(null, null))
        {
            // Cancellation ends the sequence quietly instead of throwing.
            if (cancellationToken.IsCancellationRequested)
                yield break;

            // Cached packages are skipped, so only packages stored locally are listed for
            // synchronisation.
            if (p.Cached_Indicator)
                continue;

            yield return new Privobex.ProGet.Data.Tables.Packages_FeedSync
            {
                Feed_Id = p.Feed_Id,
                Package_Name = p.Package_Name,
                Group_Name = p.PackageGroup_Name,
                Version_Text = p.Package_Version,
                File_Type = p.Qualifier_Text,
                Updated_Date = p.Published_Date,
                Package_Hash = p.Hash_SHA512_Bytes ?? p.Hash_SHA256_Bytes ?? p.Hash_SHA1_Bytes ?? p.Hash_SHA1_Bytes,
                MD5 = p.Hash_MD5_Bytes,
                SHA1 = p.Hash_SHA1_Bytes,
                SHA256 = p.Hash_SHA256_Bytes,
                SHA512 = p.Hash_SHA512_Bytes,
            };
        }
    }
    private IEnumerable<StandardRetentionPackage<TVersion>> GetAllPackagesWithRetentionRule(FeedRetentionRuleConfiguration rule)
    {
        var packages = new Dictionary<(int, PackageVersion<TVersion>), StandardRetentionPackage<TVersion>>();
        // A package version can arrive as several rows, one per file or qualifier. The rows are
        // grouped by name id and parsed version, so every version becomes one retention candidate
        // that holds all of its rows.
        foreach (var p in Privobex.ProGet.Data.DB.FeedPackageVersions_GetRetentionPackages(this.FeedId, rule.DeleteCached))
        {
            var version = PackageVersion<TVersion>.Parse(p.Package_Version, null);
            // When the rule targets prerelease versions, stable versions are never offered for
            // deletion.
            if (rule.DeletePrereleaseVersions && !version.IsPrerelease)
                continue;

            var key = (p.PackageName_Id, version);
            if (!packages.TryGetValue(key, out var existing))
            {
                // The first row seen creates the entry, and later rows for the same key are added
                // to it.
                packages.Add(key, new StandardRetentionPackage<TVersion>(p, version));
                continue;
            }

            existing.Add(p);
        }
        return packages.Values;
    }
}

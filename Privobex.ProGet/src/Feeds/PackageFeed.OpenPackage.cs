/*
 * Opens a package's content for download, and merges local and connector package listings. Each
 * download is first checked by the package analyzer. A remote package is pulled through its
 * connector; when the feed caches connector packages, the content is copied into a temporary
 * stream, added to the feed and returned rewound. A local package is recorded as downloaded and
 * opened from local storage. The listing helper yields local packages first, then only the
 * connector packages not already seen.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensions;
using Privobex.ProGet.Policies;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Security;

namespace Privobex.ProGet.Feeds;

public abstract partial class PackageFeed<TPackageVersionRow, TVersion, TManifest, TPackage, TConnector> : Feed<TConnector>, IPackageFeed, IReindexFeed, IPackageQueryableFeed<TPackageVersionRow, TVersion>, IRetentionFeed<StandardRetentionPackage<TVersion>>
  where TPackageVersionRow : class, IFeedPackageVersionTable<TPackageVersionRow>
  where TVersion : IPackageVersion<TVersion>, IParsable<TVersion>, IEquatable<TVersion>, IComparable<TVersion>
  where TManifest : IPackageManifest<TManifest>
  where TPackage : IPackageMetadata
  where TConnector : Connector, IConnector<TPackage, TConnector>
{
    /// <summary>
    /// Returns null when a remote package can't be served through a connector, or when its download
    /// or copy fails. A block reason from the analyzer becomes an HTTP 400.
    /// </summary>
    public async Task<Stream?> OpenPackageAsync(TPackage package, IPackageDownloadContext context, OpenPackageOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package);

        if (await PackageAnalyzer.GetDownloadBlockReasonAsync(this, package, cancellationToken) is string security)
            throw new HttpException(400, security);

        if (package.PackageState == FeedPackageState.Remote)
        {
            // A remote package is served only when connectors are allowed, one is set and its
            // filter includes the package name; otherwise the result is null.
            if(!options.HasFlag(OpenPackageOptions.DoNotUseConnectors)
                && package.Connector != null
                && package.Connector.IsPackageIncluded(package.Name))
            {
                if (this.Data.Cache_Connectors_Indicator && !options.HasFlag(OpenPackageOptions.DoNotCache))
                {
                    using var stream = await ((IConnector<TPackage, TConnector>)package.Connector).DownloadPackageAsync(package, cancellationToken);
                    if (stream is null)
                        return null;

                    // The connector stream is copied so its content can be read twice: once to add
                    // it to the cache, and again by the caller, who owns the returned stream.
                    var ts = new TemporaryStream();
                    try
                    {
                        await stream.CopyToAsync(ts, cancellationToken);
                        ts.Position = 0;
                    }
                    catch (Exception ex)
                    {
                        LogSink.LogDebug(this, $"An error occurred while attempting to cache {package.PUrl}:{ex.Message}");
                        LogSink.LogDebug(this, ex.ToString());
                        ts.Dispose();
                        return null;
                    }

                    // cache package for downloading later
                    try
                    {
                        // If adding to the cache throws, the error is only logged and the download
                        // is not recorded, because recording follows this call in the same try.
                        // The caller still gets the content from position zero.
                        await this.AddPackageAsync(ts, InstallPackageOptions.Cache, new(package), cancellationToken);

                        ts.Position = 0;

                        if (!options.HasFlag(OpenPackageOptions.DoNotRecordDownload))
                            await this.OnPackageDownloadedAsync(package, context, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        LogSink.LogDebug(this, $"An error occurred while attempting to add cached package {package.PUrl}:{ex.Message}");
                        LogSink.LogDebug(this, ex.ToString());
                        ts.Position = 0;
                    }

                    return ts;
                }
                else
                {
                    // The uncached path hands back the connector's stream as is and records no
                    // download.
                    return await ((IConnector<TPackage, TConnector>)package.Connector).DownloadPackageAsync(package, cancellationToken);
                }
            }
            else
            {
                return null;
            }
        }

        // record download and open for local packages
        if (!options.HasFlag(OpenPackageOptions.DoNotRecordDownload))
            await this.OnPackageDownloadedAsync(package, context, cancellationToken);
        
        return await this.OpenLocalPackageAsync(package.PUrl, options, cancellationToken);
    }
    private async IAsyncEnumerable<TPackage> CollectConnectorPackages(IEnumerable<TPackage> localPackages, Func<TConnector, CancellationToken, IAsyncEnumerable<TPackage>> getConnectorPackages, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // PackageComparer decides equality, and the set tracks every package yielded. Add returns
        // false for a package already present, so a connector package equal to a local one, or to
        // one from an earlier connector, is skipped.
        var localPackagesSet = localPackages.ToHashSet(PackageComparer.Instance);

        foreach (var package in localPackagesSet)
            yield return package;

        foreach (var connector in this.Connectors)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            // Connectors are read one after another in Connectors order, each listing wrapped with
            // IgnoreConnectorException as its exception handler, so earlier connectors win over
            // later duplicates.
            await foreach (var package in getConnectorPackages(connector, cancellationToken).WithExceptionHandling(this.IgnoreConnectorException))
            {
                if (connector.IsPackageIncluded(package.Name) && localPackagesSet.Add(package))
                    yield return package;
            }
        }
    }
}

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Provides access to packages of another (upstream) feed.
/// </summary>
public interface IConnector<TPackage, TSelf> : IConnector
    where TPackage : IPackageMetadata
    where TSelf : IConnector<TPackage, TSelf>
{
    /// <summary>
    /// Retrieves a specific package version.
    /// </summary>
    /// <param name="purl">The package version URL.</param>
    /// <param name="cancellationToken">The cancellation token to use when fetching data.</param>
    /// <returns>The package, if it was found; otherwise, null.</returns>
    Task<TPackage?> GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken = default);
    /// <summary>
    /// Retrieves all versions of a given package.
    /// </summary>
    /// <param name="name">Name of the package to retrieve.</param>
    /// <param name="version">If not null, only return packages that have the specified PackageVersion. If null, return all packages that match the name.</param>
    /// <param name="cancellationToken">The cancellation token to use when fetching data.</param>
    /// <returns>Async sequence of the matching packages.</returns>
    IAsyncEnumerable<TPackage> GetPackagesAsync(PackageNameId name, string? version = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Downloads the specified package.
    /// </summary>
    /// <param name="package">The package to download.</param>
    /// <param name="cancellationToken">The cancellation token to use when fetching data.</param>
    /// <returns>Stream containing the package data.</returns>
    Task<Stream?> DownloadPackageAsync(TPackage package, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns packages available from the connected feed.
    /// </summary>
    /// <param name="query">search query.</param>
    /// <param name="maxCount">maximum number of packages to return in a single query.</param>
    /// <param name="skip">number of results to skip.</param>
    /// <param name="cancellationToken">The cancellation token to use when fetching data.</param>
    /// <returns></returns>
    IAsyncEnumerable<TPackage> SearchPackagesAsync(string? query = null, int? maxCount = null, int? skip = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Creates a Connector given url and feedType. For classes that handle both PrivobexUpstream and Upstream, given that url is specific, just use UpstreamUrl and ignore feedType argument.
    /// </summary>
    /// <param name="url">Feed Url.</param>
    /// <param name="feedType">Feed Type.</param>
    /// <returns></returns>
    static abstract TSelf Create(string url, FeedType feedType);
    /// <summary>
    /// Creates a Connector given Connectors data.
    /// </summary>
    /// <param name="data">Connector Data.</param>
    /// <returns></returns>
    static abstract TSelf Create(Data.Tables.Connectors data);

    /// <summary>
    /// Casts to TPackage, so passing metadata of another package type throws InvalidCastException
    /// instead of returning null.
    /// </summary>
    Task<Stream?> IConnector.DownloadPackageAsync(IPackageMetadata package, CancellationToken cancellationToken) => this.DownloadPackageAsync((TPackage)package, cancellationToken);
}

/// <summary>
/// Provides access to packages of another (upstream) feed without knowing its package type.
/// </summary>
public interface IConnector
{
    /// <summary>
    /// Downloads the specified package.
    /// </summary>
    Task<Stream?> DownloadPackageAsync(IPackageMetadata package, CancellationToken cancellationToken = default);
}

using System.Runtime.CompilerServices;
using Privobex.Diagnostics;
using Privobex.Web;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Extended version of <see cref="IPackageFeed"/> that allows directly querying any version of any package, as well as enumerating all packages and versions without using keywords.
/// The set of methods is designed to allow direct access to packages with minimal in-memory caching; for example, the REST API
/// uses the methods in this interface.
/// </summary>
public interface IPackageQueryableFeed : IPackageFeed, IReindexFeed
{
    /// <summary>
    /// Gets all available versions of a package, filtering out deleted and unreleased versions.
    /// </summary>
    /// <param name="group">Optional package group.</param>
    /// <param name="name">Package name.</param>
    /// <param name="version">Optional package code version.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>An asynchronous sequence of package query results.</returns>
    /// <remarks>
    /// It is the caller's responsibility to sort the results by descending <see cref="IPackage.Version"/> ordinal.<br/>
    /// The <paramref name="name"/> parameter must be a simple string; it may not begin with '/', as in a file path.
    /// </remarks>
    /// <seealso cref="UniversalPackageName"/>
    /// <seealso cref="Ydn.PrivobexVersion"/>
    IAsyncEnumerable<IFeedQueryPackage> GetPackageVersionsAsync(string? group, string name, string? version, CancellationToken cancellationToken);

    /// <summary>
    /// Gets the latest version of each available package stream, sorted by <see cref="MostRecentPackageStreamComparer"/>.<br />
    /// Each package stream is determined by grouping packages by <see cref="FeedQueryPackageIdentity"/>, selecting the latest version
    /// within each group, then sorting the groups descending.
    /// </summary>
    /// <param name="group">Optional package group or scope.</param>
    /// <param name="name">Optional package name.</param>
    /// <param name="stableOnly">Indicates whether to exclude prerelease and pseudo-prerelease versions.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>An asynchronous sequence of package query results.</returns>
    /// <remarks>The sorting behavior is not optional because the results may be converted to a RSS feed.</remarks>
    /// <seealso cref="MostRecentPackageStreamComparer"/>
    /// <seealso cref="MostRecentPackageStreamComparerVersionOnly"/>
    /// <seealso cref="MostRecentPackageStreamComparerPublishDate"/>
    IAsyncEnumerable<FeedQueryLatestPackage> GetLatestPackagesAsync(string? group, string? name, bool stableOnly, CancellationToken cancellationToken);

    /// <summary>
    /// Opens the specified package version, while also recording the download.
    /// </summary>
    /// <param name="purl">Package URL of the package version to get.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>An asynchronous task that returns the package query result.</returns>
    /// <exception cref="ArgumentException">
    /// <paramref name="purl"/>'s type may not match the current feed's type.
    /// </exception>
    /// <exception cref="ArgumentNullException"><paramref name="purl"/> is <see langword="null"/>.</exception>
    Task<FeedQueryOpenPackage> OpenPackageAsync(PackageVersionId purl, CancellationToken cancellationToken);

    /// <summary>
    /// Deletes the specified package version from the current feed.
    /// </summary>
    /// <param name="purl">Package URL of the package version to delete.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>An asynchronous task.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="purl"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidOperationException">
    /// <paramref name="purl"/>'s type may not match the current feed's type.
    /// </exception>
    /// <exception cref="HttpException">The specified package version does not exist in the current feed.</exception>
    Task DeletePackageAsync(PackageVersionId purl, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a canonical package URL for the specified version.
    /// </summary>
    /// <param name="purl">Incomplete package URL, e.g. one parsed from an HTTP request.</param>
    /// <returns>Canonical package URL that can be used as-is for <see cref="OpenPackageAsync(PackageVersionId,CancellationToken)" />.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="purl"/> is <see langword="null"/>.</exception>
    /// <exception cref="HttpException">The package URL's type does not match <see cref="IPackageFeed.FeedType" />;
    /// or the URL omits a qualifier that is required for the feed type.</exception>
    /// <exception cref="HttpException">The package URL includes qualifiers but is for a feed type that doesn't
    /// support multiple packages per version: <see cref="IPackageFeed.HasMultiplePackagesPerVersion" /> is <see langword="false" />.</exception>
    PackageVersionId GetCanonicalPackageVersionId(PackageVersionId purl)
    {
        // Checked first so that the later property accesses never run on a null purl.
        ArgumentNullException.ThrowIfNull(purl);

        // The purl's package type must map to this feed's type. Any mismatch is a client error
        // (400), not a server fault.
        if (purl.Name.Type != Privobex.ProGet.Data.Domains.FeedTypes.ToPUrlPackageType(this.FeedType))
            throw new HttpException(400, $"Invalid purl: this feed only supports {this.FeedType} packages.");

        // Where one version holds only one package, the version alone identifies it, so any
        // qualifier is rejected.
        if (!this.HasMultiplePackagesPerVersion)
        {
            if (!purl.Qualifier.IsEmpty)
                throw new HttpException(400, "Invalid purl: this feed does not use package qualifiers.");
        }

        // Required qualifiers depend on the feed type. Types not listed here get no further
        // checks, and the purl is returned unchanged.
        switch (this.FeedType)
        {
            // A PyPI purl is only accepted with a "file" qualifier.
            case FeedType.Pypi:
                if (!purl.Qualifier.ContainsKey("file"))
                    throw new HttpException(400, "Missing required qualifier component: file");
                break;
            // RPM purls must name an architecture.
            case FeedType.Rpm:
                if (!purl.Qualifier.ContainsKey("arch"))
                    throw new HttpException(400, "Missing required qualifier component: arch");
                break;
            // Debian needs both arch and distro. They are checked in that order, so a purl missing
            // both reports arch.
            case FeedType.Debian2:
                if (!purl.Qualifier.ContainsKey("arch"))
                    throw new HttpException(400, "Missing required qualifier component: arch");
                if (!purl.Qualifier.ContainsKey("distro"))
                    throw new HttpException(400, "Missing required qualifier component: distro");
                // drop component=main
                var dict = purl.Qualifier.ToDictionary();
                // "component=main" is dropped so purls with and without it canonicalize to the
                // same id. Any other component value is kept.
                if (dict.GetValueOrDefault("component") == "main")
                    dict.Remove("component");
                // The qualifier string is rebuilt with raw keys and URI-escaped values, joined by
                // '&' in enumeration order. For example, arch=amd64, distro=stable, component=main
                // becomes "arch=amd64&distro=stable", and a value "a b" becomes "a%20b". Only
                // Debian returns a new instance.
                return new PackageVersionId(purl.Name, purl.Version, string.Join('&', dict.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value))));
            // APK purls must name an architecture.
            case FeedType.Apk:
                if (!purl.Qualifier.ContainsKey("arch"))
                    throw new HttpException(400, "Missing required qualifier component: arch");
                break;
        }

        // For every type except Debian, the caller's own instance is returned without
        // normalization.
        return purl;
    }
}

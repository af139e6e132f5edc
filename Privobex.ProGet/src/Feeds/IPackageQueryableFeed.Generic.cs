/*
 * Gives feeds that are typed by a version-row type and a version type default query operations:
 * listing the latest packages, listing versions that match, opening a package file and deleting
 * one. Lookups read rows from the database, filtered by feed id, package type, group and name.
 * Version strings are parsed with PackageVersion<TVersion>, so ordering and matching use parsed
 * values rather than raw text. Rows are wrapped in QueryApiPackage. Opening a package resolves a
 * row first and then reads its file from the feed's file system.
 */
using System.Runtime.CompilerServices;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Feeds;

public interface IPackageQueryableFeed<TPackageVersionRow, TVersion> : IPackageQueryableFeed, IPackageFeed
    where TPackageVersionRow : class, IFeedPackageVersionTable<TPackageVersionRow>
    where TVersion : IPackageVersion<TVersion>, IParsable<TVersion>, IEquatable<TVersion>, IComparable<TVersion>
{
    IEnumerable<TPackageVersionRow> GetPackageVersions(PackageNameId? nameId = null, DB.Context? db = null);
    TPackageVersionRow? GetPackageVersion(PackageVersionId id, DB.Context? db = null);

    /// <summary>
    /// The database query runs lazily, when enumeration begins. Prereleases are dropped only when
    /// stableOnly is set. Rows are grouped by package name id and each group is sorted newest
    /// first, so rows[0] supplies the package. For example, rows 1.0.0, 2.0.0 and 2.0.0 yield
    /// package 2.0.0 with versions [2.0.0, 1.0.0].
    /// </summary>
    IAsyncEnumerable<FeedQueryLatestPackage> IPackageQueryableFeed.GetLatestPackagesAsync(string group, string name, bool stableOnly, CancellationToken cancellationToken)
    {
        return GetLatest().ToAsyncEnumerable();

        IEnumerable<FeedQueryLatestPackage> GetLatest()
        {
            foreach (var packageRows in Privobex.ProGet.Data.DB.FeedPackageVersions_GetPackageVersions(this.FeedId, null, FeedTypes.ToPUrlPackageType(this.FeedType), group, name).Where(v => !stableOnly || !PackageVersion<TVersion>.Parse(v.Package_Version).IsPrerelease).GroupBy(v => v.PackageName_Id))
            {
                var rows = packageRows.OrderByDescending(v => PackageVersion<TVersion>.Parse(v.Package_Version)).ToList();
                // distinct pUrl since operating system can differ
                yield return new FeedQueryLatestPackage(new QueryApiPackage(rows[0]), rows.Select(v => v.Package_Version).Distinct(StringComparer.OrdinalIgnoreCase).ToList()); ;
            }
        }
    }

    IAsyncEnumerable<IFeedQueryPackage> IPackageQueryableFeed.GetPackageVersionsAsync(string group, string name, string? version, CancellationToken cancellationToken)
    {
        return GetMatching().ToAsyncEnumerable();

        IEnumerable<IFeedQueryPackage> GetMatching()
        {
            // A null or empty version matches every row. Otherwise rows are matched by comparing
            // parsed versions with Equals.
            var parsedVersion = !string.IsNullOrEmpty(version) ? PackageVersion<TVersion>.Parse(version) : null;
            var packageRows = Privobex.ProGet.Data.DB.FeedPackageVersions_GetPackageVersions(this.FeedId, null, FeedTypes.ToPUrlPackageType(this.FeedType), group, name);

            foreach (var p in packageRows)
            {
                if (parsedVersion is not null && !PackageVersion<TVersion>.Parse(p.Package_Version).Equals(parsedVersion))
                    continue;

                yield return new QueryApiPackage(p);
            }
        }
    }
    /// <summary>
    /// The exact lookup comes first. Only when it finds nothing are the aliases resolved: "latest"
    /// and "latest-stable" exclude prereleases, while "latest-unstable" includes them. Any other
    /// unknown version returns null.
    /// </summary>
    async Task<FeedQueryOpenPackage?> IPackageQueryableFeed.OpenPackageAsync(PackageVersionId purl, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(purl);

        var packageVersion = GetPackageVersion(purl, null);
        if (packageVersion is null)
        {
            if (purl.Version is "latest" or "latest-stable")
            {
                // The same version can exist once per qualifier, so the row whose parsed qualifier
                // equals the requested one is picked from the MaxByGroup results.
                packageVersion = this.GetPackageVersions(purl.Name)
                    .Where(p => !PackageVersion<TVersion>.Parse(p.Package_Version).IsPrerelease)
                    .MaxByGroup(p => PackageVersion<TVersion>.Parse(p.Package_Version))
                    .FirstOrDefault(r => new PUrlQualifier(r.Qualifier_Text) == purl.Qualifier);
            }
            else if (purl.Version == "latest-unstable")
            {
                packageVersion = this.GetPackageVersions(purl.Name)
                    .MaxByGroup(p => PackageVersion<TVersion>.Parse(p.Package_Version))
                    .FirstOrDefault(r => new PUrlQualifier(r.Qualifier_Text) == purl.Qualifier);
            }
            else
            {
                return null;
            }


            if (packageVersion is null)
                return null;
        }

        // The path comes from the resolved row's pUrl rather than the request, so an alias opens
        // the concrete version's file. Length is the stored Package_Size.
        var storagePath = this.GetStoragePath(packageVersion.GetPUrl());
        if (await this.FileSystem.OpenReadAsync(storagePath, Privobex.Extensibility.FileSystems.FileAccessHints.SequentialScan, cancellationToken).ConfigureAwait(false) is { } stream) 
            return new(stream, packageVersion.Package_Size, PathEx.GetFileName(storagePath));

        return null;
    }
    /// <summary>
    /// Delegates to the IPackageFeed overload and passes false for its boolean argument.
    /// </summary>
    Task IPackageQueryableFeed.DeletePackageAsync(PackageVersionId purl, CancellationToken cancellationToken) => ((IPackageFeed)this).DeletePackageAsync(purl, false, cancellationToken);

    /// <summary>
    /// Exposes a FeedPackageVersions_Extended row as IFeedQueryPackage, and each property reads the
    /// row on access.
    /// </summary>
    private sealed class QueryApiPackage : IFeedQueryPackage
    {
        private readonly FeedPackageVersions_Extended p;
        public QueryApiPackage(FeedPackageVersions_Extended row) => this.p = row;

        public PackageVersionId PUrl => this.p.GetPUrl();
        public long TotalDownloads => this.p.Total_Download_Count;
        public long Downloads => this.p.Download_Count;
        public DateTime Published => this.p.Published_Date;
        public string? PublishedBy => this.p.PublishedBy_User_Name;
        public long Size => this.p.Package_Size;
        /// <summary>
        /// A null Listed_Indicator counts as unlisted.
        /// </summary>
        public bool Listed => this.p.Listed_Indicator == true;
        public byte[]? MD5 => this.p.Hash_MD5_Bytes;
        public byte[]? SHA1 => this.p.Hash_SHA1_Bytes;
        public byte[]? SHA256 => this.p.Hash_SHA256_Bytes;
        public byte[]? SHA512 => this.p.Hash_SHA512_Bytes;
        public bool? Allow => this.p.Allow_Indicator;
        public bool Deprecated => this.p.IsDeprecated;
        public string? DeprecationReason => this.p.DeprecationReason_Text;
    }
}

/*
 * Folds one or more retention rows for the same package version into a single retention item. The
 * constructor seeds every value from the first row, and each later Add merges another row into the
 * totals and flags. Version and PublishDate come only from the first row.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Feeds;

internal sealed class StandardRetentionPackage<TVersion> : IRetentionItem
    where TVersion : IPackageVersion<TVersion>, IComparable<TVersion>, IEquatable<TVersion>, IParsable<TVersion>
{
    private readonly List<PackageVersionId> purls = [];

    public StandardRetentionPackage(FeedPackageVersions_Retention item, PackageVersion<TVersion> version)
    {
        this.purls.Add(item.GetPUrl());
        this.Version = version;
        this.Size = item.Package_Size;
        this.Downloads = item.Download_Count;
        this.LastUsed = item.LastUsed_Date;
        this.Cached = item.Cached_Indicator == true;
        this.HasActiveReleases = item.UsedByActiveBuild_Indicator == true;
        this.MostRecentReleaseDate = item.LastAnalyzed_Date;
        this.PublishDate = item.Published_Date;
    }

    public string Name
    {
        get
        {
            // The name comes from the first row's package URL: a group of "scope" and a name of
            // "pkg" give "scope/pkg", and an empty group gives just "pkg".
            var p = this.purls[0].Name;
            return string.IsNullOrEmpty(p.Group) ? p.Name : (p.Group + '/' + p.Name);
        }
    }
    public PackageVersion<TVersion> Version { get; }
    public long Size { get; private set; }
    public long Downloads { get; private set; }
    public DateTime LastUsed { get; private set; }
    public bool Cached { get; private set; }
    public bool HasActiveReleases { get; private set; }
    public DateTime? MostRecentReleaseDate { get; private set; }
    public IEnumerable<PackageVersionId> PUrls => this.purls;
    public DateTime PublishDate { get; }

    PackageVersion IRetentionItem.Version => this.Version;

    public void Add(FeedPackageVersions_Retention item)
    {
        this.purls.Add(item.GetPUrl());
        this.Size += item.Package_Size;
        this.Downloads += item.Download_Count;

        if (item.LastUsed_Date > this.LastUsed)
            this.LastUsed = item.LastUsed_Date;

        // Cached stays true only while every merged row is cached, whereas HasActiveReleases below
        // becomes true as soon as any row is used by an active build.
        if (item.Cached_Indicator != true)
            this.Cached = false;

        if (item.UsedByActiveBuild_Indicator == true)
            this.HasActiveReleases = true;

        // When the stored date is null, the lifted comparison is false, so a null from the first
        // row is kept.
        if (item.LastAnalyzed_Date > this.MostRecentReleaseDate)
            this.MostRecentReleaseDate = item.LastAnalyzed_Date;
    }
}

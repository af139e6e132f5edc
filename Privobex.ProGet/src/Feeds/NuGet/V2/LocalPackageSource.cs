using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.NuGet.V2.OData;
using Privobex.ProGet.WebApplication.OData;

namespace Privobex.ProGet.Feeds.NuGet.V2;

/// <summary>
/// Answers NuGet v2 queries from a feed's own packages: each stored version is described as a
/// V2FeedPackage entry (<see cref="Metadata"/>), on which $filter and $orderby are evaluated
/// before $skip and $top.
/// </summary>
public sealed class LocalPackageSource(NuGetFeed feed) : IV2PackageSource
{
    public Task<IPackageQueryResults<ProGetFeedPackageV2>> QueryAsync(NuGetQueryOptions options)
    {
        // Packages(Id='A',Version='1.0') addresses one entry; Packages(Id='A') all versions of A.
        var rows = options.TryGetIdVersion() is { } idVersion
            ? NuGetFeedPackageVersions_Extended.EnumerateRows(feed.FeedId, new PackageNameId(FeedType.NuGet, idVersion.Id), idVersion.Version)
            : options.PropertyValues.TryGetValue("Id", out var id)
                ? NuGetFeedPackageVersions_Extended.EnumerateRows(feed.FeedId, new PackageNameId(FeedType.NuGet, id))
                : NuGetFeedPackageVersions_Extended.EnumerateRows(feed.FeedId);

        return Task.FromResult(Page(rows.Select(Describe), options));
    }

    /// <summary>
    /// Matches the term against id, title and tags (see <see cref="NuGetFeed.MetadataContainsTerm"/>);
    /// the target framework is not used.
    /// </summary>
    public Task<IPackageQueryResults<ProGetFeedPackageV2>> SearchAsync(NuGetQueryOptions options, string? searchTerm, string? targetFramework, bool includePrerelease)
    {
        var entries = NuGetFeedPackageVersions_Extended.EnumerateRows(feed.FeedId)
            .Select(Describe)
            .Where(e => includePrerelease || !e.Entry.IsPrerelease)
            .Where(e => string.IsNullOrWhiteSpace(searchTerm) || NuGetFeed.MetadataContainsTerm(e.Nuspec, searchTerm));

        return Task.FromResult(Page(entries, options));
    }

    /// <summary>
    /// packageIds, versions and versionConstraints are "|"-separated lists in the same order; for
    /// each id the versions above the given one (and within its constraint) are returned, or only
    /// the highest of them unless includeAllVersions is set.
    /// </summary>
    public Task<IPackageQueryResults<ProGetFeedPackageV2>> GetUpdatesAsync(NuGetQueryOptions options, string? packageIds, string? versions, string? targetFrameworks, bool includePrerelease, bool includeAllVersions, string? versionConstraints)
    {
        var ids = (packageIds ?? string.Empty).Split('|');
        var currentVersions = (versions ?? string.Empty).Split('|');
        var constraints = (versionConstraints ?? string.Empty).Split('|');

        var updates = new List<(Metadata Entry, NuGetPackageMetadata Nuspec, NuGetFeedPackageVersions_Extended Row)>();
        for (int i = 0; i < ids.Length && i < currentVersions.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(ids[i]) || NuGetVersion.TryParse(currentVersions[i]) is not { } current)
                continue;

            var range = i < constraints.Length && !string.IsNullOrWhiteSpace(constraints[i]) ? new NuGetDependencyVersionRange(constraints[i]) : null;
            var newer = NuGetFeedPackageVersions_Extended.EnumerateRows(feed.FeedId, new PackageNameId(FeedType.NuGet, ids[i]))
                .Select(Describe)
                .Where(e => includePrerelease || !e.Entry.IsPrerelease)
                .Select(e => (Item: e, Version: NuGetVersion.Parse(e.Row.Package_Version)))
                .Where(e => e.Version > current && (range == null || range.ContainsVersion(e.Version)))
                .OrderByDescending(e => e.Version)
                .Select(e => e.Item)
                .ToList();

            updates.AddRange(includeAllVersions ? newer : newer.Take(1));
        }

        return Task.FromResult(Page(updates, options));
    }

    public Task<IPackageQueryResults<ProGetFeedPackageV2>> FindPackagesByIdAsync(NuGetQueryOptions options, string id)
    {
        var rows = NuGetFeedPackageVersions_Extended.EnumerateRows(feed.FeedId, new PackageNameId(FeedType.NuGet, id));
        return Task.FromResult(Page(rows.Select(Describe), options));
    }

    private static IPackageQueryResults<ProGetFeedPackageV2> Page(IEnumerable<(Metadata Entry, NuGetPackageMetadata Nuspec, NuGetFeedPackageVersions_Extended Row)> items, NuGetQueryOptions options)
    {
        var rows = items.ToDictionary(i => i.Entry, i => i.Row);
        var matches = rows.Keys
            .ApplyODataFilter(options.Filter)
            .ApplyODataOrderBy(options.OrderBy)
            .ToList();

        IEnumerable<Metadata> page = matches.Skip(options.Skip ?? 0);
        if (options.Top is { } top)
            page = page.Take(top);

        return new CheckedQueryResults<ProGetFeedPackageV2>(page.Select(e => (ProGetFeedPackageV2)new LocalFeedPackage(e, rows[e])).ToList(), matches.Count);
    }

    private static (Metadata Entry, NuGetPackageMetadata Nuspec, NuGetFeedPackageVersions_Extended Row) Describe(NuGetFeedPackageVersions_Extended row)
    {
        var nuspec = new NuGetPackageMetadata(row.Manifest_Bytes!);
        var version = NuGetVersion.Parse(row.Package_Version);
        var entry = new Metadata
        {
            Id = row.Package_Name,
            Version = row.Package_Version,
            NormalizedVersion = version.ToNormalizedString(),
            Title = nuspec.Title,
            Authors = string.Join(", ", nuspec.Authors),
            Icon = nuspec.Icon,
            IconUrl = nuspec.IconUrl,
            License = nuspec.LicenseType == "expression" ? nuspec.License : null,
            LicenseUrl = nuspec.LicenseUrl,
            ProjectUrl = nuspec.ProjectUrl,
            DownloadCount = (int)Math.Min(row.Total_Download_Count, int.MaxValue),
            VersionDownloadCount = (int)Math.Min(row.Download_Count, int.MaxValue),
            RequireLicenseAcceptance = nuspec.RequireLicenseAcceptance,
            Description = nuspec.Description,
            Language = nuspec.Language,
            Summary = nuspec.Summary,
            ReleaseNotes = nuspec.ReleaseNotes,
            Published = row.Published_Date,
            Created = row.Published_Date,
            LastUpdated = row.Published_Date,
            Dependencies = string.Join("|", nuspec.DependencyGroups.SelectMany(g => g.Dependencies.Count > 0
                ? g.Dependencies.Select(d => $"{d.Id}:{d.Range.ToString("N")}:{g.TargetFramework}")
                : [$"::{g.TargetFramework}"])),
            PackageHash = row.Hash_SHA512_Bytes is { } sha512 ? Convert.ToBase64String(sha512) : null,
            PackageHashAlgorithm = "SHA512",
            PackageSize = row.Package_Size,
            Copyright = nuspec.Copyright,
            Tags = string.Join(" ", nuspec.Tags),
            IsAbsoluteLatestVersion = row.LatestAbsoluteVersion_Indicator,
            IsLatestVersion = row.LatestStableVersion_Indicator,
            IsPrerelease = version.IsPrerelease,
            Listed = row.Listed_Indicator
        };
        return (entry, nuspec, row);
    }

    /// <summary>
    /// A stored package as a v2 entry: the entry's properties, with Version parsed, and this
    /// server's own flags.
    /// </summary>
    private sealed class LocalFeedPackage(Metadata entry, NuGetFeedPackageVersions_Extended row)
        : ProGetFeedPackageV2(GetProperties(entry, row))
    {
        private static IEnumerable<NuGetPackagePropertyInfo> GetProperties(Metadata entry, NuGetFeedPackageVersions_Extended row)
        {
            yield return new NuGetPackagePropertyInfo("Version", PackageVersion<NuGetVersion>.Parse(entry.Version, null));
            foreach (var p in typeof(Metadata).GetProperties().Where(p => p.Name != nameof(Metadata.Version)))
                yield return new NuGetPackagePropertyInfo(p.Name, p.PropertyType, p.GetValue(entry));
            yield return new NuGetPackagePropertyInfo("IsLocalPackage", true);
            yield return new NuGetPackagePropertyInfo("IsCached", (bool)row.Cached_Indicator);
        }
    }
}

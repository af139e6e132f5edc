namespace Privobex.ProGet.Feeds.NuGet.V2;

/// <summary>
/// A source that answers NuGet v2 (OData) queries: a feed's local packages or one of its connectors.
/// </summary>
public interface IV2PackageSource
{
    Task<IPackageQueryResults<ProGetFeedPackageV2>> QueryAsync(NuGetQueryOptions options);
    Task<IPackageQueryResults<ProGetFeedPackageV2>> SearchAsync(NuGetQueryOptions options, string? searchTerm, string? targetFramework, bool includePrerelease);
    Task<IPackageQueryResults<ProGetFeedPackageV2>> GetUpdatesAsync(NuGetQueryOptions options, string? packageIds, string? versions, string? targetFrameworks, bool includePrerelease, bool includeAllVersions, string? versionConstraints);
    Task<IPackageQueryResults<ProGetFeedPackageV2>> FindPackagesByIdAsync(NuGetQueryOptions options, string id);
}

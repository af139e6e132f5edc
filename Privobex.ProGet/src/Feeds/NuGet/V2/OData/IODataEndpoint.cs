namespace Privobex.ProGet.Feeds.NuGet.V2.OData;

/// <summary>
/// The collection and functions of a NuGet v2 OData service; the feed's $metadata document lists
/// the functions from this interface, so their parameter names are the query-string names.
/// </summary>
public interface IODataEndpoint
{
    Task<ICombinedQueryResults<ProGetFeedPackageV2>> Packages();
    Task<ICombinedQueryResults<ProGetFeedPackageV2>> Search(string? searchTerm, string? targetFramework, bool includePrerelease);
    Task<ICombinedQueryResults<ProGetFeedPackageV2>> FindPackagesById(string? id);
    Task<ICombinedQueryResults<ProGetFeedPackageV2>> GetUpdates(string packageIds, string? versions, bool includePrerelease, bool includeAllVersions, string? targetFrameworks, string? versionConstraints);
}

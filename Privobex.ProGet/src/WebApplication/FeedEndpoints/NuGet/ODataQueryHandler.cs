/*
 * Serves OData queries for a NuGet V2 feed endpoint by forwarding each query to the feed in
 * PackageContext, together with the QueryOptions given at construction. All four query methods
 * follow the same pattern: they await the feed call, and if it throws
 * NuGetV2ConnectorApiDeprecatedException, they log it and mark the feed configuration before
 * rethrowing, so the caller still sees the failure. The mark is saved to the database and the feed
 * cache is then invalidated.
 */
using System.Text;
using System.Web;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.NuGet.V2;
using Privobex.ProGet.Feeds.NuGet.V2.OData;
using Privobex.Serialization;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet;

internal sealed class ODataQueryHandler(NuGetQueryOptions queryOptions, NuGetFeed packageContext) : IODataEndpoint
{
    public NuGetQueryOptions QueryOptions { get; } = queryOptions;
    public NuGetFeed PackageContext { get; } = packageContext;

    public async Task<ICombinedQueryResults<ProGetFeedPackageV2>> Packages()
    {
        try
        {
            var results = await this.PackageContext.QueryAsync(this.QueryOptions);
            // Only a lookup filtered on both Id and Version turns an empty result into a 404. A
            // query naming an Id and Version that match nothing fails, while a search with no hits
            // just returns an empty set.
            if ((this.QueryOptions?.PropertyValues is { } propertyValues) && results.Any() != true && propertyValues.ContainsKey("Id") && propertyValues.ContainsKey("Version"))
                throw new HttpException(404, "The requested package was not found.");

            return results;
        }
        catch (NuGetV2ConnectorApiDeprecatedException deprecatedException)
        {
            await this.LogNuGetUnsupportedQueriesAsync(deprecatedException);
            // Rethrows after logging so the original exception and its stack trace still reach the
            // caller.
            throw;
        }
    }
    public async Task<ICombinedQueryResults<ProGetFeedPackageV2>> Search(string? searchTerm, string? targetFramework, bool includePrerelease)
    {
        try
        {
            return await this.PackageContext.SearchAsync(this.QueryOptions, searchTerm, targetFramework, includePrerelease);
        }
        catch (NuGetV2ConnectorApiDeprecatedException deprecatedException)
        {
            await this.LogNuGetUnsupportedQueriesAsync(deprecatedException);
            throw;
        }
    }
    public async Task<ICombinedQueryResults<ProGetFeedPackageV2>> FindPackagesById(string? id)
    {
        try
        {
            return await this.PackageContext.FindPackagesByIdAsync(this.QueryOptions, id);
        }
        catch (NuGetV2ConnectorApiDeprecatedException deprecatedException)
        {
            await this.LogNuGetUnsupportedQueriesAsync(deprecatedException);
            throw;
        }
    }
    public async Task<ICombinedQueryResults<ProGetFeedPackageV2>> GetUpdates(string packageIds, string? versions, bool includePrerelease, bool includeAllVersions, string? targetFrameworks, string? versionConstraints)
    {
        try
        {
            return await this.PackageContext.GetUpdatesAsync(this.QueryOptions, packageIds, versions, targetFrameworks, includePrerelease, includeAllVersions, versionConstraints);
        }
        catch (NuGetV2ConnectorApiDeprecatedException deprecatedException)
        {
            await this.LogNuGetUnsupportedQueriesAsync(deprecatedException);
            throw;
        }
    }
    private async Task LogNuGetUnsupportedQueriesAsync(NuGetV2ConnectorApiDeprecatedException deprecatedException)
    {
        // Builds the detail text in this order: the request URL, a blank line, the message, a
        // blank line, then the inner exception's text.
        var stacktrace = new StringBuilder();

        stacktrace.Append("Request URL: ");
        stacktrace.Append(deprecatedException.RequestUrl);
        stacktrace.AppendLine();
        stacktrace.AppendLine();
        stacktrace.AppendLine(deprecatedException.Message);
        stacktrace.AppendLine();
        stacktrace.Append(deprecatedException.InnerException);

        Logger.Log(MessageLevel.Error, "Connector error: " + deprecatedException.Message, "NuGet V2 Bad Requests", stacktrace.ToString(), deprecatedException);

        // With no stored configuration, a fresh default configuration is used, so the flag below
        // is written on top of defaults.
        var feedConfig = this.PackageContext.FeedConfig ?? new NuGetFeedConfig();
        // Saves only on the first occurrence. Once V2DeprecatedQueriesUsed is set, or when the
        // message is hidden, later failures are logged but nothing is written.
        if (!feedConfig.HideV2DeprecatedQueriesUsedMessage && !feedConfig.V2DeprecatedQueriesUsed)
        {
            feedConfig.V2DeprecatedQueriesUsed = true;
            await DB.Feeds_SetFeedPropertyAsync(feedId: this.PackageContext.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(feedConfig));
            // Invalidated after the save so cached feed data is reloaded with the new flag.
            FeedCache.Invalidate();
        }
    }
}

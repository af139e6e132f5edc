/*
 * Serves the query operations of a NuGet V2 OData endpoint, passing the stored query options to
 * the feed and returning its combined results. Each operation wraps its feed call the same way. A
 * deprecated-connector exception is logged and marked in the feed configuration, then rethrown so
 * the caller still fails. The first such mark is persisted and clears the feed cache.
 */
using System.Collections;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Web;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.NuGet.V2;
using Privobex.ProGet.Feeds.NuGet.V2.OData;
using Privobex.Serialization;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet;

internal sealed class ODataQueryHandler(NuGetQueryOptions queryOptions, NuGetFeed packageContext) : IODataEndpoint
{
    public NuGetQueryOptions QueryOptions { get; } = queryOptions;

    public NuGetFeed PackageContext { get; } = packageContext;

    public async Task<ICombinedQueryResults<ProGetFeedPackageV2>> Packages()
    {
        try
        {
            var allPackages = await this.PackageContext.QueryAsync(this.QueryOptions);

            // Only a lookup naming both Id and Version asks for one exact package, so an empty
            // result there becomes a 404. Other queries return empty results as they are.
            // QueryOptions may be null here, which the null-conditional read tolerates.
            IDictionary<string, string> propertyValues = (this.QueryOptions?.PropertyValues);
            if ((propertyValues != null) && propertyValues.ContainsKey("Id") && propertyValues.ContainsKey("Version") && !allPackages.Any())
                throw new HttpException(404, "The requested package was not found.");

            return allPackages;
        }
        catch (NuGetV2ConnectorApiDeprecatedException deprecationEx)
        {
            await LogNuGetUnsupportedQueriesAsync(deprecationEx);
            // A bare throw keeps the original stack trace after logging.
            throw;
        }
    }

    public async Task<ICombinedQueryResults<ProGetFeedPackageV2>> Search(string searchTerm, string targetFramework, bool includePrerelease)
    {
        try
        {
            return await this.PackageContext.SearchAsync(this.QueryOptions, searchTerm, targetFramework, includePrerelease);
        }
        catch (NuGetV2ConnectorApiDeprecatedException deprecationEx)
        {
            await LogNuGetUnsupportedQueriesAsync(deprecationEx);
            throw;
        }
    }

    public async Task<ICombinedQueryResults<ProGetFeedPackageV2>> FindPackagesById(string id)
    {
        try
        {
            return await this.PackageContext.FindPackagesByIdAsync(this.QueryOptions, id);
        }
        catch (NuGetV2ConnectorApiDeprecatedException deprecationEx)
        {
            await LogNuGetUnsupportedQueriesAsync(deprecationEx);
            throw;
        }
    }

    public async Task<ICombinedQueryResults<ProGetFeedPackageV2>> GetUpdates(string packageIds, string versions, bool includePrerelease, bool includeAllVersions, string targetFrameworks, string versionConstraints)
    {
        try
        {
            return await this.PackageContext.GetUpdatesAsync(this.QueryOptions, packageIds, versions, targetFrameworks, includePrerelease, includeAllVersions, versionConstraints);
        }
        catch (NuGetV2ConnectorApiDeprecatedException deprecationEx)
        {
            await LogNuGetUnsupportedQueriesAsync(deprecationEx);
            throw;
        }
    }



    private async Task LogNuGetUnsupportedQueriesAsync(NuGetV2ConnectorApiDeprecatedException deprecatedException)
    {
        // The detailed text joins the request URL, message and inner exception with blank lines.
        // It is logged on every failure, whatever the flag below says.
        var richDescription = $"Request URL: {deprecatedException.RequestUrl}{Environment.NewLine}{Environment.NewLine}{deprecatedException.Message}{Environment.NewLine}{Environment.NewLine}{deprecatedException.InnerException}";

        Logger.Log(MessageLevel.Error, $"Connector error: {deprecatedException.Message}", "NuGet V2 Bad Requests", richDescription, deprecatedException);

        var feedConfig = this.PackageContext.FeedConfig ?? new NuGetFeedConfig();
        // The flag is written at most once: if it is already set or the notice is hidden, nothing
        // is saved. A feed without configuration gets a freshly constructed one, saved with only
        // this flag changed.
        if (!feedConfig.HideV2DeprecatedQueriesUsedMessage && !feedConfig.V2DeprecatedQueriesUsed)
        {
            feedConfig.V2DeprecatedQueriesUsed = true;
            int? feedId = this.PackageContext.FeedId;
            string serializedConfig = Persistence.SerializeToPersistedObjectXml(feedConfig);

            await DB.Feeds_SetFeedPropertyAsync(feedId, serializedConfig: serializedConfig);
            // Invalidated after the database write so later reads of the feed see the saved flag.
            FeedCache.Invalidate();
        }

    }
}

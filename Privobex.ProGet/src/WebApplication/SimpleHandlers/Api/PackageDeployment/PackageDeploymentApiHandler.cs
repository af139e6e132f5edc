using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.PackageDeployment;

/// <summary>
/// Records a deployment of a package version. The record is read from the body (JSON, or form or
/// query fields): FeedName, GroupName, PackageName and Version name the package; Application,
/// Url, Target, UserName, Description and Date describe the deployment.
/// </summary>
internal sealed class PackageDeploymentApiHandler : ProGetApiKeySecuredHandler
{
    protected override async Task ProcessRequestAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        if (!string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            throw new HttpException(405, "Method not supported.");

        var data = PackageDeploymentData.FromRequest(context.Request) ?? throw new HttpException(400, "Missing deployment data.");
        if (string.IsNullOrEmpty(data.FeedName) || string.IsNullOrEmpty(data.PackageName) || string.IsNullOrEmpty(data.Version))
            throw new HttpException(400, "FeedName, PackageName and Version are required.");

        var feed = FeedCache.GetFeed(data.FeedName);
        if (feed is null || !feed.Active_Indicator)
            throw new HttpException(400, $"The specified feed \"{data.FeedName}\" does not exist or is inactive.");

        if (!apiContext.CanDownloadPackage(feed.Feed_Id))
            throw new HttpException(403, "The specified API key does not permit recording deployments to this feed.");

        await DB.Packages_RecordPackageDeploymentAsync(
            feed.Feed_Id,
            data.PackageName,
            data.GroupName,
            data.Version,
            data.Application,
            data.Url,
            data.Target,
            data.Date.UtcDateTime,
            data.UserName,
            data.Description
        );
    }
}

/*
 * Handles npm unpublish, a PUT to "<path>/-rev/<rev>" whose body lists the versions that should
 * remain. It requires delete permission, compares the listed versions with those stored in the
 * feed, and deletes the single stored version missing from the list. If more than one version is
 * missing, the request is rejected; if none is, it succeeds without deleting anything.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Webs;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed partial class NpmPackageUnpublishHandler : NpmFeedHandlerBase
{
    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod != "PUT")
            return false;

        var match = UrlRegex().Match(relativeUrl);
        if (!match.Success)
            return false;

        ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.PackageDelete);

        using var input = JsonDocument.Parse(context.Request.InputStream);
        if (!input.RootElement.TryGetProperty("versions", out var versions) || versions.ValueKind != JsonValueKind.Object)
            throw new HttpException(400, "Missing \"versions\" property.");
        if (!input.RootElement.TryGetProperty("name", out var packageName) || packageName.ValueKind != JsonValueKind.String)
            throw new HttpException(400, "Missing \"name\" property.");

        // Version keys are parsed so that differently written forms of the same version compare
        // equal with the stored versions.
        var versionNames = versions.EnumerateObject().Select(p => PackageVersion<SemanticVersion2>.Parse(p.Name)).ToHashSet();

        var npmname = NpmPackageId.Parse(packageName.GetString()!);

        // find all versions in the DB NOT included in the list of package versions for the request
        var name = new PackageNameId(FeedType.NPM, npmname.Name, npmname.Scope);
        // For example, if the feed holds 1.0.0, 1.1.0 and 2.0.0 and the body lists 1.0.0 and
        // 2.0.0, only 1.1.0 is selected. If the body listed only 1.0.0, two versions would be
        // selected and the request rejected.
        var versionsToDelete = DB.Context.Default.FeedPackageVersions_GetPackageVersions(feed.FeedId, null, name.Type, name.Group, npmname.Name)
            .Where(p => !versionNames.Contains(PackageVersion<SemanticVersion2>.Parse(p.Package_Version)))
            .Select(p => p.GetPUrl())
            .ToList();

        // When nothing is missing, no deletion happens, but the success response is still written.
        if (versionsToDelete.Count > 0)
        {
            if (versionsToDelete.Count > 1)
                throw new HttpException(400, "Cannot unpublish more than one package at once.");

            await feed.DeletePackageAsync(versionsToDelete[0], false);
        }

        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write("{\"ok\":\"deleted package\"}"u8);

        return true;
    }

    [GeneratedRegex("^(?<1>.+)/-rev/(?<2>[^/]+)$", RegexOptions.ExplicitCapture)]
    private static partial Regex UrlRegex();
}

/*
 * Handles npm unpublish of one version. The request arrives as a PUT to <package>/-rev/<rev>,
 * carrying the package document without the removed version. After the delete permission check,
 * the handler reads name and versions from the body. It compares the listed versions with those
 * stored for that name; any stored version not listed is marked for removal.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.UPack.Packaging;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;


internal sealed partial class NpmPackageUnpublishHandler : NpmFeedHandlerBase
{
    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod != "PUT")
            return false;

        var match = UrlRegex().Match(relativeUrl);

        //Group1=<package>; Group2=<-rev value>
        if (!match.Success)
            return false;

        ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.Feeds_Operations_Delete);

        using var json = JsonDocument.Parse(context.Request.InputStream);

        if (!json.RootElement.TryGetProperty("versions", out var versions) || versions.ValueKind != JsonValueKind.Object)
            throw new HttpException(400, "Missing \"versions\" property.");
        if (!json.RootElement.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String)
            throw new HttpException(400, "Missing \"name\" property.");

        // Both sides are parsed as semantic versions, so equal versions written differently still
        // match.
        var versionsToRemain = versions.EnumerateObject()
            .Select(p => PackageVersion<SemanticVersion2>.Parse(p.Name, null))
            .ToHashSet();

        // The package is identified by the body's name property, not by the URL.
        var packageId = NpmPackageId.Parse(name.GetString());
        var packageName = new PackageNameId(FeedType.Npm, packageId.Name, packageId.Scope);

        var existingVersions = DB.Context.Default.FeedPackageVersions_GetPackageVersions(feed.FeedId, null, packageName.Type, packageName.Group, packageId.Name);

        var toRemove = new List<PackageVersionId>();

        foreach (var version in existingVersions)
        {
            if (!versionsToRemain.Contains(PackageVersion<SemanticVersion2>.Parse(version.Package_Version, null)))
                toRemove.Add(version.GetPUrl());
        }

        // Example: stored 1.0.0, 1.1.0 and 2.0.0 with a body listing 1.0.0 and 2.0.0 leaves only
        // 1.1.0, which is deleted. An empty removal list still succeeds, while two or more gives
        // 400.
        switch (toRemove.Count)
        {
            case 0:
                break;
            case 1:

                await feed.DeletePackageAsync(toRemove[0]);
                break;
            default:
                throw new HttpException(400, "Cannot unpublish more than one package at once.");
        }

        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write("""{"ok":"deleted package"}"""u8);

        return true;
    }




    /// <summary>
    /// Group 1 is everything before /-rev/, and group 2 is the final segment, which may not contain
    /// a slash.
    /// </summary>
    [GeneratedRegex(@"^(?<1>.+)/-rev/(?<2>[^/]+)$", RegexOptions.ExplicitCapture)]
    private static partial Regex UrlRegex();
}

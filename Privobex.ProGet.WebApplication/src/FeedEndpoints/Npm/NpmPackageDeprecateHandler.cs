/*
 * Handles npm deprecate: a PUT with header npm-command: deprecate and a body such as
 * {"name":"pkg","versions":{"1.0.0":{"deprecated":"use 2.x"}}}. Each listed version with a string
 * "deprecated" value gets its deprecated flag and message stored for this feed. The reply is a
 * fixed JSON ok object.
 */
using System.Text.Json;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed class NpmPackageDeprecateHandler : NpmFeedHandlerBase
{
    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod != "PUT")
            return false;

        // Without this header the request is left for later subhandlers.
        if (context.Request.Headers["npm-command"] != "deprecate")
            return false;

        ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.DeprecatePackages);

        using var input = JsonDocument.Parse(context.Request.InputStream);

        if (!input.RootElement.TryGetProperty("versions", out var versionsProp) || versionsProp.ValueKind != JsonValueKind.Object)
            throw new HttpException(400, "Missing \"versions\" property.");

        if (!input.RootElement.TryGetProperty("name", out var nameProp) || nameProp.ValueKind != JsonValueKind.String)
            throw new HttpException(400, "Missing \"name\" property.");

        var purl = NpmPackageId.Parse(nameProp.GetString()!);
        var packageNameId = new PackageNameId(feed.Type, purl.Name, purl.Scope);

        foreach (var version in versionsProp.EnumerateObject())
        {
            // Versions without a string "deprecated" value are skipped. A version missing from the
            // database gives 404, and versions processed before it stay updated.
            if (version.Value.TryGetProperty("deprecated", out var deprecatedElement) && deprecatedElement.ValueKind == JsonValueKind.String)
            {
                var pvid = await DB.PackageVersionIds_GetPackageVersionIdAsync("npm", packageNameId.Group, packageNameId.Name, PackageVersion<SemanticVersion2>.Parse(version.Name, null).ToNormalizedUniqueString());
                if (pvid == null)
                    throw new HttpException(404, "Package not found.");

                var deprecatedMessage = deprecatedElement.GetString();

                // An empty message stores the flag as false, which is how npm un-deprecates. A
                // non-empty one sets the flag and saves the message as the description.
                await DB.FeedPackageVersions_CreateOrUpdatePackageVersionAsync(feed.FeedId, pvid.Value, isDeprecated: (YNIndicator)!string.IsNullOrEmpty(deprecatedMessage), description: deprecatedMessage);
            }
        }

        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write("""{"ok":"deprecated package"}"""u8);
        return true;
    }
}

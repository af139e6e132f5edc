/*
 * Handles npm deprecate requests: a PUT whose npm-command header is "deprecate" and whose body is
 * a package document with a versions map that may hold "deprecated" strings. After a
 * FeedExtConfigure check, each such version is looked up by package type, group, name and
 * normalized version. Its feed record is then created or updated with the deprecation flag and
 * message. A fixed JSON acknowledgment is written once every version has been processed.
 */
using System.Text.Json;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed class NpmPackageDeprecateHandler : NpmFeedHandlerBase
{
    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod != "PUT")
            return false;

        if (context.Request.Headers["npm-command"] != "deprecate")
            return false;

        ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.FeedExtConfigure);

        using var doc = JsonDocument.Parse(context.Request.InputStream);

        // Expected body: {"name":"@s/pkg","versions":{"1.0.0":{"deprecated":"use 2.x"}}};
        // "versions" is validated before "name".
        if (!doc.RootElement.TryGetProperty("versions", out var versionsElement) || versionsElement.ValueKind != JsonValueKind.Object)
            throw new HttpException(400, "Missing \"versions\" property.");

        if (!doc.RootElement.TryGetProperty("name", out var nameElement) || nameElement.ValueKind != JsonValueKind.String)
            throw new HttpException(400, "Missing \"name\" property.");

        var npmId = NpmPackageId.Parse(nameElement.GetString());
        var nameId = new PackageNameId(FeedType.Npm, npmId.Name, npmId.Scope, null);

        foreach (var prop in versionsElement.EnumerateObject())
        {
            // Versions without a string "deprecated" value are skipped and left unchanged.
            if (prop.Value.TryGetProperty("deprecated", out var deprecatedElement) && deprecatedElement.ValueKind == JsonValueKind.String)
            {
                var versionId = await DB.PackageVersionIds_GetPackageVersionIdAsync(
                    PackageType_Name: "npm",
                    PackageGroup_Name: nameId.Group,
                    Package_Name: nameId.Name,
                    Package_Version: PackageVersion<SemanticVersion2>.Parse(prop.Name).ToNormalizedUniqueString(),
                    Qualifier_Text: null
                );

                // An unknown version throws 404 partway through the loop, and versions processed
                // earlier keep their updates.
                var pkgVersionId = versionId == null ? throw new HttpException(404, "Package not found.") : versionId.Value;

                var deprecated = deprecatedElement.GetString();

                // An empty string stores IsDeprecated false with the empty message, so sending ""
                // un-deprecates that version.
                await DB.FeedPackageVersions_CreateOrUpdatePackageVersionAsync(
                    feedId: feed.FeedId,
                    packageVersionId: pkgVersionId,
                    IsDeprecated: !string.IsNullOrEmpty(deprecated),
                    DeprecatedMessage: deprecated
                );
            }
        }

        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write("{\"ok\":\"deprecated package\"}"u8);

        return true;
    }
}

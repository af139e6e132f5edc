/*
 * Serves an npm package's dist-tags. GET or HEAD writes every tag as a JSON object mapping tag to
 * version. PUT points one tag at a version sent as a JSON string body, and DELETE clears a tag by
 * storing no version. Each branch first matches the relative URL, and returning false hands the
 * request back to NpmHandler for its next subhandler. PUT and DELETE check a permission and
 * confirm the package exists before touching the tag.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed partial class NpmDistTagHandler : NpmFeedHandlerBase
{
    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod is "GET" or "HEAD")
        {
            Match m;
            // Group 1 takes a bare or scoped name. For example, "-/package/@types/node/dist-tags"
            // yields "@types/node", because NpmHandler has already turned %2f into a slash.
            if (!(m = GetUrlRegex().Match(relativeUrl)).Success)
                return false;

            var purl = NpmPackageId.Parse(Uri.UnescapeDataString(m.Groups[1].Value));

            var package = await feed.GetPackagesAsync(new PackageNameId(feed.Type, purl.Name, purl.Scope), null, true, context.CancellationToken).FirstOrDefaultAsync()
                ?? throw new NpmException(404, "Package not found.", "Package was not found.");
    
            context.Response.ContentType = "application/json";

            using var writer = new Utf8JsonWriter(context.Response.OutputStream);
            writer.WriteStartObject();
            // Tags are read by the stored package's name, not the parsed one, and each version is
            // written as a string, e.g. {"latest":"1.2.3"}.
            foreach (var (key, version) in await feed.GetPackageTagsAsync(package.PUrl.Name, true, context.CancellationToken))
                writer.WriteString(key, version.ToString());
            writer.WriteEndObject();
            return true;
        }
        else if (context.Request.HttpMethod == "PUT")
        {
            Match m;
            if (!(m = PutOrDeleteUrlRegex().Match(relativeUrl)).Success)
                return false;

            // The permission check comes before the package lookup, so a caller without
            // ManagePackages gets 401 or 403 whether or not the package exists.
            ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.ManagePackages);

            var purl = NpmPackageId.Parse(Uri.UnescapeDataString(m.Groups[1].Value));
            var package = await feed.GetPackagesAsync(new PackageNameId(feed.Type, purl.Name, purl.Scope), null, true, context.CancellationToken).FirstOrDefaultAsync()
                ?? throw new NpmException(404, "Package not found.", "Package was not found.");

            // Unescaping twice also decodes a tag encoded twice, e.g. "%2540next" becomes "@next".
            var distTag = Uri.UnescapeDataString(Uri.UnescapeDataString(m.Groups[2].Value));

            using var doc = JsonDocument.Parse(context.Request.InputStream);
            // The body must be a bare JSON string such as "2.0.0"; an object or a number gets 400.
            if (doc.RootElement.ValueKind != JsonValueKind.String)
                throw new NpmException(400, "Expected version.", "Expected version.");

            // The tag stores the parsed version's normalized string, not the raw body text.
            var version = PackageVersion<SemanticVersion2>.Parse(doc.RootElement.GetString()!, null);

            await DB.Npm_SetTagVersionAsync(feed.FeedId, package.PUrl.Name.EnsureDatabaseId().Id, distTag, version.ToNormalizedUniqueString());
            return true;
        }
        else if (context.Request.HttpMethod == "DELETE")
        {
            Match m;
            if (!(m = PutOrDeleteUrlRegex().Match(relativeUrl)).Success)
                return false;

            // Removing a tag needs DeletePackages rather than the ManagePackages that setting one
            // needs.
            ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.DeletePackages);

            var purl = NpmPackageId.Parse(Uri.UnescapeDataString(m.Groups[1].Value));
            var package = await feed.GetPackagesAsync(new PackageNameId(feed.Type, purl.Name, purl.Scope), null, true, context.CancellationToken).FirstOrDefaultAsync()
                ?? throw new NpmException(404, "Package not found.", "Package was not found.");

            var distTag = Uri.UnescapeDataString(Uri.UnescapeDataString(m.Groups[2].Value));

            // deleting is the same as setting the tag to no version
            await DB.Npm_SetTagVersionAsync(feed.FeedId, package.PUrl.Name.EnsureDatabaseId().Id, distTag, null);
            return true;
        }

        return false;
    }

    [GeneratedRegex(@"^-/package/(?<1>[^/]+(/[^/]+)?)/dist-tags$", RegexOptions.ExplicitCapture)]
    private static partial Regex GetUrlRegex();
    [GeneratedRegex(@"^-/package/(?<1>[^/]+(/[^/]+)?)/dist-tags/(?<2>[^/]+)$", RegexOptions.ExplicitCapture | RegexOptions.Compiled)]
    private static partial Regex PutOrDeleteUrlRegex();
}

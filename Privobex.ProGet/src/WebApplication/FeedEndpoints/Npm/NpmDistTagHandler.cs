/*
 * Serves the npm dist-tag endpoints for one feed: GET or HEAD lists a package's tags as a JSON
 * object, PUT points a tag at a version, and DELETE clears a tag. Each branch matches relativeUrl
 * against one of the two regexes and resolves the package from the feed, throwing 404 if it is
 * absent. The writing branches check a task first, then store through DB; the GET branch reads the
 * tags from the feed. Returning false for an unmatched method or URL lets NpmHandler offer the
 * request to its next subhandler.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed partial class NpmDistTagHandler : NpmFeedHandlerBase
{
    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod is "GET" or "HEAD")
        {
            var match = GetUrlRegex().Match(relativeUrl);
            if (!match.Success)
                return false;

            // Group 1 holds the name with any scope, e.g. "%40scope/name" unescapes to
            // "@scope/name"; NpmHandler replaces %2f with "/" before dispatch, which is why the
            // regex allows a second path segment.
            var npmId = NpmPackageId.Parse(Uri.UnescapeDataString(match.Groups[1].Value));
            var nameId = new PackageNameId(FeedType.Npm, npmId.Name, npmId.Scope, null);

            var package = await feed.GetPackagesAsync(nameId, null, true, context.CancellationToken)
                .FirstOrDefaultAsync()
                ?? throw new NpmException(404, "Package not found.", "Package was not found.");

            context.Response.ContentType = "application/json";

            using var writer = new Utf8JsonWriter(context.Response.OutputStream);
            writer.WriteStartObject();

            // Tags are written as name to version string, e.g. {"latest":"1.2.0"}; the second
            // argument is true when the package state is anything other than Local.
            var tags = await feed.GetPackageTagsAsync(package.PUrl.Name, package.PackageState != FeedPackageState.Local, context.CancellationToken);
            foreach (var tag in tags)
                writer.WriteString(tag.Key, tag.Value.ToString());

            writer.WriteEndObject();
            return true;
        }
        else if (context.Request.HttpMethod == "PUT")
        {
            var match = PutOrDeleteUrlRegex().Match(relativeUrl);
            if (!match.Success)
                return false;

            // Moving a tag needs FeedManage on this feed, and this check runs before the body is
            // read.
            ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.FeedManage);

            var npmId = NpmPackageId.Parse(Uri.UnescapeDataString(match.Groups[1].Value));
            var nameId = new PackageNameId(FeedType.Npm, npmId.Name, npmId.Scope, null);

            var package = await feed.GetPackagesAsync(nameId, null, true, context.CancellationToken)
                .FirstOrDefaultAsync()
                ?? throw new NpmException(404, "Package not found.", "Package was not found.");

            // The tag segment is unescaped twice, so a doubly encoded "%2520" becomes "%20" and
            // then a space.
            var tagName = Uri.UnescapeDataString(Uri.UnescapeDataString(match.Groups[2].Value));

            // The body must be a bare JSON string such as "1.2.0"; an object, number or null gives
            // 400.
            using var doc = JsonDocument.Parse(context.Request.InputStream);
            if (doc.RootElement.ValueKind != JsonValueKind.String)
                throw new NpmException(400, "Expected version.", "Expected version.");

            var version = PackageVersion<SemanticVersion2>.Parse(doc.RootElement.GetString()!, null);

            // Stores the normalized unique string of the parsed semantic version, keyed by feed,
            // the package name's database id and the tag name.
            await DB.Npm_SetTagVersionAsync(feed.FeedId, package.PUrl.Name.EnsureDatabaseId().Id, tagName, version.ToNormalizedUniqueString());

            return true;
        }
        else if (context.Request.HttpMethod == "DELETE")
        {
            var match = PutOrDeleteUrlRegex().Match(relativeUrl);
            if (!match.Success)
                return false;

            // Removing a tag is gated on PackageDelete rather than FeedManage, and no request body
            // is read.
            ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.PackageDelete);

            var npmId = NpmPackageId.Parse(Uri.UnescapeDataString(match.Groups[1].Value));
            var nameId = new PackageNameId(FeedType.Npm, npmId.Name, npmId.Scope, null);

            var package = await feed.GetPackagesAsync(nameId, null, true, context.CancellationToken)
                .FirstOrDefaultAsync()
                ?? throw new NpmException(404, "Package not found.", "Package was not found.");

            var tagName = Uri.UnescapeDataString(Uri.UnescapeDataString(match.Groups[2].Value));

            // Passes null where the PUT branch passes the normalized version.
            await DB.Npm_SetTagVersionAsync(feed.FeedId, package.PUrl.Name.EnsureDatabaseId().Id, tagName, null);

            return true;
        }
        else
        {
            return false;
        }
    }

    [GeneratedRegex("^-/package/(?<1>[^/]+(/[^/]+)?)/dist-tags$", RegexOptions.ExplicitCapture)]
    private static partial Regex GetUrlRegex();
    [GeneratedRegex("^-/package/(?<1>[^/]+(/[^/]+)?)/dist-tags/(?<2>[^/]+)$", RegexOptions.ExplicitCapture | RegexOptions.Compiled)]
    private static partial Regex PutOrDeleteUrlRegex();
}

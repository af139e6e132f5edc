/*
 * Serves npm tarball downloads: the URL is parsed into scope, name and version, and the package is
 * looked up in the feed. If it is not found, the lookup is retried once with the scope's "@" added
 * or removed. The file is then streamed unless the caching check answers instead. Downloading
 * requires ExternalDownload on the feed.
 */
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Feeds;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed partial class NpmPackageDownloadHandler : NpmFeedHandlerBase
{
    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        // example: @scope/package/-/package-1.0.0.tgz
        if (PackageDownloadUrlRegex().Match(relativeUrl) is not { Success: true } match)
            return false;

        ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.ExternalDownload);

        // Group 1 is optional, so unscoped URLs get a null group.
        var purl = new PackageVersionId(
            new PackageNameId(
                type: FeedType.Npm,
                name: Uri.UnescapeDataString(match.Groups[2].Value),
                group: match.Groups[1].Success ? Uri.UnescapeDataString(match.Groups[1].Value) : null
            ),
            Version: Uri.UnescapeDataString(match.Groups[3].Value)
        );

        var package = await feed.GetPackageAsync(purl, true, context.CancellationToken);
        if (package == null)
        {
            // Retries once with the opposite scope spelling, e.g. "@scope" and "scope"; unscoped
            // names get no retry.
            var mungedPurl = GetMungedPackageVersionId(purl);
            if (mungedPurl is not null)
                package = await feed.GetPackageAsync(mungedPurl, true, context.CancellationToken);
        }

        if (package == null)
            throw new HttpException(404, "Package not found.");

        // The file is streamed when there is no publish date, or when EnableCaching returns false
        // given that date and the base64 SHA-256 (or null). Otherwise nothing is sent here.
        if (!package.Published.HasValue || !context.EnableCaching(package.Published.Value, package.SHA256 != null ? Convert.ToBase64String(package.SHA256) : null))
        {
            // A package record with no stored file yields 404; the stream is disposed after it is
            // transmitted.
            using var stream = await feed.DownloadPackageAsync(package, apiContext, cancellationToken: context.CancellationToken)
                ?? throw new HttpException(404, "Package file not found.");

            await context.Response.TransmitStreamAsync(
                stream: stream,
                fileName: package.FileName,
                contentType: "application/octet-stream",
                length: package.Size
            );
        }

        return true;
    }

    private static PackageVersionId GetMungedPackageVersionId(PackageVersionId purl)
    {
        if (purl.Name.Group == null)
            return null;

        // Toggles the leading "@": "@scope" becomes "scope" and "scope" becomes "@scope"; type,
        // name, version and qualifier are kept.
        var mungedGroup = purl.Name.Group.StartsWith('@') ? purl.Name.Group[1..] : "@" + purl.Name.Group;
        return new PackageVersionId(new PackageNameId(purl.Name.Type, purl.Name.Name, mungedGroup), purl.Version, purl.Qualifier);
    }

    [GeneratedRegex(@"^((?<1>(@|%40)?[^/]+)/)?(?<2>[^/]+)/-/\2-(?<3>[^/]+)\.tgz$", RegexOptions.ExplicitCapture)]
    private static partial Regex PackageDownloadUrlRegex();
}

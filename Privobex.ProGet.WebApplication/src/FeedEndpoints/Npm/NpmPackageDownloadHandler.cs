/*
 * Serves npm tarball downloads and requires FeedDownload. The URL is split into scope, name and
 * version, the feed is asked for that package, and its file is streamed back as octet-stream with
 * the package's file name and size. If the first lookup misses on a scoped name, it retries once
 * with the scope's leading '@' toggled.
 */
using System.Text.RegularExpressions;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed partial class NpmPackageDownloadHandler : NpmFeedHandlerBase
{
    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        // For example, "@babel/core/-/core-7.1.0.tgz" gives scope "@babel", name "core" and
        // version "7.1.0". The \2 backreference requires the file name to repeat the package name,
        // and the scope may start with "@" or "%40".
        if (PackageDownloadUrlRegex().Match(relativeUrl) is not { Success: true } m)
            return false;

        ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.FeedDownload);

        var purl = new PackageVersionId(
            new PackageNameId(feed.Type, Uri.UnescapeDataString(m.Groups[2].Value), m.Groups[1].Success ? Uri.UnescapeDataString(m.Groups[1].Value) : null),
            Uri.UnescapeDataString(m.Groups[3].Value)
        );

        var package = await feed.GetPackageAsync(purl, includeMetadata: true, context.CancellationToken);

        if (package == null)
        {
            var messedUpPurl = GetMungedPackageVersionId(purl);
            if (messedUpPurl != null)
                package = await feed.GetPackageAsync(messedUpPurl, includeMetadata: true, context.CancellationToken);
        }

        if (package == null)
        {
            throw new HttpException(404, "Package not found.");
        }

        using var file = await feed.DownloadPackageAsync(package, apiContext, cancellationToken: context.CancellationToken)
            ?? throw new HttpException(404, "Package file not found.");

        await context.Response.TransmitStreamAsync(file, package.FileName, "application/octet-stream", package.Size);
        return true;
    }

    private static PackageVersionId? GetMungedPackageVersionId(PackageVersionId purl)
    {
        if (purl.Name.Group == null)
            return null;

        // Toggles the prefix: "@babel" becomes "babel" and "babel" becomes "@babel". Unscoped
        // names get no retry.
        var group = purl.Name.Group.StartsWith('@') ? purl.Name.Group[1..] : "@" + purl.Name.Group;

        return new PackageVersionId(
            new PackageNameId(purl.Name.Type, purl.Name.Name, group),
            purl.Version,
            purl.Qualifier
        );
    }

    [GeneratedRegex("^((?<1>(@|%40)?[^/]+)/)?(?<2>[^/]+)/-/\\2-(?<3>[^/]+)\\.tgz$", RegexOptions.ExplicitCapture)]
    private static partial Regex PackageDownloadUrlRegex();
}

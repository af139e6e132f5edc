/*
 * Serves gem file downloads for gems/<name>-<version>[-<platform>].gem URLs. Other methods or
 * paths return false, so the dispatcher tries the next handler. A matching request is checked for
 * download permission, resolved to a package by name, version and platform, and streamed back
 * under the gem's file name.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;

internal sealed partial class RubyGemsDownloadHandler : RubyGemsFeedHandler
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ProGet.Feeds.RubyGems.RubyGemsFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod is not "GET" and not "HEAD")
            return false;

        var match = DownloadUrlRegex().Match(relativeUrl);
        if (!match.Success)
            return false;

        ValidatePrivileges(apiContext, feed, ProGetSecuredTask.DownloadPackage);

        var name = match.Groups[1].Value;
        // Only the version is unescaped; the name and platform are used as matched.
        var version = Uri.UnescapeDataString(match.Groups[2].Value);
        // A missing platform group defaults to ruby, so gems/rake-13.0.6.gem looks up rake 13.0.6
        // with platform=ruby.
        var platform = match.Groups[3].Value.CoalesceString("ruby");
        var gem = await feed.GetPackageAsync(new PackageVersionId(new PackageNameId(FeedType.RubyGems, name, null), version, new PUrlQualifier("platform=" + platform))) ?? throw new HttpException(404, "Gem not found.");
        using var gemStream = await feed.DownloadPackageAsync(gem, apiContext, OpenPackageOptions.Default, context.CancellationToken) ?? throw new HttpException(404, "File not found.");
        await context.Response.TransmitStreamAsync(gemStream, gem.FileName, "application/octet-stream");

        return true;
    }

    /// <summary>
    /// The greedy name group gives way until a hyphen followed by a digit-led version fits. For
    /// example, foo-bar-1.2.3-java.gem yields name foo-bar, version 1.2.3 and platform java. In
    /// rake-13.0.6.gem the version stops before .gem, because the trailing .gem must still match.
    /// </summary>
    [GeneratedRegex(@"^gems/(?<1>.+)-(?<2>[0-9]+[\.0-9a-zA-Z]*)(-(?<3>.+))?\.gem$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase)]
    private static partial Regex DownloadUrlRegex();
}

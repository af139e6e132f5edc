/*
 * Serves a gem's compressed Marshal gemspec for
 * quick/Marshal.4.8/<name>-<version>[-<platform>].gemspec.rz URLs. It uses the same name, version
 * and platform split as the download handler, then writes the spec through WriteCompressed
 * straight into the response stream.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;

internal sealed partial class RubyGemsMarshalGemspecHandler : RubyGemsFeedHandler
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod is not "GET" and not "HEAD")
            return false;

        var match = DownloadUrlRegex().Match(relativeUrl);
        if (!match.Success)
            return false;

        ValidatePrivileges(apiContext, feed, ProGetSecuredTask.DownloadPackage);

        var name = match.Groups[1].Value;
        // Unlike the download handler, this handler uses the version exactly as matched, without
        // unescaping.
        var version = match.Groups[2].Value;
        var platform = match.Groups[3].Value.CoalesceString("ruby");
        // A missing package and a package without a GemSpec both end in the same 404.
        var spec = (await feed.GetPackageAsync(new PackageVersionId(new PackageNameId(FeedType.RubyGems, name, null), version, new PUrlQualifier("platform=" + platform))))?.GemSpec ?? throw new HttpException(404, "Gem not found.");
        context.Response.ContentType = "application/octet-stream";
        spec.WriteCompressed(context.Response.OutputStream);

        return true;
    }

    /// <summary>
    /// For example, quick/Marshal.4.8/rails-7.1.0.gemspec.rz yields name rails, version 7.1.0 and,
    /// with no platform group, the default ruby.
    /// </summary>
    [GeneratedRegex(@"^quick/Marshal.4.8/(?<1>.+)-(?<2>[0-9]+[\.0-9a-zA-Z]*)(-(?<3>.+))?\.gemspec.rz$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase)]
    private static partial Regex DownloadUrlRegex();
}

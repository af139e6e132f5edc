/*
 * Returns the metadata of one Pub package version for api/packages/{name}/versions/{version}. It
 * takes the first package the feed yields for that name and version and writes it without the
 * metadata links.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pub;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pub;

internal sealed partial class PubPackageVersionInfoHandler : EndpointSubhandler<PubFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PubFeed feed, string relativeUrl)
    {
        var match = PackageVersionInfoRegex().Match(relativeUrl);
        if (!match.Success)
            return false;

        context.Request.EnsureMethod("GET", "HEAD");

        var packageName = match.Groups[1].Value;
        var packageVersion = match.Groups[2].Value;

        // A missing version gives a 404 whose message quotes the requested version string.
        var pkg = await feed.GetPackagesAsync(new PackageNameId(FeedType.Pub, packageName), packageVersion, true, context.CancellationToken).FirstOrDefaultAsync(context.CancellationToken)
            ?? throw new HttpException(404, "Could not find `version \"" + packageVersion + "\"`.");

        context.Response.ContentType = "application/vnd.pub.v2+json";
        using var output = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(output);
        writer.WritePackageInfo(pkg, feed, false);

        return true;
    }

    /// <summary>
    /// Both segments exclude slashes, and one trailing slash is allowed:
    /// "api/packages/foo/versions/1.2.0/" captures foo and 1.2.0. The captured values are used as
    /// matched, without unescaping.
    /// </summary>
    [GeneratedRegex("^api/packages/(?<1>[^/]+)/versions/(?<2>[^/]+)/?$", RegexOptions.ExplicitCapture)]
    private static partial Regex PackageVersionInfoRegex();
}

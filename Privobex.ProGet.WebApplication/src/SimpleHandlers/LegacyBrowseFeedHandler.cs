/*
 * Sends old per-format feed browsing URLs to a single path by permanently redirecting any URL
 * whose first segment is one of the listed "-feeds" prefixes. Every other URL is declined by
 * returning null.
 */
using System.Text.RegularExpressions;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;
/// <summary>
/// Redirects legacy feed browsing URLs.
/// </summary>
internal sealed class LegacyBrowseFeedHandler : Handler
{
    public override IHttpAsyncHandler GetHttpHandler(GetHandlerParams args)
    {
        if (!IsLegacyBrowseFeedUrl(args.Url))
            return null;

        // The pattern strips everything up to and including the first hyphen of the first segment.
        // For example, "/npm-feeds/x" becomes "/feeds/x".
        return new RedirectHandler(Regex.Replace(args.Url, @"^/[^\-]+-", "/"), permanent: true).GetHttpHandler(args);
    }

    private static bool IsLegacyBrowseFeedUrl(string url)
    {
        return url.StartsWith("/bower-feeds/", System.StringComparison.OrdinalIgnoreCase)
             || url.StartsWith("/docker-feeds/", System.StringComparison.OrdinalIgnoreCase)
             || url.StartsWith("/maven-feeds/", System.StringComparison.OrdinalIgnoreCase)
             || url.StartsWith("/npm-feeds/", System.StringComparison.OrdinalIgnoreCase)
             || url.StartsWith("/gems-feeds/", System.StringComparison.OrdinalIgnoreCase)
             || url.StartsWith("/proget-feeds/", System.StringComparison.OrdinalIgnoreCase);
    }
}

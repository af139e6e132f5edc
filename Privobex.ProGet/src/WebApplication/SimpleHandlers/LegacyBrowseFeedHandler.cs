/*
 * Redirects browse URLs under the older per-type feed prefixes to the same path without the type
 * prefix. Any other URL yields null, leaving it for other handlers.
 */
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;

internal sealed class LegacyBrowseFeedHandler : Handler
{
    public override IHttpAsyncHandler? GetHttpHandler(GetHandlerParams args)
    {
        if (!IsLegacyBrowseFeedUrl(args.Url))
            return null;

        // The regex removes everything from the leading slash through the first hyphen. For
        // example, /npm-feeds/x becomes /feeds/x.
        return new RedirectHandler(System.Text.RegularExpressions.Regex.Replace(args.Url, "^/[^\\-]+-", "/"), true).GetHttpHandler(args);
    }

    private static bool IsLegacyBrowseFeedUrl(string url)
    {
        return url.StartsWith("/bower-feeds/", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("/docker-feeds/", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("/maven-feeds/", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("/npm-feeds/", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("/gems-feeds/", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("/proget-feeds/", StringComparison.OrdinalIgnoreCase);
    }
}

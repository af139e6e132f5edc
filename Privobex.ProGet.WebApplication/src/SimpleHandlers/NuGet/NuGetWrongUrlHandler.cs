/*
 * Redirects NuGet-style requests made under /api/v2 to the /nuget/ URL of a matching feed, falling
 * back to the first feed in the sorted list when no segment names one. ProcessRequest loads the
 * feeds of the four NuGet-compatible types, picks a feed, rebuilds the remaining path by matching
 * against the package-root pattern first and the plain-root pattern second, then redirects with
 * the original query string. The only response other than a redirect is a plain-text 404 from
 * WriteError when no such feeds exist.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Domains;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.NuGet
{
    // Requests for NuGet-style feeds made at /api/v2 instead of a feed URL are redirected
    // to the matching feed, or to the default feed when none is named.

    [RegexUrl(@"/api/v2", @"(?>.*)")]        // prefix with /api/v2 to limit possibility of matches
    internal sealed class NuGetWrongUrlHandler : IHttpHandler
    {
        /// <summary>
        /// Tried first, so for "/api/v2/package/Feed1/Foo/1.0" group 1 is "Feed1" and group 2 is
        /// "/Foo/1.0"; group 1 may equally be a package id rather than a feed name.
        /// </summary>
        private static readonly LazyRegex PackageRootUrlRegex = new LazyRegex(@"^/api/v2/package(/(?<1>[^/]+)(?<2>/.*)?)?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly LazyRegex RootUrlRegex = new LazyRegex(@"^/api/v2(/(?<1>[^/]+)(?<2>/.*)?)?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The handler keeps no per-request fields, so one instance can serve many requests.
        /// </summary>
        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            // A feed named "Default" (any case) sorts ahead of the rest, which then sort by name,
            // so feeds[0] is the fallback target.
            var feeds = new DB.Context(false)
                .Feeds_GetFeeds(SecureResources: YN.No)
                .Where(f => 
                    (f.FeedType_Name == FeedTypes.NuGet || f.FeedType_Name == FeedTypes.Chocolatey || f.FeedType_Name == FeedTypes.Deployment || f.FeedType_Name == FeedTypes.PowerShell)
                )
                .OrderByDescending(f => string.Equals(f.Feed_Name, "Default", StringComparison.OrdinalIgnoreCase))
                .ThenBy(f => f.Feed_Name)
                .ToList();

            if (feeds.Count == 0)
            {
                WriteError(context, 404, "There are no NuGet feeds defined.");
                return;
            }

            var feed = feeds[0];

            // Kept only when neither pattern matches, in which case everything after "/api/v2" is
            // carried over unchanged.
            var path = context.Request.Url.AbsolutePath.Substring("/api/v2".Length);

            var m = PackageRootUrlRegex.Match(context.Request.Url.AbsolutePath);
            if (m.Success)
            {
                var feedName = m.Groups[1].Value;
                if (!string.IsNullOrEmpty(feedName))
                {
                    // Feed names arrive escaped in the URL, e.g. "My%20Feed" becomes "My Feed"
                    // before comparing.
                    feedName = Uri.UnescapeDataString(feedName);
                    var matchedFeed = feeds.FirstOrDefault(f => string.Equals(f.Feed_Name, feedName, StringComparison.OrdinalIgnoreCase));
                    if (matchedFeed != null)
                    {
                        feed = matchedFeed;
                        // "/api/v2/package/Feed1/Foo/1.0" with Feed1 existing becomes
                        // "package/Foo/1.0" on Feed1.
                        path = "package" + m.Groups[2].Value;
                    }
                    else
                    {
                        // The segment was not a feed, so it is kept in the path:
                        // "/api/v2/package/Foo/1.0" stays "package/Foo/1.0" on the fallback feed.
                        path = context.Request.Url.AbsolutePath.Substring("/api/v2/".Length);
                    }
                }
                else
                {
                    path = context.Request.Url.AbsolutePath.Substring("/api/v2/".Length);
                }
            }
            else
            {
                m = RootUrlRegex.Match(context.Request.Url.AbsolutePath);
                if (m.Success)
                {
                    var feedName = m.Groups[1].Value;
                    if (!string.IsNullOrEmpty(feedName))
                    {
                        feedName = Uri.UnescapeDataString(feedName);
                        var matchedFeed = feeds.FirstOrDefault(f => string.Equals(f.Feed_Name, feedName, StringComparison.OrdinalIgnoreCase));
                        if (matchedFeed != null)
                        {
                            feed = matchedFeed;
                            // Drops group 2's leading slash: "/api/v2/Feed1/Packages()" becomes
                            // "Packages()" on Feed1; a bare feed segment gives an empty path.
                            path = m.Groups[2].Success ? m.Groups[2].Value.Substring(1) : string.Empty;
                        }
                        else
                        {
                            path = context.Request.Url.AbsolutePath.Substring("/api/v2/".Length);
                        }
                    }
                    else
                    {
                        // Plain "/api/v2" redirects to the fallback feed's root.
                        path = string.Empty;
                    }
                }
            }

            // The feed name is escaped again for the URL, and the query string, which already
            // begins with "?", is appended as received.
            var newUrl = "/nuget/" + Uri.EscapeUriString(feed.Feed_Name) + "/" + path + context.Request.Url.Query;
            context.Response.RedirectAndCompleteRequest(newUrl);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WriteError(HttpContext context, int statusCode, string message)
        {
            // Clearing first discards any output already buffered, so only the message body is
            // sent.
            context.Response.Clear();
            context.Response.StatusCode = statusCode;
            context.Response.StatusDescription = WUtil.GetSafeStatusDescription(message);
            context.Response.ContentType = "text/plain";
            context.Response.Output.Write(message);
        }
    }
}

/*
 * Resolves a path such as /feeds/{name} to that feed's record and redirects, sending Docker feeds
 * to their repository list and all other feed types to their package list; BuildUrl escapes the
 * name so it lands in the segment the route captures.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Feeds;

[RegexUrl("/feeds", "(?>/[^/]+/?)$")]
internal sealed class BrowseFeedPage_UNUSED : SimpleHandler
{
    private static readonly LazyRegex FeedNameRegex = new(@"/[^/]+/(?<1>[^/]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string BuildUrl(string feedName) => "/feeds/" + Uri.EscapeDataString(feedName);

    protected override void ProcessRequest(HttpContext context)
    {
        // Group 1 captures the second path segment, so "/feeds/my%20feed" yields "my%20feed",
        // which is unescaped to "my feed" before the lookup by name.
        var feedName = Uri.UnescapeDataString(FeedNameRegex.Match(context.Request.Url.AbsolutePath).Groups[1].Value);
        var dbFeedInfo = DB.Feeds_GetFeed(feedName: feedName);
        if (dbFeedInfo.FeedType_Name == FeedTypes.Docker)
        {
            context.Response.Redirect(ListRepositoriesPage.BuildUrl(dbFeedInfo.Feed_Id));
        }
        else
        {
            context.Response.Redirect(ListPackagesPage.BuildUrl(dbFeedInfo.Feed_Id));
        }
    }
}

/*
 * Maps "/feeds/..." request paths to page objects. A regex splits off the feed name, the feed is
 * looked up in FeedCache, and the rest of the path chooses the result. A bare feed path redirects
 * Docker and asset feeds or shows a tile or list view. A path ending in "/versions" or a
 * registered versions suffix gets a version-list page. Anything else gets a package page chosen by
 * its PackagePageUrlAttribute suffix, defaulting to the overview page. Page types are found by
 * reflection once and cached; null is returned when the path does not fit.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Pages.Assets;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Packages.Versions;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

internal sealed partial class PackagePageHandler : Handler
{
    /// <summary>
    /// Lazy, so the assembly scan runs on first use only and its result is reused.
    /// </summary>
    private static readonly Lazy<PackagePageInfo[]> PackagePageTypes = new(GetPackagePages);
    private static readonly Lazy<PackagePageInfo[]> ListPackageVersionsPageTypes = new(GetPackageVersionsPages);

    public override IHttpAsyncHandler? GetHttpHandler(GetHandlerParams args)
    {
        // E.g. "/feeds/main/Foo/1.0" gives feedName "main" and rest "Foo/1.0"; "/feeds/main" has
        // no rest group.
        var feedUrlMatch = FeedUrlRegex().Match(args.Url);
        if (!feedUrlMatch.Success)
            return null;

        string feedName = Uri.UnescapeDataString(feedUrlMatch.Groups["feedName"].Value);
        // Trimming slashes makes "/feeds/main/" behave like the feed root.
        string? feedRelativeUrl = feedUrlMatch.Groups["rest"].Success ? feedUrlMatch.Groups["rest"].Value.Trim('/') : null;

        // An unknown feed name ends in a 404 rather than a null result.
        var feed = FeedCache.GetFeed(feedName) ?? throw new HttpException(404, "Feed not found.");

        if (string.IsNullOrEmpty(feedRelativeUrl))
        {
            if (feed.FeedType == FeedType.Docker)
            {
                return new RedirectHandler(
                    ListRepositoriesPage.BuildUrl(feed.Feed_Id)
                );
            }

            if (feed.FeedType == FeedType.Asset)
            {
                return new RedirectHandler(
                    BrowseAssetsPage.BuildUrl(
                        feed.Feed_Name,
                        path: null
                    )
                );
            }

            // Tile layout is used unless the query has viewlist=true, compared case-insensitively.
            if (feed.FeedConfiguration?.LayoutConfig?.UseTileLayout == true)
            {
                if (!string.Equals(args.Context.Request.QueryString["viewlist"], bool.TrueString, StringComparison.OrdinalIgnoreCase))
                {
                    return new ListPackagesTilePage
                    {
                        PackageFeed = IPackageFeed.GetFeed(feed),
                    };
                }
            }

            return new ListPackagesPage()
            {
                Feed = Feed.GetFeed(feed),
            };
        }

        // Registered versions suffixes all start with "/versions/", so the first test covers only
        // the plain version list.
        if (feedRelativeUrl.EndsWith("/versions") || ListPackageVersionsPageTypes.Value.Any(t => feedRelativeUrl.EndsWith(t.RelativeUrl)))
        {
            ListPackageVersionsPageBase? versionsPage = null;
            // The first matching suffix wins, so array order matters if suffixes overlap.
            foreach (var t in ListPackageVersionsPageTypes.Value)
            {
                if (feedRelativeUrl.EndsWith(t.RelativeUrl))
                {
                    versionsPage = (ListPackageVersionsPageBase)Activator.CreateInstance(t.PageType)!;
                    // E.g. "grp/Foo/versions/compare" with suffix "/versions/compare" leaves
                    // "grp/Foo".
                    feedRelativeUrl = feedRelativeUrl[..^t.RelativeUrl.Length].TrimEnd('/');
                    break;
                }
            }
            if (versionsPage is null)
            {
                versionsPage = new ListPackageVersionsPage();
                feedRelativeUrl = feedRelativeUrl[..^"/versions".Length].TrimEnd('/');
            }

            // The last segment is the name, and earlier segments are rejoined as the group, e.g.
            // "a/b/Foo" gives group "a/b" and name "Foo".
            var purlParts = feedRelativeUrl.Split(['/'], StringSplitOptions.RemoveEmptyEntries);
            if (purlParts.Length < 1)
                throw new HttpException(400, "Missing full package name.");

            var name = Uri.UnescapeDataString(purlParts[^1]);

            string? group = null;
            if (purlParts.Length > 1)
                group = string.Join("/", purlParts.Take(purlParts.Length - 1).Select(Uri.UnescapeDataString));

            versionsPage.FeedData = feed;
            // FeedType must be set; ".Value" throws when it is null.
            versionsPage.PackageNameId = new(feed.FeedType!.Value, name, group);

            return versionsPage;
        }

        PackagePageBase? page = null;
        // A matching suffix is stripped; with no match the path stays whole and the overview page
        // is used.
        foreach (var t in PackagePageTypes.Value)
        {
            if (feedRelativeUrl.EndsWith(t.RelativeUrl))
            {
                page = (PackagePageBase)Activator.CreateInstance(t.PageType)!;
                feedRelativeUrl = feedRelativeUrl[..^(t.RelativeUrl.Length)].TrimEnd('/');
                break;
            }
        }

        var parts = feedRelativeUrl.Split(['/'], StringSplitOptions.RemoveEmptyEntries);
        // At least a name and a version are needed; shorter paths return null.
        if (parts.Length < 2)
            return null;

        page ??= new PackageOverviewPage();

        // E.g. "a/b/Foo/1.0" gives group "a/b", name "Foo", version "1.0"; with exactly two parts
        // the group is null.
        page.PUrl = new PackageVersionId(
            new PackageNameId(
                feed.FeedType!.Value,
                Uri.UnescapeDataString(parts[^2]),
                parts.Length > 2 ? string.Join("/", parts.Take(parts.Length - 2).Select(Uri.UnescapeDataString)) : null
            ),
            Uri.UnescapeDataString(parts[^1])
        );

        page.FeedData = feed;

        return page;
    }

    [GeneratedRegex("^/feeds/(?<feedName>[^/]+)(?:/(?<rest>.*))?$")]
    private static partial Regex FeedUrlRegex();

    /// <summary>
    /// Registers only direct subclasses of PackagePageBase with a non-blank attribute URL,
    /// normalized to one leading "/".
    /// </summary>
    private static PackagePageInfo[] GetPackagePages()
    {
        return typeof(PackagePageHandler).Assembly.DefinedTypes
            .Where(t => t.BaseType == typeof(PackagePageBase))
            .Select(t => new
            {
                Type = t,
                RelativeUrl = t.GetCustomAttribute<PackagePageUrlAttribute>()?.RelativeUrl
            })
            .Where(a => !string.IsNullOrWhiteSpace(a.RelativeUrl))
            .Select(a => new PackagePageInfo("/" + a.RelativeUrl!.TrimStart('/'), a.Type))
            .ToArray();
    }

    /// <summary>
    /// Same scan for ListPackageVersionsPageBase, prefixed with "/versions/", e.g. attribute
    /// "compare" gives "/versions/compare".
    /// </summary>
    private static PackagePageInfo[] GetPackageVersionsPages()
    {
        return typeof(PackagePageHandler).Assembly.DefinedTypes
            .Where(t => t.BaseType == typeof(ListPackageVersionsPageBase))
            .Select(t => new
            {
                Type = t,
                RelativeUrl = t.GetCustomAttribute<PackagePageUrlAttribute>()?.RelativeUrl
            })
            .Where(a => !string.IsNullOrWhiteSpace(a.RelativeUrl))
            .Select(a => new PackagePageInfo("/versions/" + a.RelativeUrl!.TrimStart('/'), a.Type))
            .ToArray();
    }

    /// <summary>
    /// RelativeUrl is the full suffix matched against the end of the path.
    /// </summary>
    private sealed record PackagePageInfo(string RelativeUrl, Type PageType);
}

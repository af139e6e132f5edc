/*
 * Routes container page URLs under the repositories and tags prefixes to page objects.
 * GetHttpHandler strips the prefix and resolves the feed from the next path segment through
 * ExtractFeed. It then tests each registered page's relative URL as a suffix of what remains, and
 * the first match gives the repository name, or for tag URLs a repository name and a tag split at
 * the last slash. The page tables are built once by reflection from direct subclasses of the two
 * page base classes that carry a DockerPageUrlAttribute. Each page is created through its
 * parameterless constructor, and its feed and names are then assigned.
 */
using System.Reflection;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories;

#nullable enable

internal sealed class DockerPageHandler : Handler
{
    public override IHttpAsyncHandler? GetHttpHandler(GetHandlerParams args)
    {
        if (args.Url.StartsWith("/containers/repositories/", StringComparison.OrdinalIgnoreCase))
        {
            var url = args.Url;
            // ExtractFeed rewrites url to the part after the feed segment; the feed object is
            // disposed when this method returns, so pages receive only its FeedId.
            using var feed = ExtractFeed("/containers/repositories/".Length, ref url);
            if (feed == null)
                return null;

            // Matching is by suffix, so when one relative URL ends with another, whichever comes
            // first in the array wins.
            foreach (var e in RepositoryPageTypes.Value)
            {
                var repoName = ExtractPartIfMatch(url, e.RelativeUrl);
                if (repoName != null)
                {
                    var page = (DockerRepositoryPageBase)Activator.CreateInstance(e.PageType)!;
                    page.FeedId = feed.FeedId;
                    page.RepositoryName = repoName;
                    return page;
                }
            }
        }
        else if (args.Url.StartsWith("/containers/tags/", StringComparison.OrdinalIgnoreCase))
        {
            var url = args.Url;
            using var feed = ExtractFeed("/containers/tags/".Length, ref url);
            if (feed == null)
                return null;

            foreach (var e in TagPageTypes.Value)
            {
                var packagePath = ExtractPartIfMatch(url, e.RelativeUrl);
                if (packagePath != null)
                {
                    // Example: with a tag page at "/history",
                    // "/containers/tags/main/lib/app/1.0/history" leaves "lib/app/1.0"; the last
                    // slash at index 7 gives repository "lib/app" and tag "1.0", while a path with
                    // no slash falls through to the next entry.
                    var lastSeparatorIndex = packagePath.LastIndexOf('/');
                    if (lastSeparatorIndex > 0)
                    {
                        var repoName = packagePath[..lastSeparatorIndex];
                        var tag = packagePath[(lastSeparatorIndex + 1)..];

                        var page = (DockerTagPageBase)Activator.CreateInstance(e.PageType)!;
                        page.FeedId = feed.FeedId;
                        page.RepositoryName = repoName;
                        page.Tag = tag;
                        return page;
                    }
                }
            }
        }

        return null;
    }

    private static DockerFeed? ExtractFeed(int prefixLength, ref string url)
    {
        // we already validated that it starts with the prefix, so start right after it.
        var feedNameEndIndex = url.IndexOf('/', prefixLength);
        // -1 means no slash follows the feed name and equality means an empty segment; both give
        // null, so a bare "/containers/repositories/main" is not routed.
        if (feedNameEndIndex <= prefixLength)
            return null;

        var feedName = Uri.UnescapeDataString(url[prefixLength..feedNameEndIndex]);
        if (string.IsNullOrEmpty(feedName))
            return null;

        var feed = DockerFeed.GetDockerFeed(feedName);
        // An unknown feed name ends the request with a 404 instead of returning null.
        if (feed == null)
            throw new HttpException(404, "Feed not found.");

        // Remove the feed from the url
        url = url[(feedNameEndIndex + 1)..];

        return feed;
    }


    private static string? ExtractPartIfMatch(string url, string relativeUrl)
    {
        if (!url.EndsWith(relativeUrl, StringComparison.OrdinalIgnoreCase))
            return null;

        // Example: "lib/app/history" with "/history" leaves "lib/app"; the leading slash in
        // relativeUrl keeps "lib/apphistory" from matching.
        return url[..(url.Length - relativeUrl.Length)].Trim('/');
    }

    private sealed class PackagePageInfo(string relativeUrl, Type pageType)
    {
        public string RelativeUrl { get; } = relativeUrl;
        public Type PageType { get; } = pageType;
    }

    private static PackagePageInfo[] GetRepositoryPages()
    {
        // Only types whose immediate base is DockerRepositoryPageBase count, and types without a
        // non-blank attribute URL are skipped; TrimStart plus the added "/" leaves exactly one
        // leading slash.
        return [.. typeof(DockerPageHandler).Assembly
            .DefinedTypes
            .Where(t => t.BaseType == typeof(DockerRepositoryPageBase))
            .Select(t => new
            {
                t,
                u = t.GetCustomAttribute<DockerPageUrlAttribute>()?.RelativeUrl
            })
            .Where(a => !string.IsNullOrWhiteSpace(a.u))
            .Select(a => new PackagePageInfo("/" + a.u!.TrimStart('/'), a.t))];
    }

    private static PackagePageInfo[] GetTagPages()
    {
        return [.. typeof(DockerPageHandler).Assembly
            .DefinedTypes
            .Where(t => t.BaseType == typeof(DockerTagPageBase))
            .Select(t => new
            {
                t,
                u = t.GetCustomAttribute<DockerPageUrlAttribute>()?.RelativeUrl
            })
            .Where(a => !string.IsNullOrWhiteSpace(a.u))
            .Select(a => new PackagePageInfo("/" + a.u!.TrimStart('/'), a.t))];
    }

    /// <summary>
    /// Lazy defers each reflection scan to first use and runs it once, in the default thread-safe
    /// mode.
    /// </summary>
    private static readonly Lazy<PackagePageInfo[]> RepositoryPageTypes = new(GetRepositoryPages);
    private static readonly Lazy<PackagePageInfo[]> TagPageTypes = new(GetTagPages);
}

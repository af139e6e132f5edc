/*
 * Routes container repository and tag URLs to page objects. The feed segment is cut off and
 * resolved first. The rest of the path is then tested against the URL suffix of each page class
 * found by reflection, and the first match is created and given the feed id, repository name and,
 * for tags, the tag. Both page lists are built once, on first use, from classes that derive
 * directly from the repository or tag page base and carry a page-URL attribute. A path that fits
 * no page yields null.
 */
using System.Reflection;
using Privobex.ProGet.Feeds.Docker;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories;

internal sealed class DockerPageHandler : Handler
{
    /// <summary>
    /// Scanned on first use only; Lazy's default thread-safety mode runs the scan once even when
    /// the first requests arrive together.
    /// </summary>
    private static readonly Lazy<PackagePageInfo[]> RepositoryPageTypes = new(GetRepositoryPages);
    private static readonly Lazy<PackagePageInfo[]> TagPageTypes = new(GetTagPages);

    public override IHttpAsyncHandler GetHttpHandler(GetHandlerParams args)
    {
        if (args.Url.StartsWith("/containers/repositories/", StringComparison.OrdinalIgnoreCase))
        {
            var url = args.Url;

            // Disposed when this method returns, so the page gets only the feed id and looks the
            // feed up again itself. Example: "/containers/repositories/main/library/nginx/tags"
            // leaves url as "library/nginx/tags".
            using var feed = ExtractFeed("/containers/repositories/".Length, ref url);
            if (feed is not null)
            {
                // Pages are tried in assembly type order, and the first suffix that matches wins.
                foreach (var page in RepositoryPageTypes.Value)
                {
                    var repositoryName = ExtractPartIfMatch(url, page.RelativeUrl);
                    if (repositoryName is not null)
                    {
                        var instance = (DockerRepositoryPageBase)Activator.CreateInstance(page.PageType)!;
                        instance.FeedId = feed.FeedId;
                        instance.RepositoryName = repositoryName;
                        return instance;
                    }
                }
            }
        }
        else if (args.Url.StartsWith("/containers/tags/", StringComparison.OrdinalIgnoreCase))
        {
            var url = args.Url;

            using var feed = ExtractFeed("/containers/tags/".Length, ref url);
            if (feed is not null)
            {
                foreach (var page in TagPageTypes.Value)
                {
                    var tagSpec = ExtractPartIfMatch(url, page.RelativeUrl);
                    if (tagSpec is not null)
                    {
                        // The last slash splits the repository from the tag, so
                        // "library/nginx/latest" gives repository "library/nginx" and tag
                        // "latest". A spec with no repository part (separator 0 or -1) is skipped,
                        // and the next page is tried.
                        var separator = tagSpec.LastIndexOf('/');
                        if (separator > 0)
                        {
                            var repositoryName = tagSpec[..separator];
                            var tag = tagSpec[(separator + 1)..];

                            var instance = (Tags.DockerTagPageBase)Activator.CreateInstance(page.PageType)!;
                            instance.FeedId = feed.FeedId;
                            instance.RepositoryName = repositoryName;
                            instance.Tag = tag;
                            return instance;
                        }
                    }
                }
            }
        }

        return null;
    }

    private static DockerFeed ExtractFeed(int prefixLength, ref string url)
    {
        // Returns null when no slash follows the feed name or the name segment is empty, and the
        // caller then falls through to returning null. An unknown feed instead ends the request
        // with 404.
        var feedNameEnd = url.IndexOf('/', prefixLength);
        if (feedNameEnd <= prefixLength)
            return null;

        var feedName = Uri.UnescapeDataString(url[prefixLength..feedNameEnd]);
        if (string.IsNullOrEmpty(feedName))
            return null;

        var feed = DockerFeed.GetDockerFeed(feedName);
        if (feed is null)
            throw new HttpException(404, "Feed not found.");

        // On success the feed segment and its trailing slash are removed from url, so only the
        // repository path and page suffix are left for matching.
        url = url[(feedNameEnd + 1)..];
        return feed;
    }

    private static string ExtractPartIfMatch(string url, string relativeUrl)
    {
        if (!url.EndsWith(relativeUrl, StringComparison.OrdinalIgnoreCase))
            return null;

        // Strips the suffix and the surrounding slashes: "library/nginx/tags" with "/tags" gives
        // "library/nginx". A url that is only the suffix leaves an empty string, which is still
        // non-null and so counts as a match.
        return url[..^relativeUrl.Length].Trim('/');
    }

    private static PackagePageInfo[] GetRepositoryPages()
    {
        // Only direct subclasses count, because BaseType is compared for equality. Classes without
        // the attribute or with a blank URL are dropped, and URLs are normalized to one leading
        // slash, so "tags" and "/tags" both become "/tags".
        return typeof(DockerPageHandler).Assembly
            .DefinedTypes
            .Where(t => t.BaseType == typeof(DockerRepositoryPageBase))
            .Select(t => (PageType: t, RelativeUrl: t.GetCustomAttribute<DockerPageUrlAttribute>()?.RelativeUrl))
            .Where(page => !string.IsNullOrWhiteSpace(page.RelativeUrl))
            .Select(page => new PackagePageInfo("/" + page.RelativeUrl.TrimStart('/'), page.PageType))
            .ToArray();
    }

    /// <summary>
    /// Same scan as GetRepositoryPages, but against the tag page base.
    /// </summary>
    private static PackagePageInfo[] GetTagPages()
    {
        return typeof(DockerPageHandler).Assembly
            .DefinedTypes
            .Where(t => t.BaseType == typeof(Tags.DockerTagPageBase))
            .Select(t => (PageType: t, RelativeUrl: t.GetCustomAttribute<DockerPageUrlAttribute>()?.RelativeUrl))
            .Where(page => !string.IsNullOrWhiteSpace(page.RelativeUrl))
            .Select(page => new PackagePageInfo("/" + page.RelativeUrl.TrimStart('/'), page.PageType))
            .ToArray();
    }

    private sealed class PackagePageInfo(string relativeUrl, Type pageType)
    {
        public string RelativeUrl { get; } = relativeUrl;
        public Type PageType { get; } = pageType;
    }
}

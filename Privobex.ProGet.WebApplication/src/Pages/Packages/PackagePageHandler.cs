/*
 * Maps request URLs under /feeds/ to page instances. It reads the feed name from the first segment
 * and loads the feed. The rest of the path then picks a package list page, a versions page or a
 * package page, found by suffix matching against page types discovered via reflection and
 * PackagePageUrlAttribute. The chosen page receives the feed and owns its disposal, while this
 * handler disposes the feed itself on the NuGet error path and on any exception.
 */
using System;
using System.Linq;
using System.Reflection;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages.Versions;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    internal sealed partial class PackagePageHandler : Handler
    {
        /// <summary>
        /// Returns null for URLs outside /feeds/ or with no feed name. Examples: "/feeds/main"
        /// lists packages, "/feeds/main/pkg/versions" lists versions, and
        /// "/feeds/main/a/pkg/1.0/files" opens a package page.
        /// </summary>
        public override IHttpAsyncHandler GetHttpHandler(GetHandlerParams args)
        {
            if (!args.Url.StartsWith("/feeds/", StringComparison.OrdinalIgnoreCase))
                return null;

            var url = args.Url["/feeds/".Length..];
            if (string.IsNullOrWhiteSpace(url))
                return null;

            var index = url.IndexOf('/');

            // The feed name is the first segment, unescaped; with no '/' the whole remainder is
            // the name.
            var feedName = Uri.UnescapeDataString(index >= 0 ? url[..index] : url);
            if (string.IsNullOrWhiteSpace(feedName))
                return null;

            // An unknown feed name is a 404 rather than a null, so no other handler gets the URL.
            var feed = Feed.GetFeed(feedName);
            if (feed == null)
                throw new HttpException(404, "Feed not found.");

            try
            {
                // Removes the feed name and surrounding slashes, leaving only the package path.
                url = url[feedName.Length..].Trim('/');
                if (string.IsNullOrEmpty(url))
                {
                    // A NuGet client hitting the feed root gets a 400 naming the API endpoint. The
                    // feed is disposed here because no page takes ownership of it.
                    if (args.Context.Request.UserAgent?.IndexOf("NuGet", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var apiUrl = ((IBrowsablePackageFeed)feed).ApiEndpointUrl;
                        feed.Dispose();
                        return new SimpleErrorHandler(400, "To access this feed using NuGet, use " + apiUrl);
                    }
                    else if (feed.FeedConfig?.LayoutConfig?.UseTileLayout == true &&
                        !(args.Context.Request.QueryString["viewlist"]?.Equals("true", StringComparison.OrdinalIgnoreCase) ?? false))
                    {
                        return new ListPackagesTilePage
                        {
                            Feed = feed
                        };
                    }
                    else
                    {
                        return new ListPackagesPage
                        {
                            Feed = feed
                        };
                    }
                }
                else
                {
                    PackagePageBase page = null;

                    // Versions routes end in "/versions" or in "/versions/{part}" for a discovered
                    // versions page type.
                    if (url.EndsWith("/versions") || ListPackageVersionsPageTypes.Value.Any(t => url.EndsWith(t.RelativeUrl)))
                    {
                        ListPackageVersionsPageBase versionsPage = null;
                        // The first matching type in reflection order wins, and its suffix is
                        // removed from the URL.
                        foreach (var pageType in ListPackageVersionsPageTypes.Value)
                        {
                            if (url.EndsWith(pageType.RelativeUrl))
                            {
                                versionsPage = (ListPackageVersionsPageBase)Activator.CreateInstance(pageType.PageType);
                                url = url[..^pageType.RelativeUrl.Length].TrimEnd('/');
                                break;
                            }
                        }

                        // A plain "/versions" suffix falls back to the default versions page.
                        if (versionsPage == null)
                        {
                            versionsPage = new ListPackageVersionsPage();
                            url = url[..^"/versions".Length].TrimEnd('/'); // remove "/versions" from the end of the URL so the main logic can process it
                        }

                        // The last segment is the name and any earlier ones form the group; for
                        // example "a/b/pkg" gives group "a/b" and name "pkg". Versions pages never
                        // receive a version.
                        var parts = url.Split('/', StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length < 1)
                            throw new HttpException(400, "Missing full package name.");

                        var packageName = Uri.UnescapeDataString(parts[^1]);

                        string packageGroup = null;
                        if (parts.Length > 1)
                        {
                            packageGroup = string.Join("/", parts.Take(parts.Length - 1).Select(Uri.UnescapeDataString));
                        }

                        versionsPage.Feed = feed;
                        versionsPage.PackageGroup = packageGroup;
                        versionsPage.PackageName = packageName;
                        return versionsPage;
                    }

                    // Suffixes are stored as "/{RelativeUrl}", so only a whole trailing segment
                    // path matches.
                    foreach (var pageType in PackagePageTypes.Value)
                    {
                        if (url.EndsWith(pageType.RelativeUrl))
                        {
                            page = (PackagePageBase)Activator.CreateInstance(pageType.PageType);
                            url = url[..^pageType.RelativeUrl.Length].TrimEnd('/');
                            break;
                        }
                    }

                    // No page suffix means the overview page.
                    page ??= new PackageOverviewPage();

                    var partsSegments = url.Split('/', StringSplitOptions.RemoveEmptyEntries);
                    // For Docker feeds only the first segment is read, as the name; any further
                    // segments are ignored here.
                    if (feed.FeedType == FeedType.Docker)
                    {
                        if (partsSegments.Length < 1)
                            throw new HttpException(400, "Missing full package identifier.");

                        page.PackageName = Uri.UnescapeDataString(partsSegments[0]);
                    }
                    else
                    {
                        // One segment is just a name. With two or more, the last is the version,
                        // the one before it is the name, and any earlier ones form the group.
                        // PackagePageBase reinterprets this split for the overview page when the
                        // lookup fails.
                        if (partsSegments.Length < 2)
                        {
                            page.PackageName = Uri.UnescapeDataString(partsSegments[^1]);
                        }
                        else
                        {
                            page.PackageVersion = Uri.UnescapeDataString(partsSegments[^1]);
                            page.PackageName = Uri.UnescapeDataString(partsSegments[^2]);
                            if (partsSegments.Length > 2)
                                page.PackageGroup = string.Join("/", partsSegments.Take(partsSegments.Length - 2).Select(Uri.UnescapeDataString));
                        }
                    }

                    page.Feed = feed;

                    return page;
                }
            }
            catch
            {
                // The feed is disposed before rethrowing because no page will ever own it.
                feed?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Each list is built once, on first use, and shared by all requests.
        /// </summary>
        private static readonly Lazy<PackagePageInfo[]> PackagePageTypes = new(GetPackagePages);
        private static readonly Lazy<PackagePageInfo[]> ListPackageVersionsPageTypes = new(GetPackageVersionsPages);

        /// <summary>
        /// Only direct subclasses of PackagePageBase with a non-blank RelativeUrl are included,
        /// stored with a single leading slash.
        /// </summary>
        private static PackagePageInfo[] GetPackagePages()
        {
            return [..(
                from t in typeof(PackagePageHandler).Assembly.DefinedTypes
                where t.BaseType == typeof(PackagePageBase)
                let path = t.GetCustomAttribute<PackagePageUrlAttribute>()?.RelativeUrl
                where !string.IsNullOrWhiteSpace(path)
                select new PackagePageInfo("/" + path.TrimStart('/'), t)
            )];
        }

        /// <summary>
        /// Same discovery for direct ListPackageVersionsPageBase subclasses, stored under
        /// "/versions/".
        /// </summary>
        private static PackagePageInfo[] GetPackageVersionsPages()
        {
            return [..(
                from t in typeof(PackagePageHandler).Assembly.DefinedTypes
                where t.BaseType == typeof(ListPackageVersionsPageBase)
                let path = t.GetCustomAttribute<PackagePageUrlAttribute>()?.RelativeUrl
                where !string.IsNullOrWhiteSpace(path)
                select new PackagePageInfo("/versions/" + path.TrimStart('/'), t)
            )];
        }

        private sealed class PackagePageInfo(string relativeUrl, Type pageType)
        {
            public string RelativeUrl { get; } = relativeUrl;
            public Type PageType { get; } = pageType;
        }
    }

    /// <summary>
    /// Gives a page type its URL suffix, which both the handler's routing and BuildPackageUrl read.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    internal sealed class PackagePageUrlAttribute : Attribute
    {
        public PackagePageUrlAttribute(string relativeUrl) => this.RelativeUrl = relativeUrl;
        public string RelativeUrl { get; }
    }
}

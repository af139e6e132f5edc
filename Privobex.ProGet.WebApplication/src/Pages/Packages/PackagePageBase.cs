/*
 * Base page for a single package within a feed. The handler sets Feed, PackageGroup, PackageName
 * and PackageVersion from the URL. CreateChildControlsAsync then resolves the package against the
 * feed, redirects in two overview-page cases, and wraps the subclass's content from
 * AddContentControlsAsync in a shared header and banner. BuildPackageUrl produces the same
 * /feeds/{feed}/{group}/{name}/{version}/{page part} shape the handler parses. The Feed is
 * disposed when CreateChildControlsAsync ends, so it must not be used after that.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Security;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [SecuredTaskRequired(ProGetSecuredTask.FeedsView)]
    internal abstract class PackagePageBase : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// Set by the handler. The page takes ownership and disposes it in
        /// CreateChildControlsAsync.
        /// </summary>
        public Feed Feed { get; set; }
        public string PackageGroup { get; set; }
        public string PackageName { get; set; }
        public string PackageVersion { get; set; }

        /// <summary>
        /// Example: feed "main", group "a/b", name "pkg", version string v and a page attributed
        /// "files" give "/feeds/main/a/b/pkg/v/files". The group uses EscapeUriString, which leaves
        /// '/' alone so group segments stay separate. Name and version use EscapeDataString, which
        /// escapes '/'.
        /// </summary>
        protected static string BuildPackageUrl<TPage>(FeedId feedId, BrowsablePackageId package)
            where TPage : PackagePageBase, new()
        {
            var url = new StringBuilder();
            url.Append("/feeds/");
            url.Append(Uri.EscapeDataString(feedId.Name));
            url.Append('/');
            if (!string.IsNullOrWhiteSpace(package.Group))
            {
                url.Append(Uri.EscapeUriString(package.Group));
                url.Append('/');
            }

            url.Append(Uri.EscapeDataString(package.Name));

            if (package.Version != null)
            {
                url.Append('/');
                url.Append(Uri.EscapeDataString(package.Version.ToNormalizedUniqueString()));
            }

            // A page type with no attribute or an empty RelativeUrl gets no suffix, which is the
            // form that routes to the overview page.
            var pagePart = typeof(TPage).GetCustomAttribute<PackagePageUrlAttribute>()?.RelativeUrl;
            if (!string.IsNullOrEmpty(pagePart))
            {
                url.Append('/');
                url.Append(pagePart);
            }

            return url.ToString();
        }

        public BrowsablePackageInfo Package { get; private set; }
        /// <summary>
        /// Lets subclasses add extra CSS classes to the content container.
        /// </summary>
        protected virtual string WhiteLabelClasses => string.Empty;
        int? IScopedByFeed.FeedId => this.Feed?.FeedId;

        /// <summary>
        /// Sealed so every package page shares the lookup, redirect and banner logic; subclasses
        /// only supply content.
        /// </summary>
        protected sealed override async Task CreateChildControlsAsync()
        {
            // The using disposes the feed on every exit, including redirects and thrown
            // HttpExceptions.
            using (var feed = this.Feed)
            {
                if (feed == null)
                    throw new HttpException(404, "Feed not found.");

                if (feed is not IBrowsablePackageFeed browseFeed)
                    throw new HttpException(400, "Feed is not browsable.");

                // Set before any lookup so the version listing and details calls below run with
                // exact-version connector filtering.
                feed.ConnectorFilterUsage = ConnectorFilterUsage.ExactVersionMatches;

                // Matched case-insensitively, and only the overview page acts on it.
                var isLatestStable = this.PackageVersion?.Equals("latest-stable", StringComparison.OrdinalIgnoreCase) == true;
                var packageVersion = browseFeed.ParseVersion(this.PackageVersion);
                // A blank PackageVersion yields an id without a version, so the parsed value is
                // used only when a version was given.
                var packageId = new BrowsablePackageId(this.PackageGroup, this.PackageName, string.IsNullOrWhiteSpace(this.PackageVersion) ? null : packageVersion);

                if (this is PackageOverviewPage && isLatestStable)
                {
                    var versions = await browseFeed.ListPackageVersionsAsync(packageId);
                    // Takes the highest non-prerelease version; an empty or prerelease-only list
                    // falls through to a 404.
                    var version = versions.Where(v => !v.Version.IsPrerelease).OrderByDescending(v => v.Version).FirstOrDefault();
                    if (version == null)
                        throw new HttpException(404, this.PackageName + " " + this.PackageVersion + " not found.");

                    // Redirect does not stop this method, so it returns straight after.
                    base.Context.Response.Redirect(BuildPackageUrl<PackageOverviewPage>(this.Feed.FeedId, new BrowsablePackageId(this.PackageGroup, this.PackageName, version.Version)));
                    return;
                }

                BrowsablePackageInfo browseResult = null;
                // Any lookup exception is swallowed and treated the same as "not found".
                try
                {
                    browseResult = await browseFeed.GetPackageDetailsAsync(packageId);
                }
                catch
                {
                }

                // The handler may have read one segment too many as a version. For example,
                // "/feeds/f/a/b" parses as name "a", version "b"; on a miss this shifts to group
                // "a", name "b" with no version and redirects to its highest version. With no
                // version given, it just redirects to the highest version of group/name.
                if (this is PackageOverviewPage && browseResult == null)
                {
                    if (!string.IsNullOrWhiteSpace(this.PackageVersion))
                    {
                        // The old name is appended to the group with a '/' between them.
                        this.PackageGroup = string.IsNullOrEmpty(this.PackageGroup) ? this.PackageName : this.PackageGroup + "/" + this.PackageName;
                        this.PackageName = this.PackageVersion;
                        this.PackageVersion = null;
                    }

                    var versions = await browseFeed.ListPackageVersionsAsync(new BrowsablePackageId(this.PackageGroup, this.PackageName));
                    // Unlike the latest-stable case, prerelease versions are included here.
                    var version = versions.OrderByDescending(v => v.Version).FirstOrDefault();
                    if (version == null)
                        throw new HttpException(404, this.PackageName + " " + this.PackageVersion + " not found.");

                    base.Context.Response.Redirect(BuildPackageUrl<PackageOverviewPage>(this.Feed.FeedId, new BrowsablePackageId(this.PackageGroup, this.PackageName, version.Version)));
                    return;
                }

                // With no details it throws a 404.
                this.Package = browseResult ?? throw new HttpException(404, this.PackageName + " " + this.PackageVersion + " not found.");

                // Container CSS classes include the feed name and any white-label classes.
                var content = new ContentContainer(new PackageHeader(this))
                {
                    Classes = { "packages", this.Feed.FeedName, this.WhiteLabelClasses, "code-wrapper" }
                };

                // The subclass fills the container before it is added to MainContent with the
                // banner.
                await this.AddContentControlsAsync(content);

                // Non-Docker banners show name or title plus the display version, with a link to
                // the versions list built from the possibly rewritten group and name. Docker
                // banners show only the name or title.
                if (feed.FeedType != FeedType.Docker)
                {
                    this.MainContent.Add(
                        new ProGetBanner(
                            this.Feed.FeedId,
                            $"{(browseResult.ShowTitleInsteadOfName ? browseResult.GroupAndTitle : browseResult.GroupAndName)} {browseResult.DisplayVersion}",
                            []
                        ) {
                            {
                                browseResult.ShowTitleInsteadOfName ? browseResult.GroupAndTitle : browseResult.GroupAndName,
                                Versions.ListPackageVersionsPage.BuildUrl(this.Feed.FeedId, this.PackageGroup, this.PackageName)
                            }
                        },
                        content
                    );
                }
                else
                {
                    this.MainContent.Add(
                        new ProGetBanner(
                            this.Feed.FeedId,
                            browseResult.ShowTitleInsteadOfName ? browseResult.Title : browseResult.Name,
                            []
                        ),
                        content
                    );
                }
            }
        }
        /// <summary>
        /// Called after Package is set, so implementations can rely on it.
        /// </summary>
        protected abstract Task AddContentControlsAsync(ContentContainer content);
    }
}

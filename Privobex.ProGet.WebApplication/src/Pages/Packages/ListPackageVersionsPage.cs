/*
 * Renders a page that lists every version of one package in a feed, newest first, with download
 * counts and source. Feed, PackageGroup and PackageName are set as properties before
 * CreateChildControlsAsync runs. BuildUrl produces the matching path. A missing feed yields 404
 * and a non-browsable feed yields 400, while Bower feeds are redirected to the package list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [SecuredTaskRequired(ProGetSecuredTask.FeedBrowsing)]
    internal class ListPackageVersionsPage : ProGetSimplePageBase, IScopedByFeed
    {
        public Feed Feed { get; set; }
        public string PackageGroup { get; set; }
        public string PackageName { get; set; }

        /// <summary>
        /// Yields null while Feed is unset.
        /// </summary>
        int? IScopedByFeed.FeedId => this.Feed?.FeedId;

        /// <summary>
        /// For a feed named npm, an empty group and name "left pad", this returns
        /// "/feeds/npm/left%20pad/versions".
        /// </summary>
        public static string BuildUrl(FeedId feedId, string group, string name)
        {
            var url = new System.Text.StringBuilder();

            url.Append("/feeds/");
            url.Append(Uri.EscapeDataString(feedId.Name));
            url.Append('/');
            // The group segment is left out when group is null, empty or whitespace, which gives
            // ungrouped packages a shorter path.
            if (!string.IsNullOrWhiteSpace(group))
            {
                url.Append(Uri.EscapeUriString(group));
                url.Append('/');
            }
            url.Append(Uri.EscapeDataString(name));
            url.Append("/versions");

            return url.ToString();
        }

        protected override async Task CreateChildControlsAsync()
        {
            this.Title = this.PackageName + " Versions";

            // The using block disposes the feed when this method leaves, whether after the
            // redirect, an exception or normal rendering.
            using (var feed = this.Feed)
            {
                if (feed == null)
                    throw new HttpException(404, "Feed not found.");

                if (!(feed is IBrowsablePackageFeed browsableFeed))
                    throw new HttpException(400, "Feed does not support browsing.");

                // Bower feeds get no version table. The return skips the version query after the
                // redirect is issued.
                if (feed is BowerFeed)
                {
                    Context.Response.Redirect(ListPackagesPage.BuildUrl(this.Feed.FeedId));
                    return;
                }

                // Both group and name form the package id, so the same name in another group lists
                // different versions.
                var packageVersions = await browsableFeed.ListPackageVersionsAsync(new CommonPackageId(this.PackageGroup, this.PackageName));

                // Rows are ordered by version descending. Each version links to its overview page,
                // and versions without a download count show "-".
                var table = new StyledTable(
                    new StyledTableHeaderRow("Version", "Downloads", "Source"),
                    from v in packageVersions.OrderByDescending(v => v.Version)
                    select new StyledTableRow(
                        new A(PackageOverviewPage.BuildUrl(this.Feed.FeedId, this.PackageGroup, this.PackageName, v.Version.ToString()), v.Version.ToString()),
                        v.Downloads != null ? WUtil.FormatCount(v.Downloads.GetValueOrDefault()) : "-",
                        AH.CoalesceString(v.Source, "local")
                    )
                );
                var container = new ContentContainer(
                    new TitledContainer(
                        "Packages Named \"" + this.PackageName + "\"",
                        table
                    )
                );
                // The banner is added ahead of the titled table container.
                this.MainContent.Add(
                    new Web.WebApplication.Controls.Layout.ProGetBanner(this.Feed.FeedId, this.PackageName),
                    container
                );
            }
        }
    }
}

/*
 * Lists recent packages across the feeds the user may view, with feed, package, publish date,
 * download count and a delete link, and lets the user filter by feed and row count. Count, FeedId
 * and BeforeDate come from the query string, with Count starting at 50. CreateChildControls and
 * PartialRender both pass them to the same database query and then to BuildTable. BuildTable drops
 * packages from feeds the user may not view, and GetDeleteUrl picks the delete page for each
 * package's feed type. The filter dropdowns and the Add Package modal are tied to the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Bower.Packages;
using Privobex.ProGet.WebApplication.Pages.Maven.Artifacts;
using Privobex.ProGet.WebApplication.Pages.Npm.Packages;
using Privobex.ProGet.WebApplication.Pages.NuGet.Packages;
using Privobex.ProGet.WebApplication.Pages.Universal.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.ButtonLinks.Bootstrap;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [CanonicalUrl("/packages")]
    [PageTitle("Packages")]
    internal sealed class PackagesOverviewPage : ProGetSimplePageBase, IPrivilegesValidator
    {
        [QueryStringArgument(IsOptional = true)]
        public int? Count { get; set; } = 50;
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public DateTime? BeforeDate { get; set; }

        /// <summary>
        /// Only the feed filter can be set from here; Count and BeforeDate are left out of the URL.
        /// </summary>
        public static string BuildUrl(int? feedId = null)
        {
            return HttpArgumentProvider.BuildUrl<PackagesOverviewPage>(
                Arg("FeedId", feedId)
            );
        }

        public void ValidatePrivileges()
        {
            WebUserContext.ValidatePrivilegesForAtLeastOneFeed();
        }

        private StyledTable BuildTable(IEnumerable<Packages_Combined> packages)
        {
            // The filter is deferred, so each enumeration below, both row building and the Any
            // check, reruns the authorization check. Packages from feeds without ViewFeedElements
            // never reach the table.
            packages = packages.Where(p => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ViewFeedElements, p.Feed_Id));

            var tblPackages = new StyledTable() { ID = "tblPackages" };
            tblPackages.Rows.Add(new StyledTableHeaderRow("Feed", "Package", "Published Date", "Downloads", ""));

            // Every row gets a delete icon, but it is shown only when the user holds
            // DeleteFeedElements on that package's feed.
            tblPackages.Rows.AddRange(
                from p in packages
                select new StyledTableRow(
                    new FeedLink(p.FeedType_Name, p.Feed_Name),
                    new PackageLink(p),
                    new Span(p.Published_Date.ToLocalTime()),
                    new Span(p.Download_Count),
                    new ActionButtonContainer(new ModalHyperLink(GetDeleteUrl(p)," ") { Class = "icon delete", Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeleteFeedElements, p.Feed_Id)})
                )
            );

            // The placeholder row appears whenever nothing is left after authorization, even if
            // the query itself returned packages.
            if (!packages.Any())
            {
                tblPackages.Rows.Add(new StyledTableRow("There are no packages that match the specified criteria.", "", "", ""));
            }

            return tblPackages;
        }

        private static string GetDeleteUrl(Packages_Combined p)
        {
            // Bower deletes are addressed by package id alone, Maven and universal ones also need
            // the group id, and npm and NuGet use id and version; any unmatched feed type falls to
            // the NuGet delete page.
            if (p.FeedType_Name == FeedTypes.Bower)
                return DeleteBowerPackagePage.BuildUrl(p.Feed_Id, p.Package_Id);
            if (p.FeedType_Name == FeedTypes.Maven)
                return DeleteMavenArtifactPage.BuildUrl(p.Feed_Id, p.Group_Id, p.Package_Id, p.Version_Text);
            if (p.FeedType_Name == FeedTypes.Npm)
                return DeleteNpmPackagePage.BuildUrl(p.Feed_Id, p.Package_Id, p.Version_Text);
            if (p.FeedType_Name == FeedTypes.ProGet)
                return Pages.Universal.Packages.DeletePackagePage.BuildUrl(p.Feed_Id, p.Group_Id,p.Package_Id, p.Version_Text);

            return Pages.NuGet.Packages.DeletePackagePage.BuildUrl(p.Feed_Id, p.Package_Id, p.Version_Text);
        }

        /// <summary>
        /// Renders only the table, built from the same query-string filters and authorization as
        /// the full page, so a redraw matches the initial view.
        /// </summary>
        protected override void PartialRender(Privobex.Web.SlimHtmlTextWriter writer, string data)
        {
            var packages = DB.Packages_GetPackages(this.Count, this.FeedId, this.BeforeDate);

            var table = this.BuildTable(packages);
            table.WriteHtml(writer);
        }

        protected override void CreateChildControls()
        {
            var packages = DB.Packages_GetPackages(this.Count, this.FeedId, this.BeforeDate);

            // Feeds are limited to those the user may view; this list fills the feed dropdown and
            // decides whether the Add Package button shows.
            var feeds = DB.Feeds_GetFeeds(false).Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ViewFeedElements, f.Feed_Id));

            var tblPackages = this.BuildTable(packages);

            var ddlCount = new Select(new int[] { 50, 100, 250, 500, 1000 }.Select(i => new Option(i.ToString())));

            var ddlFeed = new Select(
                new Option("any", ""),
                from f in feeds.OrderBy(f => f.FeedType_Name)
                select new Option(f.Feed_Name, f.Feed_Id.ToString())
            );

            // The names given to the filter match the query-string properties, so a dropdown
            // selection becomes FeedId or Count; the feed's "any" option carries an empty value.
            var filter = new SimpleFilter(tblPackages);
            filter.Add("FeedId", ddlFeed);
            filter.Add("Count", ddlCount);
            this.HeadContent.Add(filter);

            this.MainContent.Add(
                new Banner(
                    new BannerSection(new H1("Packages")),
                    new BannerSection("Feed:", ddlFeed),
                    new BannerSection("Count:", ddlCount)
                ),
                new ContentContainer(
                    tblPackages,
                    new ActionButtonContainer(new OpenModalButtonLink(AddPackagePage.BuildUrl(), "Add Package") { UpdateOnClose = tblPackages })
                    {
                        // The button shows only if the user may both view and add packages in at
                        // least one feed, and closing its modal updates the package table.
                        Visible = feeds.Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AddPackages, f.Feed_Id))
                    }
                )
            );
        }
    }
}

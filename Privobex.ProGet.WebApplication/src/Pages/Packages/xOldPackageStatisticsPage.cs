/*
 * Renders a modal page of download statistics for one package across all of its versions in one
 * feed. CreateChildControls first stops with a warning on Free or invalid licenses. It then loads
 * the feed by FeedId, and that package's download records by feed name and PackageId, both read
 * from the query string. With no records it shows a notice. Otherwise it shows a per-day average
 * and user and user-agent tables, each sorted by download count.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [ModalPage(MinimumWidth = 800, MinimumHeight = 500)]
    [CanonicalUrl("/packages/statistics/all-versions")]
    [PageTitle("Package Statistics for All Versions")]
    [SecuredTaskRequired(ProGetSecuredTask.MonitorPackageStatistics)]
    internal sealed class xOldPackageStatisticsPage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string PackageId { get; set; }

        /// <summary>
        /// Exposes the query-string feed id through IScopedByFeed as a nullable value; here it is
        /// never null because FeedId is a plain int.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Builds a link carrying both query-string arguments, so the opened page can read FeedId
        /// and PackageId back.
        /// </summary>
        public static string BuildUrl(int feedId, string packageId)
        {
            return HttpArgumentProvider.BuildUrl<xOldPackageStatisticsPage>(Arg(nameof(FeedId), feedId), Arg(nameof(PackageId), packageId));
        }

        protected override void CreateChildControls()
        {
            // Returns early so that no database queries run for Free or invalid licenses.
            if (LicensingInformation.IsFreeEditionOrInvalid)
            {
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Warning, new P("Package statistics are not available in ProGet Free edition.")),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            var feed = DB.Feeds_GetFeed(this.FeedId);
            var downloads = DB.PackageDownloads_GetDownloads(feed.Feed_Name, this.PackageId);
            // The distinct version list serves only the emptiness check below; any download at all
            // yields at least one version.
            var allPackageVersions = downloads.Select(x => x.Version_Text).Distinct();
            if (!allPackageVersions.Any())
            {
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Information, new P("This package version has no recorded downloads.")),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            // Averages only over calendar days that have at least one download, so idle days do
            // not lower it: 3 downloads on one date and 1 on a later date give counts 3 and 1,
            // averaging 2.0.
            var averageDownloadsPerDay = downloads.GroupBy(d => d.Download_Date.Date)
                .Select(g => new { g.Key, Count = g.Count() })
                .DefaultIfEmpty(new { Key = DateTime.MinValue, Count = 0 })
                .Average(a => a.Count);

            // Counts downloads per user name; OrderBy is stable, so users with equal counts keep
            // the order in which they first appear in downloads.
            var uniqueUsersCategorized = from d in downloads
                                         group d by new { d.User_Name } into g
                                         select new { UserName = g.Key.User_Name, Count = g.Count() } into agg
                                         orderby agg.Count descending
                                         select agg;

            var userTable = new StyledTable(
                new StyledTableHeaderRow("Most Common Users", "Count")
            );

            foreach (var userCount in uniqueUsersCategorized)
                userTable.Rows.Add(
                    new StyledTableRow(userCount.UserName, userCount.Count)
                );

            var userAgentCategorized = from d in downloads
                                       group d by new { d.UserAgent_Name } into g
                                       select new { UserAgent = g.Key.UserAgent_Name, Count = g.Count() } into agg
                                       orderby agg.Count descending
                                       select agg;

            var userAgentTable = new StyledTable(
                new StyledTableHeaderRow("Most Common User Agents", "Count")
            );

            foreach (var d in userAgentCategorized)
                userAgentTable.Rows.Add(
                    new StyledTableRow(d.UserAgent, d.Count)
                );

            // N1 formats with one decimal place and group separators, so an average of 2 shows as
            // 2.0.
            var averageDownloadsText = new InfoBox(
                InfoBoxType.Information,
                new P($"{this.PackageId} is downloaded {averageDownloadsPerDay:N1} times per day across all versions.")
            );

            // Controls render in this order, with the statistics above the close button.
            this.MainContent.Add(
                averageDownloadsText,
                userTable,
                userAgentTable,
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

/*
 * Shows a modal summarizing one package's downloads in a feed across all its versions: the average
 * per day, then tables of the most frequent users and user agents. CreateChildControls first
 * checks that statistics are enabled, then that the license is not the free edition, then that any
 * downloads exist. Each failed check shows a message with a close button and returns. Otherwise
 * the downloads are loaded once and summarized in memory three ways.
 */
using System;
using System.Linq;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [ModalPage(MinimumWidth = 800, MinimumHeight = 500)]
    [CanonicalUrl("/packages/statistics/all-versions")]
    [PageTitle("Package Statistics for All Versions")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewFeedSummary)]
    internal sealed class PackageStatisticsPage : ProGetSimplePageBase, Security.IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string PackageId { get; set; }

        /// <summary>
        /// Supplies the requested feed to the feed-scoped permission check.
        /// </summary>
        int? Security.IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Argument names come from nameof, so they stay in step with the bound properties.
        /// </summary>
        public static string BuildUrl(int feedId, string packageId) => HttpArgumentProvider.BuildUrl<PackageStatisticsPage>(Arg(nameof(FeedId), feedId), Arg(nameof(PackageId), packageId));

        protected override void CreateChildControls()
        {
            // The settings check comes before the license check, so a free edition with statistics
            // disabled is told to enable them.
            if (!ProGetConfig.Feeds.PackageStatisticsEnabled)
            {
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Warning, new P("Package statistics are not enabled. Visit the ", new A("all settings") { Href = AdvancedSettingsPage.BuildUrl(), Target = "_parent" }, " page to enable them.")),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }
            else if (LicensingInformation.IsFreeEditionOrInvalid)
            {
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Warning, new P("Package statistics are not available in ProGet Free edition.")),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            // Downloads are looked up by feed name, not by id, so the feed row is needed first.
            var feed = DB.Feeds_GetFeed(this.FeedId);
            var downloads = DB.PackageDownloads_GetDownloads(feed.Feed_Name, this.PackageId);

            // When there is no download at all, this stops before the average and the tables,
            // which would otherwise be empty.
            if (!downloads.Select(x => x.Version_Text).Distinct().Any())
            {
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Info, new P("This package version has no recorded downloads.")),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            // This averages over days that had downloads, not calendar days. Three downloads on
            // one day and one two days later give groups of 3 and 1, so the average is 2.0 and the
            // empty day in between is not counted. DefaultIfEmpty keeps Average from throwing on
            // an empty sequence.
            var average = downloads.GroupBy(d => d.Download_Date.Date).Select(g => new { Day = g.Key, Count = g.Count() }).DefaultIfEmpty(new { Day = DateTime.MinValue, Count = 0 }).Average(a => a.Count);

            // Downloads with a null user name fall into one group. OrderBy is stable, so tied
            // counts keep the order in which their groups first appear.
            var userCount = from d in downloads
                            group d by new { d.User_Name } into g
                            let Count = g.Count()
                            orderby Count descending
                            select new
                            {
                                UserName = g.Key.User_Name,
                                Count
                            };

            // Grouped the same way as users, so null user agents form one row.
            var uaCount = from d in downloads
                          group d by new { d.UserAgent_Name } into g
                          let Count = g.Count()
                          orderby Count descending
                          select new
                          {
                              UserAgent = g.Key.UserAgent_Name,
                              Count
                          };

            // The N1 format shows one decimal place: an average of 2 prints as 2.0.
            var summary = new InfoBox(
                InfoBoxType.Info,
                new P($"{this.PackageId} is downloaded {average:N1} times per day across all versions.")
            );

            var userCountsTable = new StyledTable(new StyledTableHeaderRow("Most Common Users", "Count"));
            // userCount is a deferred query, and enumerating it here is its only evaluation.
            foreach (var u in userCount)
                userCountsTable.Rows.Add(new StyledTableRow(u.UserName, u.Count));

            var uaCountsTable = new StyledTable(new StyledTableHeaderRow("Most Common User Agents", "Count"));
            foreach (var ua in uaCount)
                uaCountsTable.Rows.Add(new StyledTableRow(ua.UserAgent, ua.Count));

            // The summary comes first, then users, then user agents, with the close button last.
            this.MainContent.Add(
                summary,
                userCountsTable,
                uaCountsTable,
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}

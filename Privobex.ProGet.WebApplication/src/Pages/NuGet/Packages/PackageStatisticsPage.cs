/*
 * Modal page that summarises recorded downloads of one package version, identified by the feed id,
 * package id and version in the query string. It stops early with a warning when statistics are
 * disabled in configuration, and with a notice when no downloads are recorded. Otherwise it
 * reports the average daily download count, followed by two tables that rank users and user agents
 * by how many downloads each made.
 */
using System.Linq;
using System.Web.UI;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using W = Privobex.Web.Controls.SimpleHtml;

using DB = Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Packages
{
    [ModalPage(MinimumWidth = 800, MinimumHeight = 500)]
    [CanonicalUrl("/packages/statistics")]
    [PageTitle("Package Statistics")]
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class PackageStatisticsPage : ProGetPageBase, IScopedByFeed
    {
        /// <summary>
        /// Bound from the query string; BuildUrl must use these exact property names as argument
        /// names.
        /// </summary>
        [Web.HttpArgs.QueryStringArgument]
        public int FeedId { get; set; }
        [Web.HttpArgs.QueryStringArgument]
        public string PackageId { get; set; }
        [Web.HttpArgs.QueryStringArgument]
        public string PackageVersion { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string packageId, string packageVersion)
        {
            return Web.HttpArgs.HttpArgumentProvider.BuildUrl<PackageStatisticsPage>(
                Privobex.Web.PageFree.PrivobexPageBase.Arg("FeedId", feedId),
                Privobex.Web.PageFree.PrivobexPageBase.Arg("PackageId", packageId),
                Privobex.Web.PageFree.PrivobexPageBase.Arg("PackageVersion", packageVersion)
            );
        }

        protected override void CreateChildControls()
        {
            // Only the warning and a close button are shown, and no download query runs.
            if (!ProGetConfig.Feeds.PackageStatisticsEnabled)
            {
                this.MainContent.Add(
                    new InfoBox(
                        InfoBoxType.Warning,
                        new P(
                            "Package statistics are not enabled. Visit the ",
                            new A("all settings") { Href = AdvancedSettingsPage.BuildUrl(), Target = "_parent" },
                            " page to enable them."
                        )
                    ),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
                return;
            }

            // The downloads query is keyed by feed name, so the id is first resolved to a name.
            var feed = DB.Feeds_GetFeed(this.FeedId).Feed_Name;

            var stats = DB.PackageDownloads_GetDownloads(feed, this.PackageId, this.PackageVersion).ToList();
            if (!stats.Any())
            {
                this.MainContent.Add(
                    new InfoBox(
                        InfoBoxType.Information,
                        new P("This package version has no recorded downloads.")
                    ),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
                return;
            }

            // Averages over days that have at least one download only. Example: three downloads on
            // one day and one download two days later give two groups, an average of (3+1)/2 =
            // 2.0, not 4/3.
            var average = stats.GroupBy(d => d.Download_Date.Date)
                .Select(g => new { Date = g.Key, Count = g.Count() })
                .DefaultIfEmpty(new { Date = System.DateTime.MinValue, Count = 0 })
                .Average(a => a.Count);

            // Names are grouped case-insensitively, so "Admin" and "admin" count together under
            // one of the spellings. Rows are sorted by descending count.
            var mostCommonUsers = stats.GroupBy(d => d.User_Name, System.StringComparer.OrdinalIgnoreCase)
                .Select(g => new { UserName = g.Key, Count = g.Count() })
                .OrderByDescending(a => a.Count);
            var mostCommonUsersTable = new StyledTable(new StyledTableHeaderRow("Most Common Users", "Count"));
            foreach (var user in mostCommonUsers)
            {
                mostCommonUsersTable.Rows.Add(new StyledTableRow(user.UserName, user.Count));
            }

            // Same ranking as above, applied to user agent names.
            var mostCommonUAs = stats.GroupBy(d => d.UserAgent_Name, System.StringComparer.OrdinalIgnoreCase)
                .Select(g => new { UserAgent = g.Key, Count = g.Count() })
                .OrderByDescending(a => a.Count);
            var mostCommonUAsTable = new StyledTable(new StyledTableHeaderRow("Most Common User Agents", "Count"));
            foreach (var user in mostCommonUAs)
            {
                mostCommonUAsTable.Rows.Add(new StyledTableRow(user.UserAgent, user.Count));
            }

            // N1 formats the average with one decimal place, using the current culture's
            // separators.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new W.P($"{this.PackageId} v{this.PackageVersion} is downloaded {average:N1} times per day on average.")
                ),
                mostCommonUsersTable,
                mostCommonUAsTable,
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

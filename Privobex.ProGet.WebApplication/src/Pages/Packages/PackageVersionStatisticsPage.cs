/*
 * Shows download statistics for one package version in a modal: the average downloads per day and
 * tables of the users and user agents that downloaded it most. The feed, package id, version and
 * version count come from the query string, and BuildUrl writes the same four arguments.
 * CreateChildControls stops with a message and a close button when statistics are disabled in
 * settings, when the license is free edition or invalid, or when the version has no recorded
 * downloads. Otherwise it opens the feed, groups the download records and links to the package's
 * versions in the parent window.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.UnifiedFeedBrowsing;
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
    [CanonicalUrl("/packages/version/statistics")]
    [PageTitle("Package Version Statistics")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewFeedElements)]
    internal sealed class PackageVersionStatisticsPage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string PackageId { get; set; }
        [QueryStringArgument]
        public string PackageVersion { get; set; }
        [QueryStringArgument]
        public int VersionCount { get; set; }

        /// <summary>
        /// Exposes the feed id through IScopedByFeed, which takes a nullable id; this page always
        /// supplies a value.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;
        /// <summary>
        /// The argument names match the query-string properties above so the page can bind them
        /// back; versionCount is displayed as given and is not counted here.
        /// </summary>
        public static string BuildUrl(int feedId, string packageId, string packageVersion, int versionCount)
        {
            return HttpArgumentProvider.BuildUrl<PackageVersionStatisticsPage>(
                Arg("FeedId", feedId),
                Arg("PackageId", packageId),
                Arg("PackageVersion", packageVersion),
                Arg("VersionCount", versionCount)
            );
        }

        private sealed class CloseModalLink : A
        {
            /// <summary>
            /// The href is only a placeholder. The onclick script sets the parent window's address
            /// to href, fires dialogclose with refreshOnClose on the iframe whose name equals this
            /// window's name, blanks and removes that iframe, and returns false so "#" is not
            /// followed. JavaScriptStringEncode escapes href so quotes in it cannot end the
            /// single-quoted script string.
            /// </summary>
            public CloseModalLink(string href, string text)
                : base("#", text)
            {
                this.Attributes["onclick"] = "parent.location.href = '" + HttpUtility.JavaScriptStringEncode(href) + "'; parent.jQuery('iframe[name=' + window.name + ']').trigger('dialogclose', { refreshOnClose: true }).attr('src', 'about:blank').remove();return false;";
            }
        }

        protected override void CreateChildControls()
        {
            if (!ProGetConfig.Feeds.PackageStatisticsEnabled)
            {
                MainContent.Add(
                    new InfoBox(
                        InfoBoxType.Information,
                        new P("Package statistics are not enabled. Visit the ", new A("all settings") { Href = AdvancedSettingsPage.BuildUrl(), Target = "_parent" }, " page to enable them.")
                    ),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            if (Licensing.LicensingInformation.IsFreeEditionOrInvalid)
            {
                MainContent.Add(
                    new InfoBox(
                        InfoBoxType.Information,
                        new P("Package statistics are not available in ProGet Free edition.")
                    ),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            // The feed is opened in a using block, so it is disposed once the content is built;
            // its name, type and browse URL drive the query and links below.
            using (var feed = Privobex.ProGet.Feeds.Feed.GetFeed(this.FeedId))
            {
                var data = DB.PackageDownloads_GetDownloads(feed.FeedName, this.PackageId, this.PackageVersion);
                if (!data.Any())
                {
                    MainContent.Add(
                        new InfoBox(
                            InfoBoxType.Notice,
                            new P("This package version has no recorded downloads.")
                        ),
                        new ActionButtonContainer(new CloseModalButtonLink())
                    );
                    return;
                }

                // Only days with at least one download form a group, so quiet days do not lower
                // the average. For example, 3 downloads on one day and 1 two days later give
                // groups of 3 and 1 and an average of 2.0, not 1.3.
                var averageDownloadsPerDay = data
                    .GroupBy(d => d.Download_Date.Date)
                    .Select(g => new { Date = g.Key, Count = g.Count() })
                    .DefaultIfEmpty(new { Date = DateTime.MinValue, Count = 0 })
                    .Average(a => a.Count);

                // Names are grouped ignoring case, so "Admin" and "admin" count as one user shown
                // under the spelling seen first; tied counts keep the order in which they first
                // appear.
                var topUsers = data
                    .GroupBy(d => d.User_Name, StringComparer.OrdinalIgnoreCase)
                    .Select(g => new { UserName = g.Key, Count = g.Count() })
                    .OrderByDescending(a => a.Count);

                var table = new StyledTable(new StyledTableHeaderRow("Most Common Users", "Count"));
                foreach (var u in topUsers)
                    table.Rows.Add(new StyledTableRow(u.UserName, u.Count));

                var topAgents = data
                    .GroupBy(d => d.UserAgent_Name, StringComparer.OrdinalIgnoreCase)
                    .Select(g => new { UserAgent = g.Key, Count = g.Count() })
                    .OrderByDescending(a => a.Count);

                var tableUA = new StyledTable(new StyledTableHeaderRow("Most Common User Agents", "Count"));
                foreach (var u in topAgents)
                    tableUA.Rows.Add(new StyledTableRow(u.UserAgent, u.Count));

                var common = new CommonPackageId
                {
                    Name = this.PackageId,
                    Version = this.PackageVersion
                };

                var provider = UnifiedFeedDataFactory.Create(feed.FeedType);
                var relativePackageUrl = provider.GetRelativePackageUrl(common);

                var historyUrl = feed.ProGetFeedBrowseUrl + relativePackageUrl + "#versions";

                // The sentence about other versions is hidden unless the query string's
                // VersionCount is above 1. Its link leaves the modal through CloseModalLink rather
                // than navigating inside the iframe.
                MainContent.Add(
                    new InfoBox(
                        InfoBoxType.Notice,
                        new P(
                            $"{this.PackageId} v{this.PackageVersion} is downloaded {averageDownloadsPerDay:N1} times per day on average. ",
                            new Span("There are ", new CloseModalLink(historyUrl, this.VersionCount.ToString() + " versions"), " of this " + provider.GetBrowseData(feed).PackageTypeName.ToLower() + ".") { Visible = this.VersionCount > 1}
                        )
                    ),
                    table,
                    tableUA,
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
            }
        }
    }
}

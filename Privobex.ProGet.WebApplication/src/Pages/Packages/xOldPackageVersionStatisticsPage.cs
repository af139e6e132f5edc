/*
 * Builds a modal page of download statistics for one package version: average downloads per day,
 * and download counts per user and per user agent. A free or invalid licence gets a notice
 * instead, and a version with no recorded downloads gets a "no downloads" notice; both cases still
 * get a close button. Download rows are fetched by feed name, package id and version, then grouped
 * three ways in memory. A link to the package's version list uses a custom anchor that moves the
 * parent window and removes the dialog iframe, because the page runs inside a modal.
 */
using System.Linq;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.UnifiedFeedBrowsing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [CanonicalUrl("/packages/version/statistics")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewFeedPackages)]
    [PageTitle("Package Version Statistics")]
    [ModalPage(MinimumWidth = 800, MinimumHeight = 500)]
    internal sealed class xOldPackageVersionStatisticsPage : ProGetSimplePageBase, IScopedByFeed
    {
        /// <summary>
        /// Anchor with href "#" whose click script sets the parent window's location to href. It
        /// then triggers dialogclose with refreshOnClose on the iframe named after this window,
        /// blanks it and removes it. Returning false cancels the "#" navigation.
        /// </summary>
        private sealed class CloseModalLink : A
        {
            public CloseModalLink(string href, string text)
              : base("#", text)
            {
                // JavaScriptStringEncode escapes the href so quotes or backslashes in it cannot
                // end the single-quoted script string.
                this.Attributes["onclick"] = "parent.location.href = '" + HttpUtility.JavaScriptStringEncode(href) + "'; parent.jQuery('iframe[name=' + window.name + ']').trigger('dialogclose', { refreshOnClose: true }).attr('src', 'about:blank').remove();return false;";
            }
        }

        [QueryStringArgument]
        public int FeedId { get; set; }

        [QueryStringArgument]
        public string PackageId { get; set; }

        [QueryStringArgument]
        public string PackageVersion { get; set; }

        /// <summary>
        /// The version count comes from the caller rather than being computed here. It only drives
        /// the "There are N versions" sentence, which is hidden at 1 or below.
        /// </summary>
        [QueryStringArgument]
        public int VersionCount { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string packageId, string packageVersion, int versionCount)
        {
            return HttpArgumentProvider.BuildUrl<xOldPackageVersionStatisticsPage>(Arg("FeedId", feedId), Arg("PackageId", packageId), Arg("PackageVersion", packageVersion), Arg("VersionCount", versionCount));
        }

        protected override void CreateChildControls()
        {
            if (LicensingInformation.IsFreeEditionOrInvalid)
            {
                this.MainContent.Add(new InfoBox(InfoBoxType.Information, new P("Package statistics are not available in ProGet Free edition.")), new ActionButtonContainer(new CloseModalButtonLink()));
            }
            else
            {
                using (var _Feed_ = Feed.GetFeed(this.FeedId))
                {
                    var data = DB.PackageDownloads_GetDownloads(_Feed_.FeedName, this.PackageId, this.PackageVersion);
                    if (!data.Any())
                    {
                        // With no rows the page shows only this notice and the close button, so
                        // the groupings below always see at least one download.
                        this.MainContent.Add(new InfoBox(InfoBoxType.Normal, new P("This package version has no recorded downloads.")), new ActionButtonContainer(new CloseModalButtonLink()));
                    }
                    else
                    {
                        // Averages per-day counts over days that had downloads, not over a
                        // calendar range: 3 downloads on one day and 1 on another gives 2.0.
                        // DefaultIfEmpty keeps Average from throwing on an empty sequence.
                        var averageDownloadsDaily = data
                            .GroupBy(d => d.Download_Date.Date)
                            .Select(g => new
                            {
                                Date = g.Key,
                                Count = g.Count()
                            })
                            .DefaultIfEmpty(new { Date = System.DateTime.MinValue, Count = 0 })
                            .Average(a => a.Count);

                        // User names are grouped case-insensitively, so "Admin" and "admin" count
                        // together under the first spelling seen. Rows are sorted by count
                        // descending, and ties keep first-seen order because OrderByDescending is
                        // stable.
                        var downloadsByUser = data
                            .GroupBy(d => d.User_Name, System.StringComparer.OrdinalIgnoreCase)
                            .Select(g => new
                            {
                                UserName = g.Key,
                                Count = g.Count()
                            })
                            .OrderByDescending(a => a.Count);

                        var usersTable = new StyledTable(new StyledTableHeaderRow("Most Common Users", "Count"));
                        foreach (var d in downloadsByUser)
                        {
                            usersTable.Rows.Add(new StyledTableRow(d.UserName, d.Count));
                        }

                        // Same case-insensitive grouping and descending order as the user table,
                        // keyed on the user agent name.
                        var downloadsByUserAgent = data
                            .GroupBy(d => d.UserAgent_Name, System.StringComparer.OrdinalIgnoreCase)
                            .Select(g => new
                            {
                                UserAgent = g.Key,
                                Count = g.Count()
                            })
                            .OrderByDescending(a => a.Count);

                        var userAgentsTable = new StyledTable(new StyledTableHeaderRow("Most Common User Agents", "Count"));
                        foreach (var d in downloadsByUserAgent)
                        {
                            userAgentsTable.Rows.Add(new StyledTableRow(d.UserAgent, d.Count));
                        }

                        var upackId = new UnifiedPackageId
                        {
                            Name = this.PackageId,
                            Version = this.PackageVersion
                        };

                        // The factory chosen by feed type supplies both the relative package URL
                        // and the package type name used in the sentence below.
                        var unifiedFeedDataFactory = UnifiedFeedDataFactory.Create(_Feed_.FeedType);
                        var packageUrlFragment = unifiedFeedDataFactory.GetRelativePackageUrl(upackId);
                        // The "#versions" fragment targets the versions section of the package's
                        // browse page.
                        var moreUrl = _Feed_.ProGetFeedBrowseUrl + packageUrlFragment + "#versions";
                        // "{2:N1}" prints the average with one decimal and group separators, e.g.
                        // 1234.56 shows as "1,234.6" under an en-US culture.
                        this.MainContent.Add(
                            new InfoBox(InfoBoxType.Normal, new P(string.Format("{0} v{1} is downloaded {2:N1} times per day on average. ", this.PackageId, this.PackageVersion, averageDownloadsDaily), new Span("There are ", new CloseModalLink(moreUrl, this.VersionCount.ToString() + " versions"), " of this " + unifiedFeedDataFactory.GetBrowseData(_Feed_).PackageTypeName.ToLower() + ".") { Visible = (this.VersionCount > 1) })),
                            usersTable,
                            userAgentsTable,
                            new ActionButtonContainer(new CloseModalButtonLink())
                        );
                    }
                }
            }
        }
    }
}

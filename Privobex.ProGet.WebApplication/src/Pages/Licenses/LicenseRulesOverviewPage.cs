/*
 * Lists license rules as a table, either for one feed or globally, based on the optional FeedId
 * query argument. The feed ID is resolved through FeedCache, and the resolved feed decides which
 * rules are loaded, the title and the banner. Each row's delete button opens DeleteLicenseRulePage
 * and is shown only if the user may manage licenses for that rule's feed. A placeholder row fills
 * an empty table, and a notice, tabs and a Create Rule button are added around it.
 */
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;

namespace Privobex.ProGet.WebApplication.Pages.Licenses
{
    [PageTitle("Licenses Rules")]
    [CanonicalUrl("/licenses/rules")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewFeeds)]
    internal sealed class LicenseRulesOverviewPage : ProGetSimplePageBase
    {
        /// <summary>
        /// Null selects the global listing; BuildUrl below defaults to it.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }

        public static string BuildUrl(int? feedId = null)
        {
            return HttpArgumentProvider.BuildUrl<LicenseRulesOverviewPage>(Arg(nameof(FeedId), feedId));
        }

        protected override void CreateChildControls()
        {
            // If FeedId is given but FeedCache returns null, both values here are null and the
            // rules, title and banner follow the global path. The empty-table message, tabs and
            // Create Rule button still use the raw FeedId.
            var currentFeed = this.FeedId == null ? null : FeedCache.GetFeed(this.FeedId.Value);
            var parsedFeedId = currentFeed == null ? default(int?) : currentFeed.Feed_Id;

            // The second argument is true exactly when no feed was resolved.
            var rules = DB.LicenseRules_GetLicenseRules(parsedFeedId, currentFeed == null).ToList();

            var table = new StyledTable(
                new StyledTableHeaderRow(
                    "License", "ID", "Status", new StyledTableHeaderCell()
                )
            );

            foreach (var lr in rules)
            {
                // Checked per row against that rule's own Feed_Id, so delete rights can differ
                // from row to row.
                var hasFeedAccessFilters = WebUserContext.IsAuthorizedForTask(
                    ProGetSecuredTask.ManageLicenses, 
                    lr.Feed_Id
                );

                // Allow_Indicator true gives a green Allow block and false a red Block. The
                // external ID is passed as the Rule text that the delete page shows in bold.
                table.Rows.Add(
                    new StyledTableRow(
                        lr.License_Title_Text, 
                        lr.License_External_Id, 
                        (bool)lr.Allow_Indicator ? InfoBlock.Success("Allow") : InfoBlock.Error("Block"),
                        new ActionButtonContainer(
                            new SmallDeleteButton(DeleteLicenseRulePage.BuildUrl(lr.LicenseRule_Id, lr.License_External_Id))
                        )
                        {
                            // Only the delete button is hidden; the row itself is always listed.
                            Visible = hasFeedAccessFilters
                        }
                    )
                );
            }

            // need guard because in there might only be one row, which is the header
            if (table.Rows.Count == 1)
                table.Rows.Add(new StyledTableRow(new StyledTableCell(this.FeedId == null ? "No global rules are defined." : "No rules are defined for this feed.") { ColumnSpan = 4 }));

            // With no resolved feed the title becomes "Global License Filters"; otherwise the feed
            // name replaces "Global".
            this.Title = (currentFeed?.Feed_Name ?? "Global") + " License Filters";

            // Only a resolved feed gets a banner with a Manage Feed link to that feed's detection
            // and blocking settings.
            if (currentFeed == null)
                this.MainContent.Add(new ProGetBanner(this.Title));
            else
                this.MainContent.Add(new ProGetBanner(this.FeedId, this.Title)
                {
                    { "Manage Feed", ManageFeedDetectionAndBlockingPage.BuildUrl(currentFeed.Feed_Id) }
                });

            // The free-edition notice shows only when at least one rule exists and the licence is
            // free or invalid. Create Rule is visible when the user holds ManageLicenses with a
            // null feed for the global view, or ManageFeedLicenseCompliance for the given feed.
            // That feed-level check is a different task from the per-row delete check.
            this.MainContent.Add(
                new ContentContainer(
                    new InfoBox(InfoBoxType.Information, "The free edition of ProGet will not actually block downloads, but you can still assign license types and create rules. See the "
                        , PrivobexDocsLink.LicenseDetectionAndBlocking("License Detection and Blocking")
                        , " documentation to learn more. ")
                    {
                        Visible = rules.Count > 0 && Licensing.LicensingInformation.IsFreeEditionOrInvalid
                    },
                    new HollowTabs(
                        new Tab("License Filters", LicenseRulesOverviewPage.BuildUrl(this.FeedId), true),
                        new Tab("License Types", LicensesOverviewPage.BuildUrl(feedId: this.FeedId), false)
                    ),
                    table,
                    new ActionButtonContainer(
                        new OpenModalButtonLink(CreateLicenseRulePage.BuildUrl(this.FeedId), "Create Rule")
                        {
                            Visible = this.FeedId == null ? WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageLicenses, null) : WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeedLicenseCompliance, this.FeedId)
                        }
                    )
                )
            );
        }
    }
}

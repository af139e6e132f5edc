/*
 * A modal administration page for one feed's policy on packages whose license is unknown. It loads
 * the feed named by the FeedId query argument and preselects its stored indicator in a
 * three-option list. Save writes the chosen value through Feeds_SetFeedProperty and then closes
 * the modal.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management
{
    [PageTitle("Configure Feed Unknown License Policy")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
    [SecuredTaskRequired(ProGetSecuredTask.ConfigureFeeds)]
    [CanonicalUrl("/administration/feeds/configure-unknown-license-policy")]
    internal sealed class ConfigureUnknownLicensePolicyPage : ProGetSimplePageBase, WebApplication.Security.IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        /// <summary>
        /// Explicit interface implementation that exposes the query-string FeedId to IScopedByFeed
        /// as a nullable int.
        /// </summary>
        int? WebApplication.Security.IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureUnknownLicensePolicyPage>(Arg("FeedId", feedId));

        protected override void CreateChildControls()
        {
            var feed = DB.Feeds_GetFeed(this.FeedId);

            // The empty-string value stands for inheriting the global setting, while YN.No and
            // YN.Yes store an explicit block or allow; the feed's current indicator, cast to
            // string, picks the preselected item.
            var ddlMode = new SelectList(new SelectListItem("inherit global setting", string.Empty), new SelectListItem("Block unknown licenses", YN.No), new SelectListItem("Allow unknown licenses", YN.Yes))
            {
                SelectedValue = (string)feed.AllowUnknownLicenses_Indicator
            };

            var saveButton = new PostBackButtonLink("Save", () =>
            {
                // Only AllowUnknownLicenses_Indicator gets a value here; every other property
                // argument is passed as null.
                DB.Feeds_SetFeedProperty(
                    feedId: this.FeedId,
                    feedName: null,
                    EnableReleaseMode: null,
                    EnableCache: null,
                    EnableFeedCacheCleanup: null,
                    AllowReleaseOverwrites_Indicator: null,
                    AllowFeedOverwrites_Indicator: null,
                    feedDescription: null,
                    FeedCacheRetention_Indicator: null,
                    AllowUnknownLicenses_Indicator: ddlMode.SelectedValue,
                    QuotaBytes_ClearValue: null,
                    QuotaBytes_NewValue: null
                );

                // The modal closes only after the save call returns.
                this.CloseModalWindow();
            });

            this.MainContent.Add(
                new SlimFormField("Unknown license policy:", ddlMode),
                new ActionButtonContainer(saveButton, new CloseModalButtonLink())
            );
        }
    }
}

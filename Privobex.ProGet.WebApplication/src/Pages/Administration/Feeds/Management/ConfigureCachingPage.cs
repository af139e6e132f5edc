/*
 * Modal page with a single checkbox that turns connector caching on or off for one feed. The
 * checkbox starts from the feed's stored Cache_Connectors_Indicator. Save writes the checked state
 * back through Feeds_SetFeedProperty and then closes the modal, and an info box explains what
 * connector caching keeps on the server.
 */
using Privobex.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management
{
    [PageTitle("Configure Feed Caching")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
    [SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeeds)]
    [CanonicalUrl("/administration/feeds/configure-caching")]
    internal sealed class ConfigureCachingPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<ConfigureCachingPage>(Arg("FeedId", feedId));
        }

        protected override void CreateChildControls()
        {
            var feed = Feeds_GetFeed(this.FeedId);

            // The stored YNIndicator is cast to bool to seed the checkbox, and the save handler
            // casts the bool back to YNIndicator, so the two conversions mirror each other.
            var chkCaching = new AhCheckboxInput
            {
                LabelText = "Enable Connector Caching",
                Checked = (bool)feed.Cache_Connectors_Indicator
            };

            var btnSave = new PostBackButtonLink(
                "Save",
                () =>
                {
                    // The checkbox state is read when Save posts back, and only the caching
                    // property is passed, as a named argument.
                    Feeds_SetFeedProperty(this.FeedId, cache_Connectors_Indicator: (YNIndicator)chkCaching.Checked);
                    this.CloseModalWindow(false);
                }
            );

            this.MainContent.AhAdd(
                new InfoBox(
                    InfoBoxType.Info,
                    new P("When caching is enabled, a copy of every package requested from a connector is saved on the ProGet server. This enables better performance from subsequent requests, and also ensures that the package will be available even if the remote server goes down.")
                ),
                new Div(chkCaching),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

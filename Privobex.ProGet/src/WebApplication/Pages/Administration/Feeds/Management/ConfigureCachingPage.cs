/*
 * Modal that switches connector caching on or off for a single feed. It reads the feed row once
 * and pre-checks the checkbox from Cache_Connectors_Indicator. Save writes the checkbox state back
 * through Feeds_SetFeedProperty and then closes the modal.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[PageTitle("Configure Feed Caching")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[SecuredTaskRequired(ProGetSecuredTask.FeedsManage)]
[CanonicalUrl("/administration/feeds/configure-caching")]
internal sealed class ConfigureCachingPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigureCachingPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        var feed = DB.Feeds_GetFeed(this.FeedId);

        // The stored YNIndicator is cast to bool for the checkbox, and Save casts the checkbox
        // state back. The setting therefore round-trips between the database value and the form.
        var chkCaching = new AhCheckboxInput
        {
            LabelText = "Enable Connector Caching",
            Checked = (bool)feed.Cache_Connectors_Indicator,
        };

        var btnSave = new PostBackButtonLink("Save", () =>
        {
            // Only the cache_Connectors_Indicator argument is passed, keyed by this page's FeedId.
            DB.Feeds_SetFeedProperty(this.FeedId, cache_Connectors_Indicator: (YNIndicator)chkCaching.Checked);
            // Unlike the clear-cache page, no refreshParent flag is passed here.
            this.CloseModalWindow();
        });

        this.MainContent.AddRange(
            new InfoBox(InfoBoxType.Info, new P("When caching is enabled, a copy of every package requested from a connector is saved on the ProGet server. This enables better performance from subsequent requests, and also ensures that the package will be available even if the remote server goes down.")),
            new Div(chkCaching),
            new ActionButtonContainer(btnSave, new CloseModalButtonLink())
        );
    }
}

/*
 * Shows a modal form that turns the NuGet v2 and v3 server APIs on or off for one feed.
 * CreateChildControls loads the feed by FeedId, seeds one checkbox per API from the feed's current
 * state, and wires a Save postback. Save rejects the case where both APIs are off. Otherwise it
 * reloads the feed, maps the checkboxes onto the config's UseApiV3 and DisableApiV2 flags and
 * persists the config as XML.
 */
using Privobex.Data;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties;

[PageTitle("Change Supported API")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeed)]
[CanonicalUrl("/administration/feeds/nuget/set-api-support")]
internal sealed class SetSupportedNuGetApiPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetSupportedNuGetApiPage>(
        SimplePageBase.Arg("FeedId", feedId)
    );

    protected override void CreateChildControls()
    {
        using var nuget = NuGetFeed.GetNuGetFeed(this.FeedId);
        if (nuget == null)
        {
            this.CloseModalWindow();

            return;
        }

        // Seeded from the feed's effective enabled state rather than the raw config flags.
        var chkApiV2 = new AhCheckboxInput("v2")
        {
            Checked = nuget.ApiV2Enabled
        };

        var chkApiV3 = new AhCheckboxInput("v3")
        {
            Checked = nuget.ApiV3Enabled
        };

        // Hidden until a save attempt with both boxes cleared.
        var error = new InfoBox(InfoBoxType.Warning, new P("You must have at least one API enabled."))
        {
            Visible = false
        };

        var save = new PostBackButtonLink("Save", () =>
        {
            // With both APIs unchecked, the warning is shown and the handler returns before
            // anything is loaded or written, so the modal stays open.
            if (!chkApiV2.Checked && !chkApiV3.Checked)
            {
                error.Visible = true;
                return;
            }

            // Reloaded because the feed from CreateChildControls is disposed when that method
            // returns, before this handler runs.
            using var nuget = NuGetFeed.GetNuGetFeed(this.FeedId);

            // The two flags have opposite senses: v3 is stored as an opt-in and v2 as an opt-out,
            // so checking both gives UseApiV3 true and DisableApiV2 false.
            nuget.FeedConfig.UseApiV3 = chkApiV3.Checked;
            nuget.FeedConfig.DisableApiV2 = !chkApiV2.Checked;

            DB.Feeds_SetFeedProperty(
                feedId: this.FeedId,
                feedConfig: nuget.FeedConfig.SerializeToPersistedObjectXml()
            );

            this.CloseModalWindow(false);
        });

        this.MainContent.Add(
            InfoBox.Info(
                new P("The ", new A("https://docs.microsoft.com/en-us/nuget/api/overview", "NuGet Server API") { Target = "_blank" }, " is available in two versions: v3, which is the current and most widely supported version, and v2, which is largely considered deprecated because of its poor scalability."),
                new P("In nearly all cases, you should have the v3 API enabled. When using this feed with older/unofficial NuGet clients, you may need to have the v2 API enabled as well.")
            ),
            error,
            new SlimFormField("Supported APIs:",
                new Div(
                    chkApiV2
                ),
                new Div(
                    chkApiV3
                )
            ),
            new ActionButtonContainer(
                save,
                new CloseModalButtonLink()
            )
        );
    }
}

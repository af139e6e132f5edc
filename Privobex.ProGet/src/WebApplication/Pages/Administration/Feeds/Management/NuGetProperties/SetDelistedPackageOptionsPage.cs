/*
 * Shows a modal with one checkbox that controls whether de-listed packages are excluded from a
 * NuGet feed's results, and saves it into the feed's configuration. CreateChildControls fetches
 * the feed and fills the checkbox from its config. It then registers a Save postback closure that
 * updates the same config object, serializes and stores it, and closes the modal.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties;

[PageTitle("Set De-listed Package Options")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/nuget/set-delisted")]
internal sealed class SetDelistedPackageOptionsPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<SetDelistedPackageOptionsPage>(Arg("FeedId", feedId));
    }
    protected override void CreateChildControls()
    {
        var feed = NuGetFeed.GetNuGetFeed(this.FeedId);
        // When no NuGet feed comes back for the id, the modal closes at once and no form is built,
        // so no Save closure is ever registered.
        if (feed == null)
        {
            this.CloseModalWindow(true);
            return;
        }

        var nugetConfig = feed.FeedConfig!;

        var chkDelisted = new AhCheckboxInput("Exclude all de-listed packages from results")
        {
            Checked = nugetConfig.ExcludeAllDelistedPackages
        };

        var actionButton = new PostBackButtonLink("Save", () =>
        {
            nugetConfig.ExcludeAllDelistedPackages = chkDelisted.Checked;
            // Serializing the whole config writes back every other NuGet setting as it was loaded
            // when the page rendered, not just this flag.
            var persistedConfig = Persistence.SerializeToPersistedObjectXml(nugetConfig);
            DB.Feeds_SetFeedProperty(feedId: this.FeedId, feedConfig: persistedConfig);
            CloseModalWindow();
        });

        this.MainContent.Add(
            InfoBox.Info("Older versions of NuGet clients like Visual Studio 2017, older nuget.exe, etc. may display de-listed packages in a ProGet feed. ",
                "If you're seeing de-listed packages still showing up in those clients, this setting may help by filtering de-listed packages at the server. ",
                "It's not generally recommended, and may impact newer clients that attempt to use de-listed packages."),
            chkDelisted,
            new ActionButtonContainer(actionButton, new CloseModalButtonLink())
        );
    }
}

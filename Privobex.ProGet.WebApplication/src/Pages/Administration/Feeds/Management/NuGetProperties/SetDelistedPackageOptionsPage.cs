/*
 * Shows a modal with one checkbox that turns on server-side filtering of de-listed packages for a
 * NuGet feed, and stores the choice in the feed's configuration XML on Save. The configuration is
 * loaded once while the controls are built; the Save callback changes that same object and
 * serializes it back to the feed.
 */
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties;

[PageTitle("Set De-listed Package Options")]
[ModalPage]
[CanonicalUrl("/administration/feeds/nuget/set-delisted")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class SetDelistedPackageOptionsPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetDelistedPackageOptionsPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        var feed = NuGetFeed.GetNuGetFeed(this.FeedId);
        // An unknown feed id closes the modal right away and builds no controls, so no Save button
        // exists for it.
        if (feed == null)
        {
            this.CloseModalWindow(true);
            return;
        }

        var nconfig = feed.FeedConfig;

        var chkDelisted = new AhCheckboxInput("Exclude all de-listed packages from results")
        {
            Checked = nconfig.ExcludeAllDelistedPackages
        };

        var btnSet = new PostBackButtonLink("Save", () =>
        {
            // Only this flag changes; the rest of the configuration object is written back exactly
            // as it was loaded when the page was built.
            nconfig.ExcludeAllDelistedPackages = chkDelisted.Checked;
            DB.Feeds_SetFeedProperty(feedId: this.FeedId, feedConfiguration_Xml: Persistence.SerializeToPersistedObjectXml(nconfig));

            this.CloseModalWindow();
        });

        AhControls.Add(this.MainContent,
            InfoBox.Info("Older versions of NuGet clients like Visual Studio 2017, older nuget.exe, etc. may display de-listed packages in a ProGet feed. ",
                "If you're seeing de-listed packages still showing up in those clients, this setting may help by filtering de-listed packages at the server. ",
                "It's not generally recommended, and may impact newer clients that attempt to use de-listed packages."),
            chkDelisted,
            new ActionButtonContainer(
                btnSet,
                new CloseModalButtonLink()
            )
        );
    }
}

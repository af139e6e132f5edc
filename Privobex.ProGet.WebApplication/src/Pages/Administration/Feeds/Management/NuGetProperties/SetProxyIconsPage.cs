/*
 * Shows a modal with one checkbox that controls whether NuGet package icons in the web UI are
 * fetched through ProGet, and saves it as the feed's ProxyIcons setting. The configuration is
 * loaded once while the controls are built, and the Save callback updates that same object and
 * serializes all of it back to the feed.
 */
#nullable enable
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties;

[PageTitle("Set Proxy Icons")]
[ModalPage]
[CanonicalUrl("/administration/feeds/nuget/set-proxy")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class SetProxyIconsPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetProxyIconsPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        var feed = NuGetFeed.GetNuGetFeed(this.FeedId);
        // An unknown feed id closes the modal at once, so the checkbox and Save button are never
        // created.
        if (feed == null)
        {
            this.CloseModalWindow(true);
            return;
        }

        var nconfig = feed.FeedConfig;

        var chkProxyIcons = new AhCheckboxInput("Proxy icon requests through ProGet")
        {
            Checked = nconfig.ProxyIcons
        };

        var btnSet = new PostBackButtonLink("Save", () =>
        {
            // Copies the checkbox state at postback time; the other configuration values are
            // written back as they were loaded.
            nconfig.ProxyIcons = chkProxyIcons.Checked;
            DB.Feeds_SetFeedProperty(feedId: this.FeedId, feedConfiguration_Xml: Persistence.SerializeToPersistedObjectXml(nconfig));

            this.CloseModalWindow();
        });

        AhControls.Add(this.MainContent,
            InfoBox.Info("When set, all requests for NuGet package icons in ProGet's Web UI will be routed through ProGet instead using the icon URL specified in the package. ",
                "This will impact ProGet'performance, and is recommended only if the icons are otherwise blocked by a internal proxy server. "),
            chkProxyIcons,
            new ActionButtonContainer(
                btnSet,
                new CloseModalButtonLink()
            )
        );
    }
}

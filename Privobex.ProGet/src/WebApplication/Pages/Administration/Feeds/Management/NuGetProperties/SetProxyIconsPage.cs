/*
 * Toggles whether a NuGet feed's package icons in the web UI are fetched through the server
 * instead of from each package's own icon URL. CreateChildControls loads the feed, closes the
 * modal if none is found, fills a checkbox from the ProxyIcons setting and registers a Save
 * postback closure. That closure copies the checkbox into the loaded config, serializes the whole
 * config to XML, stores it through the feed property call and closes the modal.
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

[PageTitle("Set Proxy Icons")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/nuget/set-proxy")]
internal sealed class SetProxyIconsPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Builds the page URL with the feed id as the FeedId query argument, which fills the FeedId
    /// property when the page loads.
    /// </summary>
    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<SetProxyIconsPage>(Arg("FeedId", feedId));
    }
    protected override void CreateChildControls()
    {
        var feed = NuGetFeed.GetNuGetFeed(this.FeedId);
        if (feed == null)
        {
            this.CloseModalWindow(true);
            return;
        }

        var nugetConfig = feed.FeedConfig!;

        var chkProxyIcons = new AhCheckboxInput("Proxy icon requests through ProGet")
        {
            Checked = nugetConfig.ProxyIcons
        };

        var actionButton = new PostBackButtonLink("Save", () =>
        {
            nugetConfig.ProxyIcons = chkProxyIcons.Checked;
            var persistedConfig = Persistence.SerializeToPersistedObjectXml(nugetConfig);
            DB.Feeds_SetFeedProperty(feedId: this.FeedId, feedConfig: persistedConfig);
            CloseModalWindow();
        });

        this.MainContent.Add(
            InfoBox.Info("When set, all requests for NuGet package icons in ProGet's Web UI will be routed through ProGet instead using the icon URL specified in the package. ",
                "This will impact ProGet'performance, and is recommended only if the icons are otherwise blocked by a internal proxy server. "),
            chkProxyIcons,
            new ActionButtonContainer(actionButton, new CloseModalButtonLink())
        );
    }
}

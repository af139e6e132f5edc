/*
 * Toggles whether a universal feed keeps the virtual packages it constructs the first time they
 * are requested. The checkbox starts from the feed's current setting. Save sets that flag on the
 * config object taken from the feed and serializes the whole config back as the feed's XML. It
 * then invalidates the feed cache and closes the modal.
 */
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.UniversalProperties;

[ModalPage]
[PageTitle("Configure Virtual Package Construction")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/upack/set-vpack-build-mode")]
internal sealed class SetVirtualPackageConstructionPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<SetVirtualPackageConstructionPage>(Arg("FeedId", feedId));
    }

    protected override void CreateChildControls()
    {
        using var feed = UPackFeed.GetUniversalFeed(this.FeedId);
        // When no feed is returned for the id, the modal closes and refreshes its parent instead
        // of rendering the form.
        if (feed == null)
        {
            this.CloseModalWindow(refresh: true);
            return;
        }

        // The Save callback runs after the feed is disposed, so it keeps only the config.
        var config = feed.FeedConfig;

        var chkEnabled = new AhCheckboxInput("Store constructed virtual packages")
        {
            Checked = feed.FeedConfig.CacheConstructedVirtualPackages
        };

        AhControls.Add(this.MainContent,
            InfoBox.Info("Enabling virtual package construction for this feed will store constructed virtual packages the first time they are requested."),
            new SlimFormField("Options:", chkEnabled),
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    // Only this flag changes. Every other setting in the config is written back
                    // exactly as it was read when the page was built.
                    config.CacheConstructedVirtualPackages = chkEnabled.Checked;
                    DB.Feeds_SetFeedProperty(
                        feed_Id: this.FeedId,
                        feedConfiguration_Xml: Persistence.SerializeToPersistedObjectXml(config)
                    );

                    // The cache is invalidated only after the database write, the same order used
                    // by the other feed configuration pages.
                    FeedCache.Invalidate();
                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );
    }
}

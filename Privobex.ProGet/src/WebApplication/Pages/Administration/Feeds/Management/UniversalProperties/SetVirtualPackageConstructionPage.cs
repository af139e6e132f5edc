/*
 * Shows and saves one Universal feed option: whether constructed virtual packages are stored.
 * Render loads the feed, closes the modal if none is returned, keeps the feed's config object and
 * seeds the checkbox from it. Save sets the flag on that kept config object, not on a fresh read
 * of the stored XML. It then writes the object back as XML and invalidates FeedCache.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.UniversalProperties;

[ModalPage]
[PageTitle("Configure Virtual Package Construction"), SecuredTaskRequired(ProGetSecuredTask.Feed_ManageProperties), CanonicalUrl("/administration/feeds/upack/set-vpack-build-mode")]
internal sealed class SetVirtualPackageConstructionPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetVirtualPackageConstructionPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        using var feed = UPackFeed.GetUniversalFeed(this.FeedId);

        if (feed == null)
        {
            CloseModalWindow(true);
            return;
        }

        // The Save callback runs after the feed is disposed, so it keeps only the config.
        var config = feed.FeedConfig;

        // The checkbox starts from the feed's current setting.
        var chkEnabled = new AhCheckboxInput("Store constructed virtual packages")
        {
            Checked = feed.FeedConfig.CacheConstructedVirtualPackages
        };

        this.MainContent.Add(
            InfoBox.Info("Enabling virtual package construction for this feed will store constructed virtual packages the first time they are requested."),
            new SlimFormField("Options:", chkEnabled),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // Every other property of the captured config is written back unchanged
                        // along with this flag.
                        config.CacheConstructedVirtualPackages = chkEnabled.Checked;

                        DB.Feeds_SetFeedProperty(
                            feedId: this.FeedId,
                            feedConfig: Persistence.SerializeToPersistedObjectXml(config)
                        );
                        // FeedCache is cleared so feed objects built later pick up the new
                        // setting.
                        FeedCache.Invalidate();

                        // The modal closes once the write and cache invalidation are done.
                        CloseModalWindow(false);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}

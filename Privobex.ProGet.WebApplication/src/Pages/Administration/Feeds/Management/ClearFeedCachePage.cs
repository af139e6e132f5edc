/*
 * Modal confirmation page that clears the cached content of one feed. The page shows the feed name
 * with a warning, and the confirm button's async handler loads the feed object, awaits
 * ClearCacheAsync and closes the modal on success. If an exception is thrown, the page stays open,
 * hides the confirmation and the confirm button, and lists the exception message inside the error
 * box.
 */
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[CanonicalUrl("/administration/feeds/clear-cache")]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeeds)]
[PageTitle("Clear Feed Cache")]
internal sealed class ClearFeedCachePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<ClearFeedCachePage>(Arg("FeedId", feedId));
    }

    protected override void CreateChildControls()
    {
        // The name is used only in the confirmation text; the feed object that actually clears the
        // cache is loaded separately in the click handler.
        var feedName = Feeds_GetFeed(this.FeedId).Feed_Name;

        var btnClearCache = new PostBackButtonLink
        {
            InnerText = "Yes, Clear Cache"
        };

        var ctlConfirmation = InfoBox.Warning(
            new P("Are you sure you want to clear the cache for the feed ", new B(feedName), "?", new LiteralHtml("<br /><br />"), "This cannot be undone.")
        );

        var ctlError = new InfoBox
        {
            Visible = false,
            BoxType = InfoBoxType.Error,
            Controls =
            {
                new P("There were errors clearing the cache: ")
            }
        };

        // The error box's visibility doubles as the success flag: the modal closes only if the
        // catch block did not run.
        btnClearCache.ClickAsync = async () =>
        {
            try
            {
                // The using declaration disposes the feed object when the try block ends, whether
                // the await completes or throws.
                using var feed = Privobex.ProGet.Feeds.Feed.GetFeed(this.FeedId);
                await feed.ClearCacheAsync();
            }
            catch (Exception ex)
            {
                ctlError.Visible = true;
                ctlConfirmation.Visible = false;
                btnClearCache.Visible = false;
                // The message is appended after the "There were errors" paragraph, so the user
                // sees the reason beneath that heading.
                ctlError.Controls.Add(new P(ex.Message));
            }

            if (!ctlError.Visible)
                this.CloseModalWindow();
        };

        this.MainContent.AhAdd(
            ctlError,
            ctlConfirmation,
            new ActionButtonContainer(
                btnClearCache,
                new CloseModalButtonLink()
            )
        );
    }
}

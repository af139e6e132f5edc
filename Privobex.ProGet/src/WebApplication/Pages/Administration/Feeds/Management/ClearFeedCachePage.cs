/*
 * Shows a modal confirmation that clears the cache of one feed, chosen by the FeedId query-string
 * argument. CreateChildControls builds three things: a warning that names the feed, a hidden error
 * box and a postback button. Clicking the button opens the feed and awaits ClearCacheAsync. On
 * success the modal closes and refreshes its parent. If the call throws, the warning and button
 * are hidden and the exception message is shown, and the modal stays open.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Pages.Executions;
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[PageTitle("Clear Feed Cache")]
[CanonicalUrl("/administration/feeds/clear-cache")]
[SecuredTaskRequired(ProGetSecuredTask.FeedsManage)]
internal sealed class ClearFeedCachePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// Explicit interface implementation that exposes the query-string FeedId, so code working
    /// through IScopedByFeed sees this page as scoped to that feed.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// The feed id travels as the FeedId query argument. For example, BuildUrl(5) yields a link
    /// that binds FeedId back to 5 when the page loads.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ClearFeedCachePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        var btnClearCache = new PostBackButtonLink()
        {
            InnerText = "Yes, Clear Cache",
        };

        var feed = DB.Feeds_GetFeed(this.FeedId);

        var ctlConfirmation = InfoBox.Warning(
            new P(
                "Are you sure you want to clear the cache for the feed ",
                new B(feed.Feed_Name),
                "?",
                new LiteralHtml("<br /><br />"),
                "This cannot be undone."
            )
        );

        // Starts hidden with only a heading paragraph. The click handler reveals it and appends
        // the exception message below that heading.
        var ctlError = new InfoBox
        {
            BoxType = InfoBoxType.Error,
            Visible = false,
            Controls =
            {
                new P("There were errors clearing the cache: ")
            }
        };

        btnClearCache.ClickAsync = async () =>
        {
            try
            {
                // The using declaration disposes the feed object whether ClearCacheAsync completes
                // or throws.
                using var fd = Feed.GetFeed(this.FeedId);
                await fd.ClearCacheAsync();
            }
            catch (Exception ex)
            {
                // Hiding the confirmation and button leaves only the error and the close button
                // visible, so the failed attempt cannot be repeated from this view.
                ctlError.Visible = true;
                ctlConfirmation.Visible = false;
                btnClearCache.Visible = false;
                ctlError.Controls.Add(new P(ex.Message));
            }

            // The error box's visibility doubles as the success flag. It is still false only when
            // ClearCacheAsync finished without throwing, and only then does the modal close.
            if (!ctlError.Visible)
                this.CloseModalWindow(refreshParent: true);
        };

        // The error box is added first so it renders above the confirmation when it becomes
        // visible.
        this.MainContent.Add(
            ctlError,
            ctlConfirmation,
            new ActionButtonContainer(
                btnClearCache,
                new CloseModalButtonLink()
            )
        );
    }
}

/*
 * Renders a modal page that tells a user where to copy package files so they are imported into a
 * feed in bulk. It reads the feed row for the FeedId taken from the query string. When the feed
 * has a drop path, the page shows it in a console code block. Otherwise it shows a warning with a
 * link to the feed's properties page. A close button follows in both cases, and IScopedByFeed
 * exposes the same id as a nullable int.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Security;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Controls;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Packages
{
    [PageTitle("Bulk Package Import/File Copy")]
    [CanonicalUrl("/packages/add-package/bulk-import")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedPackages)]
    [ModalPage]
    internal sealed class BulkImportPage : ProGetSimplePageBase, IScopedByFeed
    {
        /// <summary>
        /// Bound from the query string; BuildUrl writes it under the same name, so the two stay in
        /// step.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Builds this page's URL with the feed id as its only argument; for example, feed 7
        /// becomes a FeedId argument of 7.
        /// </summary>
        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<BulkImportPage>(Arg(nameof(FeedId), feedId));
        }

        protected override void CreateChildControls()
        {
            // Reads the feed row straight from the database; DropPath_Text is the only column this
            // page uses.
            var feed = Feeds_GetFeed(this.FeedId, null);

            // A path that is empty or only whitespace counts as not configured and falls through
            // to the warning branch.
            if (!string.IsNullOrWhiteSpace(feed.DropPath_Text))
            {
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Info,
                        new P("Packages files copied to this drop path will be imported into this feed:")
                    ),
                    new ConsoleCode(feed.DropPath_Text)
                );
            }
            else
            {
                // Target _parent opens the link in the parent browsing context, so the
                // administration page loads behind the modal rather than inside it.
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Warning,
                        new P("There is no drop path configured for this feed."),
                        new P(new A("Go to the feed administration page")
                        {
                            Href = ManageFeedPropertiesPage.BuildUrl(this.FeedId),
                            Target = "_parent"
                        }, " to specify one.")
                        {
                            // Hides only the paragraph holding the link from users without
                            // ManageFeedSettings on this feed; the warning line itself still
                            // shows.
                            Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeedSettings, this.FeedId)
                        }
                    )
                );
            }
            // The close button is added whether or not a drop path exists.
            this.MainContent.Add(
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

/*
 * Renders a modal page showing where package files must be copied to be imported into an RPM feed
 * in bulk. It opens the feed with the FeedId from the query string. When a drop path is set, the
 * page shows it in a code element styled as console output. Otherwise it warns and links to the
 * feed properties page. A close button is added last.
 */
using Privobex.ProGet.Feeds.Rpm;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Rpm.Packages
{
    [PageTitle("Bulk Package Import/File Copy")]
    [CanonicalUrl("/rpm-packages/bulk-import")]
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
            // The feed object is disposable, so every control is built inside the using block, and
            // DropPath is read before the feed is disposed.
            using (var feed = RpmFeed.GetRpmFeed(this.FeedId))
            {
                // A drop path that is empty or only whitespace counts as not configured and leads
                // to the warning branch.
                if (!string.IsNullOrWhiteSpace(feed.DropPath))
                {
                    this.MainContent.Add(
                        new InfoBox(InfoBoxType.Info,
                            new P("Packages files copied to this drop path will be imported into this feed:")
                        ),
                        new Element("code", feed.DropPath) { Class = "console" }
                    );
                }
                else
                {
                    // Target _parent opens the administration page in the parent browsing context
                    // rather than inside the modal.
                    this.MainContent.Add(
                        new InfoBox(InfoBoxType.Warning,
                            new P("There is no drop path configured for this feed."),
                            new P(new A("Go to the feed administration page")
                            {
                                Href = ManageFeedPropertiesPage.BuildUrl(this.FeedId),
                                Target = "_parent"
                            }, " to specify one.")
                            {
                                // Hides only the paragraph with the link from users lacking
                                // ManageFeedSettings for this feed; the warning sentence stays
                                // visible.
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
}

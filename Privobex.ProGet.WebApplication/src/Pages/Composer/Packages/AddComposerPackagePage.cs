/*
 * Renders a modal chooser for adding a Composer package to a feed. It shows a short prompt, a pick
 * list of two upload routes and a close button. Each pick-list link carries the current FeedId
 * into the next page. The page requires the AddPackage task, and the explicit IScopedByFeed member
 * reports the query-string FeedId so that requirement applies to this feed.
 */
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Composer.Packages
{
    [PageTitle("Add Composer Package")]
    [CanonicalUrl("/composer-packages/add-package")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.AddPackage)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
    internal sealed class AddComposerPackagePage : ProGetSimplePage, Security.IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? Security.IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Builds this page's URL with the feed id as its only query-string argument, named after
        /// the FeedId property so it binds back on load.
        /// </summary>
        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddComposerPackagePage>(Arg(nameof(FeedId), feedId));

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new P("Select how you'd like to add a package to the local repository."),
                new PickList(
                    new PickListItem(UploadPackageUsingPgutilPage.BuildUrl(this.FeedId), "Upload Using pgutil", "Uploads a composer package using pgutil."),
                    new PickListItem(UploadComposerPackagePage.BuildUrl(this.FeedId), "Upload Package", "Uploads a composer package using your browser.")
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

/*
 * Shows a modal menu of the four ways to add a package to an RPM feed. Each entry links to another
 * modal page built with the same feed id, so whichever route the user picks stays on this feed.
 * The page needs the package-add permission, reads the feed id from the query string, and exposes
 * it through IScopedByFeed so the feed scoping can use it.
 */
using Privobex.ProGet.Data.Tables;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Rpm.Packages
{
    [PageTitle("Add Package")]
    [CanonicalUrl("/rpm-packages/add-package")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedPackageAdd)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    internal sealed class AddRpmPackagePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// Explicit interface member that turns the required int id into the nullable form
        /// IScopedByFeed expects; on this page it is never null.
        /// </summary>
        int? IScopedByFeed.FeedId => FeedId;

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new P("Select how you'd like to add a package to the local repository."),
                new PickList(
                    new PickListItem(
                        UploadRpmPackagePage.BuildUrl(this.FeedId), 
                        "Upload RPM Package", 
                        "Uploads a package file using your browser."
                    ),
                    new PickListItem(
                        PushViaCurlPage.BuildUrl(this.FeedId),
                        "Push via cURL",
                        "Upload a package file using curl or an equivalent tool."
                    ),
                    new PickListItem(
                        ImportFromPathPage.BuildUrl(this.FeedId),
                        "Bulk Package Import/File Copy",
                        "Import multiple existing packages at once from a folder on the server or network share."
                    ),
                    new PickListItem(
                        ImportRepositoryPage.BuildUrl(this.FeedId),
                        "Import Repository (experimental)",
                        "Import all packages from an external RPM repository."
                    )
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
        /// <summary>
        /// Builds this page's URL with the feed id as its only query argument, matched to the
        /// FeedId property by name.
        /// </summary>
        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddRpmPackagePage>(
            Arg(nameof(FeedId), feedId)
        );
    }
}

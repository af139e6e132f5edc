/*
 * Renders a modal chooser for adding a Conda package. The user can upload a package from the
 * browser or view instructions for pushing one with cURL, and FeedId is passed to each target
 * page. The page requires the AddPackage task, scoped to the query-string FeedId through
 * IScopedByFeed.
 */
using Privobex.ProGet.Feeds.Conda;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Conda.Packages
{
    [PageTitle("Add Conda Package")]
    [CanonicalUrl("/packages/add-conda-package")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.AddPackage)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
    internal sealed class AddCondaPackagePage : ProGetSimplePage, Security.IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? Security.IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddCondaPackagePage>(Arg(nameof(FeedId), feedId));

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new P("Select how you'd like to add a package to the local repository."),
                new PickList(
                    new PickListItem(UploadCondaPackagePage.BuildUrl(this.FeedId), "Upload Conda Package", "Uploads a Conda package using your browser."),
                    new PickListItem(PushViaCurlPage.BuildUrl(this.FeedId), "Push via cURL (command line)", "")
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

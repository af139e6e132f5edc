/*
 * Modal page, open only to users who may manage feeds, that offers two ways to add a package to an
 * APK feed: uploading a file in the browser, or a page showing a cURL push command. The feed id
 * arrives on the query string and is exposed through IScopedByFeed. Each choice's BuildUrl
 * receives that id.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Apk;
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

namespace Privobex.ProGet.WebApplication.Pages.Apk.Packages
{
    [PageTitle("Add APK Package")]
    [CanonicalUrl("/apk-packages/add-package")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedManage)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
    internal sealed class AddApkPackagePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Builds this page's URL by putting feedId on the query string under the FeedId property
        /// name, which is the name its QueryStringArgument binding uses.
        /// </summary>
        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<AddApkPackagePage>(
                Arg(nameof(FeedId), feedId)
            );
        }

        protected override void CreateChildControls()
        {
            // Both pick-list targets get the current FeedId, so the next page works on the same
            // feed. The cURL item has an empty description.
            this.MainContent.Add(
                new P("Select how you'd like to add a package to the local repository."),
                new PickList(
                    new PickListItem(
                        UploadApkPackagePage.BuildUrl(FeedId),
                        "Upload APK Package",
                        "Uploads a .apk package using your browser."
                    ),
                    new PickListItem(
                        PushViaCurlPage.BuildUrl(FeedId),
                        "Push via cURL (script or command line)",
                        ""
                    )
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}

/*
 * Shows a modal with the curl command that pushes a package to an APK feed. The feed is loaded by
 * its FeedId query argument, with a 404 when none is found. The feed is used only to read its
 * ProGetBaseUrl, which is placed into the command. The user, password and file path stay as
 * literal angle-bracket placeholders. The page has no postback handler, and its only button closes
 * the modal.
 */
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Apk.Packages
{
    [ModalPage, CanonicalUrl("/apk-packages/push-curl"), PageTitle("Push Package Using cURL")]
    [SecuredTaskRequired(ProGetSecuredTask.APIKeyUser)]
    internal sealed class PushViaCurlPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int? feedId = null)
        {
            return HttpArgumentProvider.BuildUrl<PushViaCurlPage>(Arg("FeedId", feedId));
        }

        protected override void CreateChildControls()
        {
            // The feed is disposed when rendering finishes, since only its base URL is needed.
            using var feed = ApkFeed.GetApkFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Info,
                    new P("To push or upload a package with curl, use the following command:")
                ),
                new Element("code")
                {
                    Class = "console",
                    InnerText = $"curl {feed.ProGetBaseUrl} --user <user>:<password> --upload-file <file-path>"
                },
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

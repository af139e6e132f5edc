/*
 * Modal page, open only to feed managers, that shows the curl command for pushing a package file
 * to an APK feed. CreateChildControls loads the feed named by the query-string FeedId and answers
 * 404 when GetApkFeed returns null. Otherwise it builds the command from the feed's ProGetBaseUrl,
 * with placeholders for the credentials and the file path.
 */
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
    [CanonicalUrl("/apk-packages/push-curl")]
    [PageTitle("Push Package Using cURL")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.FeedManage)]
    internal sealed class PushViaCurlPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// feedId defaults to null here. The caller in AddApkPackagePage always passes its own
        /// FeedId.
        /// </summary>
        public static string BuildUrl(int? feedId = null)
        {
            return HttpArgumentProvider.BuildUrl<PushViaCurlPage>(
                Arg(nameof(FeedId), feedId)
            );
        }

        protected override void CreateChildControls()
        {
            // The null-coalescing throw stops rendering with a 404 before any content is added.
            // The feed object is disposed when the method ends.
            using var feed = ApkFeed.GetApkFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

            // Only the base URL comes from the feed. The user, password and file path are
            // placeholders for the reader to replace.
            this.MainContent.Add(
                new InfoBox(new P("To push or upload a package with curl, use the following command:")),
                new Element("code")
                {
                    Class = "console",
                    InnerText = $"curl {feed.ProGetBaseUrl} --user <user>:<password> --upload-file <file-path>"
                },
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}

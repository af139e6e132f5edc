/*
 * Renders a modal with a ready-made cURL command for pushing a package to this Conda feed. The
 * command is built from the feed's ProGet base URL, with credentials and file path left as
 * placeholders. The page requires AddPackage, scoped to FeedId.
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
    [ModalPage]
    [CanonicalUrl("/conda-packages/push-curl")]
    [PageTitle("Push Package Using cURL")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.AddPackage)]
    internal sealed class PushViaCurlPage : ProGetSimplePage, Security.IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? Security.IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// feedId is nullable here and defaults to null, although the FeedId property it fills is a
        /// non-nullable int.
        /// </summary>
        public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl<PushViaCurlPage>(Arg(nameof(FeedId), feedId));

        protected override void CreateChildControls()
        {
            using var feed = CondaFeed.GetCondaFeed(this.FeedId);

            this.MainContent.Add(
                new InfoBox(
                    new P("To push or upload a package with curl, use the following command:")
                ),
                new Element("code")
                {
                    Class = "console",
                    InnerText = "curl " + feed.ProGetBaseUrl.TrimEnd('/') + " --user <user>:<password> --upload-file <file-path>"
                },
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

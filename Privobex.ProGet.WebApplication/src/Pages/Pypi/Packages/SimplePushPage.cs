/*
 * Shows a modal with instructions for publishing a PyPI package to a feed over HTTP using cURL,
 * built from the feed's ProGetBaseUrl. It changes nothing and offers only a close button.
 */
using Privobex.Data;
using Privobex.Documentation;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Pypi.Packages
{
    [CanonicalUrl("/pypi-packages/add-package/curl")]
    [ModalPage]
    [PageTitle("Publish with cURL")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedFeedPublish)]
    internal sealed class SimplePushPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl<SimplePushPage>(SimplePageBase.Arg(nameof(FeedId), feedId));

        protected override void CreateChildControls()
        {
            // The feed is held only while the two text blocks are built, and it is disposed when
            // the using block ends.
            using (var feed = PypiFeed.GetPypiFeed(this.FeedId))
            {
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Information, new SimpleHtml.P("You can publish a PyPI distribution package to " + feed.ProGetBaseUrl + "upload using cURL or any other tool used to make an HTTP PUT or POST request. To push or upload a package using cURL, use the following command:")),
                    new Element("code") { Class = "console", InnerText = "curl " + feed.ProGetBaseUrl + "upload/<packageName-version.tar.gz> --user <user>:<password> --upload-file <packageName-version.tar.gz>" },
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
            }
        }
    }
}

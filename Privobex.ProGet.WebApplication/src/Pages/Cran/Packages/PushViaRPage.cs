/*
 * Shows, in a modal, an R command that uploads a source package to a CRAN feed over HTTP with
 * httr, filled in with the feed's base URL. The page has no form, only a close button. The feed is
 * loaded only to read that URL, and a missing feed gives a 404.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Web;

namespace Privobex.ProGet.WebApplication.Pages.Cran.Packages
{
    [ModalPage]
    [CanonicalUrl("/cran-packages/push-r")]
    [PageTitle("Push Package Using R")]
    [SecuredTaskRequired(ProGetSecuredTask.Promote)]
    internal sealed class PushViaRPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl<PushViaRPage>(Arg(nameof(FeedId), feedId));

        protected override void CreateChildControls()
        {
            using var feed = CranFeed.GetCranFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

            AhControls.Add(
                this.MainContent,
                new InfoBox(
                    InfoBoxType.Information,
                    new P("To push or upload a package with R using the httr library, use the following command:")
                ),
                new Element("code")
                {
                    Class = "console",
                    InnerHtml = "<pre>httr::POST(\"" + HttpUtility.HtmlEncode(feed.ProGetBaseUrl) + "\",\n    httr::authenticate(\"&lt;user&gt;\", \"&lt;password&gt;\"),\n    body = httr::upload_file(\"&lt;file-path&gt;\")\n)</pre>"
                },
                new P("Note that at this time only source packages may be added using this API."),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}

/*
 * Shows the cURL command for uploading a package to a universal feed, inside a modal. The page
 * needs the UniversalPublish task and is scoped to the feed named by the FeedId query argument. It
 * builds the command's upload URL from that feed's base URL.
 */
using System;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Universal.Packages;

[ModalPage]
[CanonicalUrl("/universal-packages/push-curl")]
[SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.UniversalPublish)]
internal sealed class PushViaCurlPage : ProGetSimplePage, IScopedByFeed
{
    [Privobex.Web.HttpArgs.QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// feedId is optional; a null value is still passed as the FeedId argument.
    /// </summary>
    public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl<PushViaCurlPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        using var feed = Privobex.ProGet.Feeds.Universal.UPackFeed.GetUniversalFeed(this.FeedId)!;
        this.Title = "Push Package Using cURL";

        AhControls.Add(
            this.MainContent, 
            new InfoBox(InfoBoxType.Primary, new P("To push or upload a package from the cURL executable, use the following command:")),
            new Element("code")
            {
                InnerText = "curl " + feed.ProGetBaseUrl.TrimEnd('/') + "/upload --user <user>:<password> --upload-file <file-path>",
                Class = "console",
            },

            new ActionButtonContainer(new CloseModalButtonLink { InnerText = "Close" })
        );
    }
}

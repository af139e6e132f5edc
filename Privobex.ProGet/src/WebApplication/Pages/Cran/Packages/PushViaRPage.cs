/*
 * Shows, in a modal, an httr POST command that pushes a package file to the feed's base URL, with
 * placeholder credentials and file path. The feed is loaded only to read that URL, and an unknown
 * id ends the request with a 404 before any content is added.
 */
using System.Web;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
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

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Cran.Packages;

[ModalPage]
[CanonicalUrl("/cran-packages/push-r")]
[PageTitle("Push Package Using R")]
[SecuredTaskRequired(ProGetSecuredTask.PublishPackages)]
internal sealed class PushViaRPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public required int FeedId { get; init; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Unlike the BuildUrl methods of the sibling pages, this one takes a nullable id that defaults
    /// to null.
    /// </summary>
    public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl<PushViaRPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        using var feed = CranFeed.GetCranFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

        // The base URL is HTML-encoded because it goes into raw InnerHtml, and the angle-bracket
        // placeholders are written as entities so the browser displays them as text.
        this.MainContent.AhAdd(
           new InfoBox(InfoBoxType.Information, new P("To push or upload a package with R using the httr library, use the following command:")),
           new Element("code") { Class = "console", InnerHtml = $"<pre>httr::POST(\"{HttpUtility.HtmlEncode(feed.ProGetBaseUrl)}\",\n    httr::authenticate(\"&lt;user&gt;\", \"&lt;password&gt;\"),\n    body = httr::upload_file(\"&lt;file-path&gt;\")\n)</pre>" },
           new P("Note that at this time only source packages may be added using this API."),
           new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

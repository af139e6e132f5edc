/*
 * Shows a modal containing the upack.exe command that pushes a package file to the feed named by
 * FeedId. The command is built from the feed's base URL, and the modal has only the command text
 * and a Close button.
 */
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Universal.Packages;

[ModalPage]
[CanonicalUrl("/universal-packages/push")]
[SecuredTaskRequired(ProGetSecuredTask.UploadPackage)]
internal sealed class PushViaProGetExePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// feedId may be null, and the null argument is still passed to the URL builder.
    /// </summary>
    public static string BuildUrl(int? feedId = null) => HttpArgumentProvider.BuildUrl<PushViaProGetExePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // The feed is loaded only to read its base URL and is disposed when the method ends.
        using var feed = UPackFeed.GetUniversalFeed(this.FeedId);

        this.Title = "Push Packages Using upack.exe";

        this.MainContent.Add(
            new InfoBox(
                new P("To push or upload a package from the upack.exe executable, use the following command:")
            ),
            new Element("code")
            {
                Class = "console",
                InnerText = $"upack.exe push {feed.ProGetBaseUrl.TrimEnd('/')} <filename>.upack --user=<user>:<password>"
            },
            new ActionButtonContainer(
                new CloseModalButtonLink
                {
                    InnerText = "Close"
                }
            )
        );
    }
}

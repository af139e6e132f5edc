/*
 * Shows a ready-to-copy PowerShell command that posts a VSIX file to a feed's endpoint with a
 * Basic authorization header. The feed is loaded from the query-string id only to read its base
 * URL, and it is disposed when CreateChildControls returns.
 */
using Privobex.ProGet.Feeds.Vsix;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Vsix.Packages;

[ModalPage]
[PageTitle("Push VSIX Package via PowerShell")]
[CanonicalUrl("/vsix-packages/add-package/powershell")]
[SecuredTaskRequired(ProGetSecuredTask.AddPackage)]
internal sealed class PushViaPowerShellPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<PushViaPowerShellPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        using var feed = VsixFeed.GetVsixFeed(this.FeedId);

        // The trailing slash is trimmed from the base URL, and the doubled braces in the
        // interpolated string yield the literal braces of the PowerShell hashtable; file path,
        // user and password stay as placeholders for the user to fill in.
        this.MainContent.Add(
            InfoBox.Info("Visual Studio Extensions may be uploaded by using PowerShell:"),
            new Element("code", $"Invoke-RestMethod -Uri {feed.ProGetBaseUrl.TrimEnd('/')} -Method Post -InFile <file-path> -Headers @{{\"AUTHORIZATION\"=\"Basic \" + [System.Convert]::ToBase64String([System.Text.Encoding]::UTF8.GetBytes(\"<user>: <password>\"))}}")
            {
                Class = "console"
            },
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

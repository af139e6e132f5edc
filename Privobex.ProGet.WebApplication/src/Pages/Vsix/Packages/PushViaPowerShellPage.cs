using System.Text;
using Privobex.ProGet.Feeds.Vsix;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using static Privobex.Web.PageFree.SimplePageBase;

namespace Privobex.ProGet.WebApplication.Pages.Vsix.Packages;

[PageTitle("Push VSIX Package via PowerShell")]
[CanonicalUrl("/vsix-packages/add-package/powershell")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[ModalPage]
internal sealed class PushViaPowerShellPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<PushViaPowerShellPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // The using declaration disposes the feed when the method returns. By then the URL has
        // already been copied into the command text.
        using var feed = VsixFeed.GetVsixFeed(this.FeedId);

        this.MainContent.Add(
            InfoBox.Info("Visual Studio Extensions may be uploaded by using PowerShell:"),
            new Element(
                "code",
                "Invoke-RestMethod -Uri "
                + feed.ProGetBaseUrl.TrimEnd('/') 
                + " -Method Post -InFile <file-path> -Headers @{\"AUTHORIZATION\"=\"Basic \" + [System.Convert]::ToBase64String([System.Text.Encoding]::UTF8.GetBytes(\"<user>: <password>\"))}"
            )
            {
                Class = "console"
            },
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

/*
 * Modal page that shows how to upload a .deb file to a feed over HTTP. It builds the upload
 * endpoint from the SDK base URL and the feed's name, then shows curl, wget and PowerShell
 * examples against that endpoint. The feed is looked up by the query-string id only to read its
 * name, and it is disposed when CreateChildControls returns.
 */
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Debian.Packages;

[PageTitle("Debian Simple REST API")]
[CanonicalUrl("/debian-packages/add-package/simple-rest-api")]
[SecuredTaskRequired(ProGetSecuredTask.AddPackages)]
[ModalPage]
internal sealed class DebianSimpleRestApiPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<DebianSimpleRestApiPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        using var feed = DebianFeed.GetDebianFeed(this.FeedId)!;
        var path = Privobex.SDK.BaseUrl.TrimEnd('/') + $"/debian-packages/upload/{Uri.EscapeDataString(feed.FeedName)}/main/my-package.deb";

        this.MainContent.Add(
            InfoBox.Info(
                new P("To upload a Debian package to this feed, send a POST or PUT request to ", new Element("code", $"{Privobex.SDK.BaseUrl.TrimEnd('/')}/debian-packages/upload/{Uri.EscapeDataString(feed.FeedName)}/<component-name>/<filename>.deb"), ". For example:")
            ),
            new P("curl:"),
            new Element("code") { InnerText = $"curl {path} --user <user>:<password> --upload-file my-package.deb", Class = "console" },
            new P("wget:"),
            new Element("code") { InnerText = $"wget {path} --http-user <user> --http-password <password> --method POST --body-file my-package.deb", Class = "console" },
            new P("PowerShell:"),
            new Element("code") { InnerText = $"Invoke-WebRequest {path} -Credential [System.Net.NetworkCredential]::new('<user>', '<password>') -Method PUT -InFile my-package.deb", Class = "console" },
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

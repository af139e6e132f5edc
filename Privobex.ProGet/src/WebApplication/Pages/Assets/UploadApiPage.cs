/*
 * Renders a modal help page that shows how to upload a file to one asset feed over HTTP. It offers
 * a link to an external upload script and a ready-made curl command aimed at the feed's content
 * URL. The feed id and an optional folder path come from the query string, and BuildUrl produces
 * that query string for callers. The folder is joined with an asset-name placeholder so the
 * command points at a file inside that folder.
 */
using Privobex.ProGet.Feeds.Assets;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Assets;

[PageTitle("Upload Assets with API")]
[ModalPage(MinimumHeight = 400, MinimumWidth = 640)]
[CanonicalUrl("/asset-properties/upload-using-api")]
[SecuredTaskRequired(ProGetSecuredTask.ManageAssetContent)]
internal sealed class UploadApiPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument] public int FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)] public string? Path { get; set; }

    /// <summary>
    /// Exposes the required query-string id as the nullable feed scope, so it is always set for
    /// this page.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string path) => BuildUrl<UploadApiPage>(Arg(nameof(FeedId), feedId), Arg(nameof(Path), path));

    protected override void CreateChildControls()
    {
        // The feed is disposed when the method ends; it is only needed here for its base URL.
        using var feed = AssetFeed.GetAssetFeed(this.FeedId);

        // Leading and trailing slashes are stripped so the command never contains a doubled slash.
        // For example, "/docs/" becomes "docs" and the command ends in
        // "/content/docs/<asset-name>", while no path gives "/content/<asset-name>".
        var path = (Path ?? string.Empty).Trim('/');
        var addPath = "<asset-name>";
        if (!string.IsNullOrEmpty(path))
        {
            addPath = '/' + addPath;
        }

        // The base URL has its trailing slash trimmed before "/content/" is appended, for the same
        // reason.
        AhControls.Add(
            this.MainContent,
            new InfoBox(
                new P(
                    "To upload using a PowerShell script, visit the following GitHub Gist: ",
                    new A("https://gist.github.com/privobex-builds/cbee07725b3e227b0b566d028d4d3d07", "https://gist.github.com/privobex-builds/cbee07725b3e227b0b566d028d4d3d07")
                    {
                        Target = "_blank"
                    }
                ),
                new P("To push or upload a file from the cURL executable, use the following command:")
            ),
            new Element("code")
            {
                Class = "console",
                InnerText = $"curl {feed.ProGetBaseUrl.TrimEnd('/')}/content/{path}{addPath} --user <user>:<password> --upload-file <file-path>"
            },
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

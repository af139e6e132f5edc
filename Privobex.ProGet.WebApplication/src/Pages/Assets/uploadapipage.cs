/*
 * Shows a modal with instructions for uploading assets from scripts, including a cURL command
 * built for the current feed and an optional folder path. The path is normalized so the command
 * has exactly one slash between the content URL, the folder and the asset-name placeholder. The
 * page only displays text: it reads the feed for its base URL and saves nothing.
 */
using System;
using System.Linq;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    [PageTitle("Upload Assets with API")]
    [ModalPage(MinimumHeight = 400, MinimumWidth = 640)]
    [CanonicalUrl("/asset-properties/upload-using-api")]
    [SecuredTaskRequired(ProGetSecuredTask.UploadPackages)]
    internal sealed class UploadApiPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)] 
        public string Path { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string path)
        {
            return HttpArgumentProvider.BuildUrl<UploadApiPage>
            (
                Arg(nameof(FeedId), feedId),
                Arg(nameof(Path), path)
            );
        }

        protected override void CreateChildControls()
        {
            // The feed is disposed when the method returns, and only its base URL is used.
            using var feed = AssetFeed.GetAssetFeed(this.FeedId);
            // Leading and trailing slashes are stripped, so "/docs/" and "docs" both become
            // "docs"; a null path becomes empty.
            string pathBase = (this.Path ?? string.Empty).Trim('/');
            string slugAssetName = "<asset-name>";

            // Only a non-empty folder needs a separator before the asset-name placeholder.
            if (!string.IsNullOrEmpty(pathBase))
            {
                slugAssetName = "/" + slugAssetName;
            }

            // A trailing slash on the base URL is removed to avoid a double slash. With path
            // "docs" the URL ends in /content/docs/<asset-name>, and with no path it ends in
            // /content/<asset-name>.
            string curlCommand = $"curl {feed.ProGetBaseUrl.TrimEnd('/')}/content/{pathBase}{slugAssetName} --user <user>:<password> --upload-file <file-path>";

            this.MainContent.Add
            (
                new InfoBox(
                    new P("To upload using a PowerShell script, visit the following GitHub Gist: ", new Web.Controls.SimpleHtml.A("https://scripts.example/upload-assets.ps1", "https://scripts.example/upload-assets.ps1") { Target = "_blank" }),
                    new P("To push or upload a file from the cURL executable, use the following command:")
                ),
                new Element("code")
                {
                    Class = "console",
                    InnerText = curlCommand
                },
                new ActionButtonContainer
                (
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

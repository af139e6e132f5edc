/*
 * Shows a modal that moves a file or folder of an asset feed to a new directory.
 * CreateChildControlsAsync resolves the feed, throwing a 404 if it is missing, and loads the item
 * at Path, rendering nothing if that item is absent. The move button calls MoveItemAsync with the
 * typed destination. On success the modal opens the browse page for a folder or the view page for
 * a file. An AssetAlreadyExistsException instead shows an inline warning and keeps the form open.
 */
using Privobex.IO;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.RenderingEngine.PathNodes;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    [CanonicalUrl("/asset-properties/move-asset")]
    [SecuredTaskRequired(ProGetSecuredTask.AssetsEdit)]
    [ModalPage(Height = 250)]
    [PageTitle("Move Item")]
    internal sealed class MoveAssetPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string Path { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string path) => HttpArgumentProvider.BuildUrl<MoveAssetPage>
        (
            Arg("FeedId", feedId),
            Arg("Path", path)
        );

        protected override async Task CreateChildControlsAsync()
        {
            // The feed is not disposed here, and the click handler reuses this same instance
            // through the closure.
            var feed = AssetFeed.GetAssetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");
            var item = await feed.GetItemAsync(this.Path);
            if (item == null)
                return;

            this.Title = "Move " + item.Name;

            // The placeholder suggests the item's current directory. Trimming trailing slashes and
            // appending one gives exactly one, so "docs/img/logo.png" shows "docs/img/".
            var txtDestinationPath = new AhTextInput { Required = true, Placeholder = PathEx.GetDirectoryName(item.FullName).TrimEnd('/') + "/" };
            // The warning stays hidden unless a move attempt throws AssetAlreadyExistsException.
            var divOverwriteError = new Div(new InfoBlock(InfoBlockType.Warning, "Asset item already exists at this location.") { Solid = false }) { Visible = false };

            var button = new PostBackButtonLink("Move " + (item.IsDirectory ? "Folder" : "File"), async () =>
            {
                try
                {
                    // The path returned by MoveItemAsync, not the raw text, builds the next URL,
                    // so it points to where the item was actually stored.
                    var normalizedPath = await feed.MoveItemAsync(item, txtDestinationPath.Value, false);
                    // Folders and files go to different pages, so IsDirectory picks
                    // BrowseAssetsPage or ViewAssetPage.
                    this.CloseModalWindow(item.IsDirectory ? BrowseAssetsPage.BuildUrl(feed.FeedName, normalizedPath, false) : ViewAssetPage.BuildUrl(feed.FeedName, normalizedPath));
                }
                catch (AssetAlreadyExistsException)
                {
                    // Only this exception is caught. Showing the warning and not closing lets the
                    // user enter another directory and try again.
                    divOverwriteError.Visible = true;
                }
            });

            this.MainContent.Add(
                new SlimFormField("Source " + (item.IsDirectory ? "Folder" : "File") + ": ", item.FullName),
                new SlimFormField("New Directory: ", txtDestinationPath, divOverwriteError),
                new ActionButtonContainer(
                    button,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

/*
 * Shows a modal that moves one asset file or folder of a feed into another directory. The feed
 * comes from FeedId and the item from Path. The form takes a destination directory and, on submit,
 * asks the feed to move the item. Success redirects to the folder browser or file viewer at the
 * returned path; a name clash keeps the modal open with an inline error.
 */
using System.Threading.Tasks;
using Privobex.IO;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Assets;

[PageTitle("Move Item")]
[ModalPage(Height = 250)]
[CanonicalUrl("/asset-properties/move-asset")]
[SecuredTaskRequired(ProGetSecuredTask.AddFeedItem)]
internal sealed class MoveAssetPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string? Path { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string? path) => HttpArgumentProvider.BuildUrl<MoveAssetPage>(
        Arg(nameof(FeedId), feedId),
        Arg(nameof(Path), path)
    );

    protected override async Task CreateChildControlsAsync()
    {
        // An unknown feed id becomes a 404, but a path that resolves to no asset item just returns
        // and leaves the modal body empty.
        var feed = AssetFeed.GetAssetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");
        if (await feed.GetItemAsync(this.Path!) is not AssetItem item)
            return;

        this.Title = "Move " + item.Name;

        // Suggests the item's current directory with exactly one trailing slash, e.g. "docs/a" or
        // "docs/a/" both become "docs/a/".
        var txtDestinationPath = new AhTextInput
        {
            Required = true,
            Placeholder = PathEx.GetDirectoryName(item.FullName).TrimEnd('/') + "/"
        };

        var divOverwriteError = new Div(new InfoBlock(InfoBlockType.Error, "Asset item already exists at this location.") { Solid = false }) { Visible = false };
        var btnUpload = new PostBackButtonLink("Move " + (item.IsDirectory ? "Folder" : "File"), async () =>
        {
            try
            {
                // A clash at the destination surfaces as AssetAlreadyExistsException, which only
                // reveals the hidden error block; any other exception is not caught here. The
                // returned path is the item's new location and drives the redirect.
                var result = await feed.MoveItemAsync(item, txtDestinationPath.Value!, false);
                this.CloseModalWindow(item.IsDirectory ? BrowseAssetsPage.BuildUrl(feed.FeedName, result) : ViewAssetPage.BuildUrl(feed.FeedName, result));
            }
            catch (AssetAlreadyExistsException)
            {
                divOverwriteError.Visible = true;
            }
        });

        this.MainContent.Add(
            new SlimFormField("Source " + (item.IsDirectory ? "Folder" : "File") + ": ", item.FullName),
            new SlimFormField("New Directory: ", txtDestinationPath, divOverwriteError),
            new ActionButtonContainer(
                btnUpload,
                new CloseModalButtonLink()
            )
        );
    }
}

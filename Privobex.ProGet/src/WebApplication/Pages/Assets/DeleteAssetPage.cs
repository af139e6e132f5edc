/*
 * Shows a modal confirmation for deleting one asset file from a feed, and deletes the file when
 * the red button is posted back. CreateChildControlsAsync looks up the item named by Path in the
 * feed named by FeedId. An unknown feed gives a 404. A missing item, or one that is a directory,
 * leaves the page with no content. The delete handler opens the feed again, deletes the file and
 * closes the modal.
 */
using System.Threading.Tasks;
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

[CanonicalUrl("/asset-properties/delete-file")]
[ModalPage(MinimumHeight = 300, MinimumWidth = 640)]
[SecuredTaskRequired(ProGetSecuredTask.AssetDelete)]
internal sealed class DeleteAssetPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string Path { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string path) => BuildUrl<DeleteAssetPage>(Arg(nameof(FeedId), feedId), Arg(nameof(Path), path));

    protected override async Task CreateChildControlsAsync()
    {
        AssetItem asset;
        // The feed is disposed as soon as the item is read, and only the AssetItem is kept for the
        // title and warning text.
        using (var feed = AssetFeed.GetAssetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found."))
        {
            asset = await feed.GetItemAsync(this.Path);
            if (asset == null || asset.IsDirectory)
                return;
        }

        this.Title = "Delete " + asset.Name;

        var btnDelete = new PostBackButtonLink
        {
            InnerText = "Delete File",
            ClickAsync = async () =>
            {
                // The feed used for the lookup is already disposed by this point, so the handler
                // opens its own instance for the delete.
                using (var feed = AssetFeed.GetAssetFeed(this.FeedId))
                    await feed.DeleteFileAsync(this.Path, false);

                this.CloseModalWindow(true);
            }
        };
        btnDelete.Classes.Add("button");
        btnDelete.Classes.Add("solid");
        btnDelete.Classes.Add("red");

        this.MainContent.AhControls().Add(
            InfoBox.Warning(
                new P("Are you sure you want to permanently delete ", new B(asset.Name), "?")
            ),
            new ActionButtonContainer(
                btnDelete,
                new CloseModalButtonLink()
            )
        );
    }
}

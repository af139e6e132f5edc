/*
 * Shows a modal confirmation for deleting a subdirectory of an asset feed, and deletes it on
 * postback. The lookup works like the file delete page with the test reversed: the item at Path
 * must exist and be a directory, otherwise the page returns with no content. An unknown FeedId
 * gives a 404. The click handler opens a fresh feed, deletes the directory and closes the modal.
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

[CanonicalUrl("/asset-properties/delete-dir")]
[ModalPage(MinimumHeight = 300, MinimumWidth = 640)]
[SecuredTaskRequired(ProGetSecuredTask.AssetDelete)]
internal sealed class DeleteDirectoryPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string Path { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string path) => BuildUrl<DeleteDirectoryPage>(Arg(nameof(FeedId), feedId), Arg(nameof(Path), path));

    protected override async Task CreateChildControlsAsync()
    {
        AssetItem asset;
        using (var feed = AssetFeed.GetAssetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found."))
        {
            asset = await feed.GetItemAsync(this.Path);
            // A file at Path, or no item at all, stops here before the warning and button are
            // added, so nothing can be posted back to delete.
            if (asset == null || !asset.IsDirectory)
                return;
        }

        this.Title = "Delete " + asset.Name;

        var btnDelete = new PostBackButtonLink
        {
            InnerText = "Delete Subdirectory",
            ClickAsync = async () =>
            {
                // A separate feed instance is needed because the one used for the lookup was
                // disposed at the end of its using block.
                using (var feed = AssetFeed.GetAssetFeed(this.FeedId))
                    await feed.DeleteDirectoryAsync(this.Path, true);

                this.CloseModalWindow(true);
            }
        };
        btnDelete.Classes.Add("button");
        btnDelete.Classes.Add("solid");
        btnDelete.Classes.Add("red");

        this.MainContent.AhControls().Add(
            InfoBox.Warning(
                new P("Are you sure you want to permanently delete ", new B(asset.Name), " and all of its contents?")
            ),
            new ActionButtonContainer(
                btnDelete,
                new CloseModalButtonLink()
            )
        );
    }
}

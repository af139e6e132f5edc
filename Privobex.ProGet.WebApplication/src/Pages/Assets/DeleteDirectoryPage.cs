/*
 * Shows a modal asking the user to confirm deleting one directory of an asset feed, and deletes it
 * when they confirm. CreateChildControlsAsync resolves the feed from FeedId, throwing a 404 if it
 * is missing. It then loads the item at Path and renders nothing if that item is absent or is not
 * a directory. The delete button's handler opens the feed again by FeedId, runs the delete and
 * closes the modal.
 */
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.RenderingEngine;
using Privobex.Web.RenderingEngine.PathNodes;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    [CanonicalUrl("/asset-properties/delete-dir")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 300)]
    [SecuredTaskRequired(ProGetSecuredTask.AssetsDelete)]
    internal sealed class DeleteDirectoryPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string Path { get; set; }

        /// <summary>
        /// This explicit interface member hands the int FeedId to IScopedByFeed as a nullable
        /// value.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string path) => HttpArgumentProvider.BuildUrl<DeleteDirectoryPage>
        (
            Arg("FeedId", feedId),
            Arg("Path", path)
        );

        protected override async Task CreateChildControlsAsync()
        {
            AssetItem? item;

            // The using block disposes this feed instance before any postback, so the click
            // handler below has to open its own.
            using (var feed = AssetFeed.GetAssetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found."))
            {
                item = await feed.GetItemAsync(this.Path);
                if (item == null || !item.IsDirectory)
                {
                    // Returning here leaves the modal empty, with no title or buttons.
                    return;
                }
            }

            this.Title = "Delete " + item.Name;

            var button = new PostBackButtonLink
            {
                InnerText = "Delete Subdirectory",
                ClickAsync = async () =>
                {
                    // A new feed instance is opened per click, because the one used for rendering
                    // has already been disposed.
                    using (var feed = AssetFeed.GetAssetFeed(this.FeedId)!)
                    {
                        await feed.DeleteDirectoryAsync(this.Path, true);
                    }
                    // The modal only closes after the awaited delete has finished.
                    this.CloseModalWindow(true);
                }
            };
            button.Classes.Add("button");
            button.Classes.Add("solid");
            button.Classes.Add("red");

            // The warning and the buttons are added only after the item has been confirmed to be a
            // directory.
            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Are you sure you want to permanently delete ", new B(item.Name), " and all of its contents?")
                ),
                new ActionButtonContainer(
                    button,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

/*
 * Shows a modal that confirms and performs the deletion of one file in an asset feed. The item is
 * looked up first to check that it exists and is not a directory and to show its name. Confirming
 * opens the feed again, deletes the file at Path, and closes the modal.
 */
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

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    [CanonicalUrl("/asset-properties/delete-file")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 300)]
    [SecuredTaskRequired(ProGetSecuredTask.Delete)]
    internal sealed class DeleteAssetPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        [QueryStringArgument]
        public string Path { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string path) => HttpArgumentProvider.BuildUrl<DeleteAssetPage>(Arg(nameof(FeedId), feedId), Arg(nameof(Path), path));

        protected override async Task CreateChildControlsAsync()
        {
            AssetItem item;
            // The feed is disposed right after the lookup; the delete handler opens its own feed
            // when the postback runs.
            using (var feed = AssetFeed.GetAssetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found."))
            {
                item = await feed.GetItemAsync(this.Path);
            }

            // A missing item or a directory returns with no content, so the modal offers no delete
            // button; directories are removed through DeleteDirectoryPage.
            if (item == null || item.IsDirectory)
                return;

            this.Title = "Delete " + item.Name;

            var btnDelete = new PostBackButtonLink()
            {
                InnerText = "Delete File",
                ClickAsync = async () =>
                {
                    using (var feed = AssetFeed.GetAssetFeed(this.FeedId))
                    {
                        // Deletes by this.Path from the query string rather than through the item
                        // looked up above.
                        await feed.DeleteFileAsync(this.Path, recreate: false);
                    }
                    this.CloseModalWindow(true);
                }
            };
            // These three classes style the link as a solid red button to mark the action as
            // destructive.
            btnDelete.Classes.Add("button");
            btnDelete.Classes.Add("solid");
            btnDelete.Classes.Add("red");

            this.MainContent.Add(
                InfoBox.Warning(new P("Are you sure you want to permanently delete ", new B(item.Name), "?")),
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

/*
 * Shows a modal confirmation for restoring an asset file to an earlier, overwritten version, and
 * performs that restore when the user confirms. The feed, the asset and the history entry are all
 * resolved from query string arguments before any control is built. If any of them is missing, the
 * request ends with a 404. The button's click handler opens the feed again, restores the captured
 * entry, then closes the modal.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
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
    [CanonicalUrl("/asset-properties/restore-file")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageContend)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 300)]
    internal sealed class RestoreOldVersionPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public int AssetItemId { get; set; }
        [QueryStringArgument]
        public int OldVersionId { get; set; }

        /// <summary>
        /// Implemented explicitly, so IScopedByFeed sees the feed id as a nullable value while the
        /// page keeps a plain int property.
        /// </summary>
        int? IScopedByFeed.FeedId => FeedId;

        /// <summary>
        /// The argument names match the query string properties above, so all three values bind
        /// back when the page loads.
        /// </summary>
        public static string BuildUrl(int feedId, int assetItemId, int oldVersionId) => HttpArgumentProvider.BuildUrl<RestoreOldVersionPage>(
            Arg("FeedId", feedId),
            Arg("AssetItemId", assetItemId),
            Arg("OldVersionId", oldVersionId)
        );

        protected override async Task CreateChildControlsAsync()
        {
            AssetItem item;
            // The feed is disposed as soon as the item has been read, so the click handler opens
            // its own instance instead of reusing this one.
            using (var feed = AssetFeed.GetAssetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found."))
            {
                item = await feed.GetItemAsync(AssetItemId);
                // Directories are rejected here, so only single files reach the restore step.
                if (item == null || item.IsDirectory)
                    throw new HttpException(404, "Asset not found.");
            }

            var versions = await DB.Assets_GetItemHistoryAsync(item.Id);            
            // The version is looked up only within this item's history, so an old version id that
            // belongs to another item also gives a 404.
            var entry = versions.FirstOrDefault(i => i.AssetItemOldVersion_Id == this.OldVersionId);
            if (entry == null)
                throw new HttpException(404, "Version not found.");

            this.Title = "Restore " + item.Name + " to " + WUtil.FormatUtcDateTime(entry.Deleted_Date, DateTimeFormat.Full);

            var btn = new PostBackButtonLink
            {
                InnerText = "Restore File",
                ClickAsync = async () =>
                {
                    using (var feed = AssetFeed.GetAssetFeed(this.FeedId)!)
                    {
                        // The item and entry captured from the page load are restored as they were
                        // resolved then; they are not looked up again on postback.
                        await feed.RestoreOldVersionAsync(item, entry);
                    }
                    // Runs only after the restore completes, so a failed restore leaves the modal
                    // open.
                    this.CloseModalWindow();
                }
            };

            this.MainContent.Add(
                InfoBox.Info(new P("Are you sure you want to restore ", new B(item.FullName), " to the version overwritten on ", WUtil.FormatUtcDateTime(entry.Deleted_Date, DateTimeFormat.Full), "?")),
                new ActionButtonContainer(btn, new CloseModalButtonLink())
            );
        }
    }
}

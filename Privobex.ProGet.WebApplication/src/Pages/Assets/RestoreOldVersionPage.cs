/*
 * Confirms and then restores an asset file to one of its earlier, overwritten versions. The page
 * looks up the feed and the file by id, then finds the requested old version in the item's history
 * from the database. It answers 404 when any of these is missing or when the item is a directory.
 * The confirmation button's postback opens the feed again, restores that history entry and closes
 * the modal with true.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Assets;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    [CanonicalUrl("/asset-properties/restore-file")]
    [ModalPage(MinimumHeight = 300, MinimumWidth = 640)]
    [SecuredTaskRequired(ProGetSecuredTask.OverwriteContent)]
    internal sealed class RestoreOldVersionPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        int? IScopedByFeed.FeedId => this.FeedId;
        [QueryStringArgument]
        public int AssetItemId { get; set; }
        [QueryStringArgument]
        public int OldVersionId { get; set; }

        /// <summary>
        /// All three ids are required, and each one becomes a query argument that is bound back
        /// into the matching property.
        /// </summary>
        public static string BuildUrl(int feedId, int assetItemId, int oldVersionId)
        {
            return HttpArgumentProvider.BuildUrl<RestoreOldVersionPage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(AssetItemId), assetItemId),
                Arg(nameof(OldVersionId), oldVersionId)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {

            AssetItem item;
            // The feed is disposed right after the lookup. The click handler below keeps item and
            // entry but opens a fresh feed of its own.
            using (var feed = AssetFeed.GetAssetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found."))
            {
                item = await feed.GetItemAsync(this.AssetItemId);

                if (item == null || item.IsDirectory)
                    throw new HttpException(404, "Asset not found.");
            }

            var olderVersions = await DB.Assets_GetItemHistoryAsync(item.Id);
            // Searches for OldVersionId only among this item's history, so an id that belongs to
            // another item also gives 404.
            var entry = olderVersions.FirstOrDefault(i => i.AssetItemOldVersion_Id == this.OldVersionId);
            if (entry == null)
                throw new HttpException(404, "Version not found.");

            // Deleted_Date is when this version was overwritten, and both the title and the prompt
            // name the version by that date.
            this.Title = "Restore " + item.Name + " to " + entry.Deleted_Date.FormatUtcDateTime(DateTimeFormat.Full);

            var btnSubmit = new PostBackButtonLink
            {
                InnerText = "Restore File",
                ClickAsync = async () =>
                {
                    using (var feed = AssetFeed.GetAssetFeed(this.FeedId))
                    {
                        await feed.RestoreOldVersionAsync(item, entry);
                    }

                    this.CloseModalWindow(true);
                }
            };

            AhControls.Add(
                this.MainContent,
                InfoBox.Info(
                    new P("Are you sure you want to restore ", new B(item.FullName), " to the version overwritten on ", entry.Deleted_Date.FormatUtcDateTime(DateTimeFormat.Full), "?")
                ),
                new ActionButtonContainer(btnSubmit, new CloseModalButtonLink())
            );
        }
    }
}

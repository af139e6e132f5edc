/*
 * Shows a modal form that renames one asset file or directory in a feed, identified by the FeedId
 * and Path query arguments. When the page is built, it loads the item to fill in its current name
 * and to refuse renames the storage cannot do. When the rename button posts back, the handler
 * reopens the feed, builds the target path in the same parent directory, checks for a name clash
 * and then renames. After a rename, the modal closes toward the browse page at the new path.
 */
using System;
using System.Threading.Tasks;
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
    [CanonicalUrl("/asset-properties/rename")]
    [ModalPage(Height = 300)]
    [PageTitle("Rename Asset")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageContent)]
    internal sealed class RenameAssetPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        int? IScopedByFeed.FeedId => this.FeedId;
        [QueryStringArgument]
        public string Path { get; set; }

        /// <summary>
        /// Builds the page URL from both query arguments, which are bound back into FeedId and Path
        /// when the page loads.
        /// </summary>
        public static string BuildUrl(int feedId, string path)
        {
            return HttpArgumentProvider.BuildUrl<RenameAssetPage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(Path), path)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            // The using declaration disposes this feed when the method returns, so the postback
            // handler below opens its own feed.
            using var feed = AssetFeed.GetAssetFeed(this.FeedId);
            var item = await feed.GetItemAsync(this.Path);


            // When there is no item at Path, the page adds no content at all.
            if (item != null)
            {
                // Only a DirectoryFileSystem store renames everything. Other stores refuse
                // directories and any file over 50 * 1024 * 1024 = 52,428,800 bytes, and in that
                // case a warning replaces the form.
                if (feed.RawFileSystem is not Privobex.ProGet.Extensions.FileSystems.DirectoryFileSystem && (item.IsDirectory || item.Size > (50 * 1024 * 1024)))
                {
                    this.MainContent.Add(InfoBox.Warning(new P("Asset renaming is not supported in the underlying cloud storage provider for directories or items more than 50MB. To rename or move files, you'll need to upload them to the desired location, and delete from the old location.")));
                    return;
                }

                // The pattern rejects any slash or backslash, so a new name cannot point into
                // another directory.
                var txtName = new AhTextInput
                {
                    Value = item.Name,
                    MaxLength = 200,
                    Pattern = @"^[^/\\]+$",
                    Required = true
                };

                // This box stays hidden until the handler finds a name clash.
                var ctlItemAlreadyExists = new InfoBox(InfoBoxType.Warning) { Visible = false};

                AhControls.Add(
                    this.MainContent,
                    ctlItemAlreadyExists,
                    new SlimFormField(item.IsDirectory ? "Directory name:" : "File name:", txtName),
                    new ActionButtonContainer(
                        new PostBackButtonLink(item.IsDirectory ? "Rename Directory" : "Rename File", async () =>
                        {
                            // Reloads the item at click time instead of reusing the one loaded for
                            // display.
                            using var currentFeed = AssetFeed.GetAssetFeed(this.FeedId);
                            var currentItem = await currentFeed.GetItemAsync(this.Path);
                            // Because of the trim, " a.txt " and "a.txt" count as the same name,
                            // so a whitespace-only change closes the modal without renaming.
                            var newName = txtName.Value.Trim();
                            if (currentItem.Name != newName)
                            {
                                // Keeps the item in its parent directory: FullName "docs/a.txt"
                                // with the new name "b.txt" gives "docs/b.txt".
                                var newPath = Privobex.IO.PathEx.Combine('/', Privobex.IO.PathEx.GetDirectoryName(currentItem.FullName), newName);
                                var existing = await currentFeed.GetItemAsync(newPath);
                                // An item already at the new path blocks the rename. In
                                // case-insensitive mode, if that item's name matches the current
                                // name ignoring case, it is the same item being recased (for
                                // example "Readme.txt" to "README.txt"), so the rename goes ahead.
                                if (existing != null && (!currentFeed.CaseInsensitiveMode || !existing.Name.Equals(currentItem.Name, StringComparison.OrdinalIgnoreCase)))
                                {
                                    ctlItemAlreadyExists.Controls.Add(new P(newName + " already exists."));
                                    ctlItemAlreadyExists.Visible = true;
                                    return;
                                }

                                await currentFeed.RenameItemAsync(currentItem, newName);
                                // Closing with the browse URL for newPath sends the user to the
                                // renamed location.
                                this.CloseModalWindow(BrowseAssetsPage.BuildUrl(currentFeed.FeedName, newPath, false));
                            }
                            else
                            {
                                this.CloseModalWindow(false);
                            }
                        }),
                        new CloseModalButtonLink()
                    )
                );
            }

        }
    }
}

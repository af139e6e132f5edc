/*
 * Shows a modal that renames one asset of a feed in place, keeping it in the same directory. For
 * storage other than DirectoryFileSystem, directories and files over 50 MiB get only a warning
 * instead of the form. The submit handler reloads the feed and item, skips unchanged names and
 * rejects a name already taken. Otherwise it renames the asset and redirects to its new view page.
 */
using System;
using System.Threading.Tasks;
using Privobex.IO;
using Privobex.ProGet.Extensions.FileSystems;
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

[ModalPage(Height = 300)]
[PageTitle("Rename Asset")]
[CanonicalUrl("/asset-properties/rename")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeedAsset)]
internal sealed class RenameAssetPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string? Path { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string? path) => HttpArgumentProvider.BuildUrl<RenameAssetPage>(
        Arg(nameof(FeedId), feedId),
        Arg(nameof(Path), path)
    );

    protected override async Task CreateChildControlsAsync()
    {
        using var feed = AssetFeed.GetAssetFeed(this.FeedId);

        if (await feed.GetItemAsync(this.Path!) is not AssetItem item)
            return;

        // The limit is 50 × 1024 × 1024 = 52,428,800 bytes. A 60 MB file on cloud storage gets the
        // warning, while the same file on DirectoryFileSystem gets the form.
        if (feed.RawFileSystem is not DirectoryFileSystem && (item.IsDirectory || item.Size > 50L * 1024 * 1024))
        {
            this.MainContent.Add(
                InfoBox.Warning(new P("Asset renaming is not supported in the underlying cloud storage provider for directories or items more than 50MB. To rename or move files, you'll need to upload them to the desired location, and delete from the old location."))
            );
        }
        else
        {
            // The pattern rejects any slash or backslash, so the new name is always a single path
            // segment of at most 200 characters.
            var txtName = new AhTextInput
            {
                Value = item.Name,
                MaxLength = 200,
                Pattern = @"^[^/\\]+$",
                Required = true
            };

            var ctlItemAlreadyExists = new InfoBox(InfoBoxType.Warning) { Visible = false };

            this.MainContent.Add(
                ctlItemAlreadyExists,
                new SlimFormField(item.IsDirectory ? "Directory name:" : "File name:", txtName),
                new ActionButtonContainer(
                    new PostBackButtonLink(item.IsDirectory ? "Rename Directory" : "Rename File", async () =>
                    {
                        // The click handler opens its own feed instance and reloads the item,
                        // rather than using the feed and item captured while the form was built.
                        using var feed = AssetFeed.GetAssetFeed(this.FeedId);
                        var item = await feed.GetItemAsync(this.Path!);

                        var newName = txtName.Value.Trim();
                        // This is an ordinal, case-sensitive comparison, so a case-only change
                        // such as "Readme.md" to "README.md" still goes on to the rename path.
                        if (item.Name != newName)
                        {
                            // The new full name stays in the item's current directory, e.g.
                            // "docs/a.txt" renamed to "b.txt" becomes "docs/b.txt".
                            string newFullName = PathEx.Combine('/', PathEx.GetDirectoryName(item.FullName), newName);

                            var existingItem = await feed.GetItemAsync(newFullName);

                            // The lookup counts as a conflict unless the feed is case-insensitive
                            // and the found item's name matches the old name ignoring case. In
                            // that mode "Readme.md" to "README.md" finds the item itself and is
                            // allowed.
                            if (existingItem != null && (!feed.CaseInsensitiveMode || !existingItem.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)))
                            {
                                ctlItemAlreadyExists.Controls.Add(new P(newName + " already exists."));
                                ctlItemAlreadyExists.Visible = true;
                            }
                            else
                            {
                                await feed.RenameItemAsync(item, newName);
                                this.CloseModalWindow(ViewAssetPage.BuildUrl(feed.FeedName, newFullName));
                            }
                        }
                        else
                        {
                            this.CloseModalWindow();
                        }
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

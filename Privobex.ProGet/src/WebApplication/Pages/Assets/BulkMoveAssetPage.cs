/*
 * Moves a set of asset items, given by id in the query string, into one destination folder typed
 * into a modal form. With no ids the page shows only an error. The button handler checks every
 * item in a dry-run pass first, and no item is moved unless that pass found no clash with an
 * existing item; clashing paths are listed under the input instead.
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

namespace Privobex.ProGet.WebApplication.Pages.Assets;

[ModalPage(Height = 250)]
[CanonicalUrl("/asset-properties/bulk-move-asset")]
[PageTitle("Move Items")]
[SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.Feed_UploadPackage)]
internal sealed class BulkMoveAssetPage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Ids of the items to move; when none are passed the page shows an error and no form.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int[] Values { get; set; } = [];
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// The URL carries only the feed id; any Values come from elsewhere in the query string.
    /// </summary>
    public static string BuildUrl(int feedId)
        => HttpArgumentProvider.BuildUrl<BulkMoveAssetPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        if (this.Values.Length == 0)
        {
            this.MainContent.Add(
                InfoBox.Error("No assets were selected.")
            );
            return;
        }

        // A missing feed ends the request with a 404.
        var feed = AssetFeed.GetAssetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");
        AhTextInput txtDestinationPath = new()
        {
            Required = true
        };

        InfoBlock blkError = new(InfoBlockType.Error, "One or more asset items already exist in the destination.")
        {
            Solid = false
        };
        // Stays hidden until the check pass finds clashes.
        Div divOverwriteError = new(blkError)
        {
            Visible = false
        };

        PostBackButtonLink btn = new("Move Items", async () =>
        {
            List<string> existingItems = [];
            // In the first pass, each item goes to MoveItemAsync as a dry run, and the paths of
            // items that throw AssetAlreadyExistsException are collected. Nothing is moved during
            // this pass.
            foreach (var id in this.Values)
            {
                var item = await feed.GetItemAsync(id);
                try
                {
                    await feed.MoveItemAsync(item, txtDestinationPath.Value, true);
                }
                catch(AssetAlreadyExistsException)
                {
                    existingItems.Add(item.FullName);
                }
            }

            if (existingItems.Count > 0)
            {
                divOverwriteError.Visible = true;
                // Each clashing full name becomes a list item inside the error block, and the
                // handler returns without moving anything.
                blkError.Controls.Add(new Ul(existingItems.Select(i => new Li(i))) { Style = "text-align: left;" });
                return;
            }

            // A second pass runs only when no item clashed. It looks up and moves every selected
            // id before the modal is closed.
            foreach (var id in this.Values)
            {
                var item = await feed.GetItemAsync(id);
                await feed.MoveItemAsync(item, txtDestinationPath.Value, false);
            }

            // Closes the modal only after every move has completed; an exception in either pass
            // skips this.
            this.CloseModalWindow(true, null, null);
        });

        // The operation line states how many ids were passed.
        this.MainContent.Add(
            new SlimFormField("Operation:", $"Bulk move {this.Values.Length} assets."),
            new SlimFormField("New Directory: ", txtDestinationPath, divOverwriteError),
            new ActionButtonContainer(btn, new CloseModalButtonLink())
        );
    }
}

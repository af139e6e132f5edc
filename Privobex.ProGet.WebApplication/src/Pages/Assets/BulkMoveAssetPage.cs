/*
 * Shows a modal that moves a set of asset items, given by integer Id in Values, into a directory
 * typed by the user. Clicking the button first tries every move as a dry run and lists each name
 * that would clash. The real moves run only when there is no clash, and then the modal closes.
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
    [ModalPage(Height = 250)]
    [SecuredTaskRequired(ProGetSecuredTask.BulkManage)]
    [CanonicalUrl("/asset-properties/bulk-move-asset")]
    [PageTitle("Move Items")]
    internal sealed class BulkMoveAssetPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument(IsOptional = true)]
        public int[] Values { get; set; } = [];

        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<BulkMoveAssetPage>(Arg(nameof(FeedId), feedId));

        protected override void CreateChildControls()
        {
            // An empty or absent Values ends the page with an error before the feed is looked up.
            if (this.Values.Length == 0)
            {
                this.MainContent.Add(InfoBox.Error("No assets were selected."));
                return;
            }

            // A missing feed ends the request with 404 here, so the click handler can use feed
            // without a null check.
            var feed = AssetFeed.GetAssetFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

            // Required keeps the destination from being left blank in the form.
            var txtDestinationPath = new AhTextInput()
            {
                Required = true
            };

            var blkError = new InfoBlock(InfoBlockType.Error, "One or more asset items already exist in the destination.")
            {
                Solid = false,
            };

            // Kept hidden until the dry run finds clashes; the clashing names are then added to
            // blkError inside it.
            var divOverwriteError = new Div(blkError)
            {
                Visible = false
            };

            var btnMove = new PostBackButtonLink(
                "Move Items",
                async () =>
                {
                    var existingItems = new List<string>();
                    // First pass: each item is tried as a dry run, and every one that already
                    // exists at the destination is collected instead of stopping the loop; nothing
                    // is moved yet.
                    foreach (var v in this.Values)
                    {
                        var item = await feed.GetItemAsync(v);

                        try
                        {
                            // Only AssetAlreadyExistsException is caught, so any other failure
                            // during the dry run ends the whole click before anything is moved.
                            await feed.MoveItemAsync(item, txtDestinationPath.Value, dryRun: true);
                        }
                        catch (AssetAlreadyExistsException)
                        {
                            existingItems.Add(item.FullName);
                        }
                    }

                    if (existingItems.Count > 0)
                    {
                        divOverwriteError.Visible = true;
                        blkError.Controls.Add(new Ul(existingItems.Select(i => new Li(i))) { Style = "text-align: left;"});
                        return;
                    }

                    // Second pass: the items are moved only when the first pass reported no clash.
                    foreach (var v in this.Values)
                    {
                        // Items are fetched again by Id, because the objects from the first pass
                        // are local to that loop.
                        var item = await feed.GetItemAsync(v);

                        await feed.MoveItemAsync(item, txtDestinationPath.Value, dryRun: false);
                    }

                    this.CloseModalWindow(true);
                }
            );

            this.MainContent.Add(
                new SlimFormField("Operation:", $"Bulk move {this.Values.Length} assets."),
                new SlimFormField("New Directory: ",
                    txtDestinationPath,
                    divOverwriteError
                ),
                new ActionButtonContainer(
                    btnMove,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

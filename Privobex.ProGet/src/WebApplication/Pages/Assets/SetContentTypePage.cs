/*
 * Modal page for overriding an asset item's content type: it loads the item, checks that it
 * belongs to the query-string feed, and shows one text box whose Save postback writes the trimmed
 * value back to the item.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using static Privobex.ProGet.WebApplication.Extensions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Assets;

[ModalPage(MinimumHeight = 300, MinimumWidth = 640)]
[CanonicalUrl("/asset-properties/content-type")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
internal sealed class SetContentTypePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public int AssetItemId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, int assetItemId)
    {
        return HttpArgumentProvider.BuildUrl<SetContentTypePage>(
            Arg(nameof(FeedId), feedId),
            Arg(nameof(AssetItemId), assetItemId)
        );
    }
        
    protected override async Task CreateChildControlsAsync()
    {
        var feedAssetXml = await DB.Assets_GetItemAsync(this.AssetItemId);
        var (asset, metadata, directory, parentDirs) = AssetFeed.GetAssetItemFromXml(feedAssetXml);
        // Rejects an item that does not exist or that belongs to a different feed than the FeedId
        // the request is scoped to.
        if(asset == null || asset.Feed_Id != this.FeedId)
        {
            throw new HttpException(404, "Asset feed not found.");
        }

        this.Title = "Set " + asset.AssetItem_Name + " Content Type";

        // Starts with the stored content type; the placeholder shows the type MimeMapping derives
        // from the item's name, as a hint while the box is empty.
        var txtContentType = new AhTextInput
        {
            Value = asset.ContentType_Text,
            Placeholder = Privobex.Web.MimeMapping.GetMimeMapping(asset.AssetItem_Name)
        };

        // No validator is attached: a null value becomes an empty string and surrounding
        // whitespace is trimmed before storing, then the modal closes.
        var inheritFolder = new PostBackButtonLink("Save", () => {
            DB.Assets_CreateOrUpdateItem(
                feedId: asset.Feed_Id,
                AssetItemId: asset.AssetItem_Id,
                contentType: (txtContentType.Value ?? string.Empty).Trim()
            );
            this.CloseModalWindow(true);
        });

        this.MainContent.Add(
            new SlimFormField("Content type:", txtContentType),
            new ActionButtonContainer(inheritFolder, new CloseModalButtonLink())
        );
    }
}

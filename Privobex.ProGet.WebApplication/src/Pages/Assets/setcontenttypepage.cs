/*
 * Shows a modal form for overriding one asset's content type and saves the trimmed text on the
 * asset item. It loads the asset and returns 404 unless the asset belongs to the query-string
 * feed. The text box is prefilled with the stored value, and the MIME type mapped from the asset
 * name serves as a placeholder. Save writes the value without validation and closes the modal.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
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
    [ModalPage(MinimumHeight = 300, MinimumWidth = 640)]
    [CanonicalUrl("/asset-properties/content-type")]
    [SecuredTaskRequired(ProGetSecuredTask.CreateAssets)]
    internal sealed class SetContentTypePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public int AssetItemId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, int assetItemId)
        {
            return HttpArgumentProvider.BuildUrl<SetContentTypePage>
            (
                Arg(nameof(FeedId), feedId),
                Arg(nameof(AssetItemId), assetItemId)
            );
        }

        protected async override Task CreateChildControlsAsync()
        {
            var assetXml = await DB.Assets_GetItemAsync(this.AssetItemId);
            var (asset, _, _, _) = assetXml.GetAssetItemFromXml();
            // An asset from another feed gets the same 404 as a missing one.
            if (asset == null || asset.Feed_Id != this.FeedId) throw new HttpException(404, "Asset feed not found.");

            this.Title = "Set " + asset.AssetItem_Name + " Content Type";

            // The placeholder only hints at the type derived from the file name and is never saved
            // unless the user types it in.
            var txtContentType = new AhTextInput
            {
                Value = asset.ContentType_Text,
                Placeholder = MimeMapping.GetMimeMapping(asset.AssetItem_Name)
            };

            var closeModal = new PostBackButtonLink("Save", () =>
            {
                DB.Assets_CreateOrUpdateItem
                (
                    Feed_Id: asset.Feed_Id,
                    AssetItem_Id: asset.AssetItem_Id,
                    ContentType_Text: (txtContentType.Value ?? "").Trim()
                );

                this.CloseModalWindow(true);
            });

            this.MainContent.Add
            (
                new SlimFormField("Content type:", txtContentType),
                new ActionButtonContainer
                (
                    closeModal,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

/*
 * Shows a modal form that creates or updates one user metadata entry on an asset item, made of a
 * name, a value and a flag for sending it as an HTTP response header. CreateChildControls loads
 * the item and its metadata entries from the database. It rejects an item that is missing, belongs
 * to another feed or is deleted. It prefills the form from the entry whose key matches KeyName,
 * and Set Metadata writes the entered values back in one database call.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.RenderingEngine.PathNodes;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    [CanonicalUrl("/asset-properties/edit-metadata")]
    [ModalPage(MinimumHeight = 300, MinimumWidth = 640)]
    [SecuredTaskRequired(ProGetSecuredTask.AssetsEdit)]
    internal sealed class EditUserMetadataEntryPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public int AssetItemId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? KeyName { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, int assetItemId, string? keyName = null) => HttpArgumentProvider.BuildUrl<EditUserMetadataEntryPage>
        (
            Arg("FeedId", feedId),
            Arg("AssetItemId", assetItemId),
            Arg("KeyName", keyName)
        );

        protected override void CreateChildControls()
        {
            // The first tuple element is the item row and the second is its metadata entries. The
            // two trailing elements are discarded.
            var (itemXml, xml, _, _) = DB.Assets_GetItem(this.AssetItemId, null, null, null).GetAssetItemFromXml();
            // Comparing Feed_Id with FeedId stops an AssetItemId taken from another feed from
            // being edited under this feed's URL. A deleted item is reported as not found as well.
            if (itemXml == null || itemXml.Feed_Id != this.FeedId || itemXml.Deleted_Date != null)
                throw new HttpException(404, "Asset item not found.");

            // The match ignores case, so KeyName "cache-control" finds a stored "Cache-Control".
            // When KeyName is omitted it is null, string.Equals returns false for every entry,
            // metadata is null and the form starts empty for a new entry.
            var metadata = xml.FirstOrDefault(m => m.Key_Name.Equals(this.KeyName, StringComparison.OrdinalIgnoreCase));

            this.Title = itemXml.AssetItem_Name + " User Metadata";

            // Every field reads metadata through "?." so the same code prefills an existing entry
            // or leaves the fields blank.
            var txtKeyName = new AhTextInput { Required = true, Value = metadata?.Key_Name, MaxLength = 50 };
            var txtValue = new AhTextInput { Value = metadata?.Value_Text };
            // The checkbox falls back to unchecked when there is no existing entry.
            var chkResponseHeader = new AhCheckboxInput { LabelText = "Include as HTTP response header", Checked = metadata?.IncludeInResponseHeader_Boolean ?? false };

            this.MainContent.Add(
                new SlimFormField("Name:", txtKeyName) { },
                new SlimFormField("Value:", txtValue),
                new SlimFormField("Configuration:", chkResponseHeader),
                new ActionButtonContainer(
                    new PostBackButtonLink("Set Metadata", () =>
                    {
                        // Only the key name is trimmed. The value text is stored exactly as typed,
                        // and the checkbox becomes a YNIndicator.
                        DB.Assets_CreateOrUpdateUserMetadataEntry(itemXml.AssetItem_Id, txtKeyName.Value.Trim(), txtValue.Value, chkResponseHeader.Checked ? YNIndicator.Yes : YNIndicator.No, YNIndicator.Yes);

                        this.CloseModalWindow(true);
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

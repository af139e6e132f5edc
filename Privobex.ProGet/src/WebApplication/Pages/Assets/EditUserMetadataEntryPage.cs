/*
 * Lets a user add or change one user metadata entry on an asset item through a modal form. The
 * item is loaded from the database by AssetItemId and rejected with a 404 unless it belongs to
 * FeedId and is not deleted. When KeyName matches an existing entry, its name, value and header
 * flag prefill the form; otherwise the form starts blank. Posting back writes the entry with
 * overwrite enabled and closes the modal.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Assets;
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
[CanonicalUrl("/asset-properties/edit-metadata")]
[SecuredTaskRequired(ProGetSecuredTask.AssetEdit)]
internal sealed class EditUserMetadataEntryPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public int AssetItemId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string KeyName { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, int assetItemId, string keyName = null) 
        => BuildUrl<EditUserMetadataEntryPage>(Arg(nameof(FeedId), feedId), Arg(nameof(AssetItemId), assetItemId), Arg(nameof(KeyName), keyName));

    protected override void CreateChildControls()
    {
        // Of the four values parsed from the item XML, only the item and its metadata list are
        // used.
        var (item, metadata, _, _) = AssetFeed.GetAssetItemFromXml(DB.Assets_GetItem(assetItemId: this.AssetItemId));
        // Checking Feed_Id keeps the page to items in the feed given by the query string, so an
        // item from another feed is treated as not found.
        if (item == null || item.Feed_Id != this.FeedId || item.Deleted_Date != null)
            throw new HttpException(404, "Asset item not found.");

        // Keys match ignoring case, so a KeyName of "Build" finds an entry stored as "build". A
        // missing KeyName matches nothing, which produces a blank form for a new entry.
        var entry = metadata.FirstOrDefault(m => m.Key_Name.Equals(this.KeyName, StringComparison.OrdinalIgnoreCase));

        this.Title = item.AssetItem_Name + " User Metadata";

        var txtKeyName = new AhTextInput 
        {
            Required = true,
            Value = entry?.Key_Name,
            MaxLength = 50
        };
        var txtValue = new AhTextInput
        {
            Value = entry?.Value_Text
        };
        var chkResponseHeader = new AhCheckboxInput
        {
            LabelText = "Include as HTTP response header",
            Checked = entry?.IncludeInResponseHeader_Boolean ?? false
        };

        this.MainContent.AhControls().Add(
            new SlimFormField("Name:", txtKeyName),
            new SlimFormField("Value:", txtValue),
            new SlimFormField("Configuration:", chkResponseHeader),
            new ActionButtonContainer(
                new PostBackButtonLink("Set Metadata", () =>
                {
                    DB.Assets_CreateOrUpdateUserMetadataEntry(
                        assetItemId: item.AssetItem_Id,
                        keyName: txtKeyName.Value.Trim(),
                        valueText: txtValue.Value,
                        includeInResponseHeader_Boolean: chkResponseHeader.Checked,
                        overwriteIfExists_Boolean: true
                    );
                    this.CloseModalWindow(true);
                }),
                new CloseModalButtonLink()
            )
        );
    }
}

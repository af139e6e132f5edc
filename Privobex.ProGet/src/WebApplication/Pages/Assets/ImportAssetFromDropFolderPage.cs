/*
 * Shows an informational modal in place of an upload form. It points the user to the feed's
 * storage settings, where a drop path can be configured, and to the assets documentation. FeedId
 * is used to build the settings link, and the only action offered is closing the modal.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Assets;

[ModalPage(MinimumHeight = 400, MinimumWidth = 640)]
[PageTitle("Import Assets From a Drop Path")]
[CanonicalUrl("/asset-properties/import-from-drop-path")]
[SecuredTaskRequired(ProGetSecuredTask.AssetUpload)]
internal sealed class ImportAssetFromDropFolderPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Path { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string path) => BuildUrl<ImportAssetFromDropFolderPage>(Arg(nameof(FeedId), feedId), Arg(nameof(Path), path));

    protected override void CreateChildControls()
    {
        this.MainContent.AhControls().Add(
            new InfoBox(InfoBoxType.Info, "You can configure this asset directory to monitor a drop path for new files that will be automatically added to this directory. "),
            new P("You can configure a drop path on ", new A(ManageFeedStoragePage.BuildUrl(this.FeedId), "Manage Feed -> Storage & Retention") { Target = "_parent" }, "."),
            new P("See our ", PrivobexDocsLink.Assets("Assets Directory"), " documentation for more information."),
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }
}

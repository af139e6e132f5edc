/*
 * Shows an information-only modal explaining that an asset directory can pick up new files from a
 * drop path. It links to the feed's storage settings and the assets documentation and imports
 * nothing itself.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.RenderingEngine;
using Privobex.Web.RenderingEngine.PathNodes;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    [CanonicalUrl("/asset-properties/import-from-drop-path")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 400)]
    [PageTitle("Import Assets From a Drop Path")]
    [SecuredTaskRequired(ProGetSecuredTask.AssetsCreate)]
    internal sealed class ImportAssetFromDropFolderPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? Path { get; set; }

        /// <summary>
        /// The explicit interface member gives IScopedByFeed a nullable view of FeedId.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string path) => HttpArgumentProvider.BuildUrl<ImportAssetFromDropFolderPage>
        (
            Arg("FeedId", feedId),
            Arg("Path", path)
        );

        protected override void CreateChildControls()
        {
            // The storage link sets Target "_parent", so the settings page opens in the window
            // that hosts the modal rather than inside the modal frame. The page builds that URL
            // from FeedId.
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Info, "You can configure this asset directory to monitor a drop path for new files that will be automatically added to this directory. "),
                new P("You can configure a drop path on ", new A(ProGet.WebApplication.Pages.Feeds.Manage.ManageFeedStoragePage.BuildUrl(this.FeedId), "Manage Feed -> Storage & Retention") { Target = "_parent" }, "."),
                new P("See our ", PrivobexDocsLink.Assets("Assets Directory"), " documentation for more information."),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}

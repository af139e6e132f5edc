/*
 * Shows a modal page listing the ways to add files to an asset directory. Each entry links to its
 * own page and passes on the same feed id and optional path taken from the query string. Four
 * fixed choices come first. After them comes one cloud-import choice for each file system
 * extension that is not in the ProGetCoreEx assembly, sorted by component name.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.FileSystems;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    [ModalPage(MinimumHeight = 300, MinimumWidth = 640)]
    [CanonicalUrl("/asset-properties/add-assets")]
    [PageTitle("Add Assets")]
    [SecuredTaskRequired(ProGetSecuredTask.AddPackagesToFeed)]
    internal sealed class AddAssetsPage : ProGetSimplePage, Security.IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Path { get; set; }

        /// <summary>
        /// Exposes the query-string feed id through the feed-scoping interface as a nullable int;
        /// it is filled here because FeedId, unlike Path, is not marked optional.
        /// </summary>
        int? Security.IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// The path is forwarded unchanged and may be null, since Path is an optional argument.
        /// </summary>
        public static string BuildUrl(int feedId, string path) => HttpArgumentProvider.BuildUrl<AddAssetsPage>(
            Arg("FeedId", feedId),
            Arg("Path", path)
        );

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new SimpleHtml.P("Select how you would like to add assets."),
                new PickList(this.GetPickListItems())
            );
        }

        private IEnumerable<PickListItem> GetPickListItems()
        {
            yield return new PickListItem(UploadLargeAssetPage.BuildUrl(this.FeedId, this.Path), "Upload Files", "Upload one or more files using your browser.");
            yield return new PickListItem(UploadApiPage.BuildUrl(this.FeedId, this.Path), "Upload using API", "Use the Asset Directory API to upload one or more files to the asset directory.");
            yield return new PickListItem(ImportArchivePage.BuildUrl(this.FeedId, this.Path), "Import from Zip File", "Upload a .zip or .tgz file using your browser and expand its contents into the asset directory.");
            yield return new PickListItem(ImportAssetFromDropFolderPage.BuildUrl(this.FeedId, this.Path), "Import from Drop Path", "Import asset files from a drop path.");

            // This iterator method runs this query only when enumeration gets past the four fixed
            // items. Components whose assembly is named ProGetCoreEx are left out. The rest are
            // ordered by Name, even though the label below uses ExtensionName.
            var fileSystemProviders = ExtensionsManager.GetComponentsByBaseClass<FileSystem>()
                .Where(c => c.ComponentType.Assembly.GetName().Name != "ProGetCoreEx")
                .OrderBy(c => c.Name);

            foreach (var p in fileSystemProviders)
            {
                // Each link carries the provider's component type along with feed id and path,
                // giving one entry per remaining provider; if none remain, only the four fixed
                // entries appear.
                yield return new PickListItem(ImportCloudAssetsPage.BuildUrl(this.FeedId, this.Path, p.ComponentType), $"Import from {p.ExtensionName}", "Download files stored in the cloud to this asset directory.");
            }
        }
    }
}

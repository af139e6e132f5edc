/*
 * Renders a modal page that lists ways of adding assets to one asset directory as a pick list,
 * where each entry links to another page and carries the same feed id and optional path. Four
 * fixed choices come first. After them comes one cloud import entry for each file system extension
 * component whose assembly is not named proget, ordered by component name.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility.FileSystems;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    [PageTitle("Add Assets")]
    [ModalPage(MinimumHeight = 300, MinimumWidth = 640)]
    [CanonicalUrl("/asset-properties/add-assets")]
    [SecuredTaskRequired(ProGetSecuredTask.RegisterPackage)]
    internal sealed class AddAssetsPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public required int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? Path { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Builds a URL back to this page from the two query-string properties above, so callers
        /// need not repeat their argument names.
        /// </summary>
        public static string BuildUrl(int feedId, string? path) => HttpArgumentProvider.BuildUrl<AddAssetsPage>(Arg("FeedId", feedId), Arg("Path", path));

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new P("Select how you would like to add assets."),
                new PickList(GetPickListItems())
            );
        }

        /// <summary>
        /// The entries are yielded lazily, so the extension component lookup below runs only when
        /// the sequence is enumerated.
        /// </summary>
        private IEnumerable<PickListItem> GetPickListItems()
        {
            yield return new PickListItem(UploadLargeAssetPage.BuildUrl(this.FeedId, this.Path), "Upload Files", "Upload one or more files using your browser.");
            yield return new PickListItem(UploadApiPage.BuildUrl(this.FeedId, this.Path), "Upload using API", "Use the Asset Directory API to upload one or more files to the asset directory.");
            yield return new PickListItem(ImportArchivePage.BuildUrl(this.FeedId, this.Path), "Import from Zip File", "Upload a .zip or .tgz file using your browser and expand its contents into the asset directory.");
            yield return new PickListItem(ImportAssetFromDropFolderPage.BuildUrl(this.FeedId, this.Path), "Import from Drop Path", "Import asset files from a drop path.");
            // Components from the assembly named proget are excluded, so only file systems from
            // other assemblies get an import entry. Sorting by name gives the entries a fixed
            // order.
            var filesystemComponents = ExtensionsManager.GetComponentsByBaseClass<FileSystem>().Where(c => c.ComponentType.Assembly.GetName().Name != "proget").OrderBy(c => c.Name);
            foreach (var component in filesystemComponents)
            {
                // The component's type is carried in the URL, which gives each entry a distinct
                // target even though all entries share the same feed and path.
                yield return new PickListItem(ImportCloudAssetsPage.BuildUrl(this.FeedId, this.Path, component.ComponentType), "Import from " + component.Name, "Download files stored in the cloud to this asset directory.");
            }
        }
    }
}

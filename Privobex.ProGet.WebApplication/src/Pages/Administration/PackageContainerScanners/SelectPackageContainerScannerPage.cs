/*
 * Provides the first step of scanner creation, listing every installed extension component that
 * derives from the scanner base class in a pick list. Each item links to the create/edit page with
 * that component's type, and it forwards the optional FeedId so the new scanner can be attached to
 * the feed after saving. Two notices depend on the list size: a free-edition warning when at least
 * one type exists under a free, edge-node or invalid license, and a hint about installing more
 * extensions when exactly one type exists.
 */
using System.Linq;
using Privobex.Extensibility;
using Privobex.Extensibility.PackageContainerScanners;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls.ExtensionComponents;
using Privobex.ProGet.WebApplication.Pages.Administration.Extensions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.PackageContainerScanners
{
    [ModalPage]
    [PageTitle("Create Package/Container Scanner")]
    [CanonicalUrl("/administration/package-container-scanners/create")]
    [SecuredTaskRequired(ProGetSecuredTask.Admin_ConfigureProGet)]
    internal sealed class SelectPackageContainerScannerPage : ProGetSimplePage
    {
        /// <summary>
        /// Optional; this page only forwards it to each pick-list link.
        /// </summary>
        [IdQueryStringArgument(IsOptional = true)]
        public FeedId FeedId { get; set; }

        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<SelectPackageContainerScannerPage>();
        }

        /// <summary>
        /// Used when creating a scanner from a feed's context, so the new scanner gets attached to
        /// that feed.
        /// </summary>
        public static string BuildUrl(FeedId feedId) 
        {
            return HttpArgumentProvider.BuildUrl<SelectPackageContainerScannerPage>(Arg("FeedId", feedId));
        }
        protected override void CreateChildControls()
        {
            // Materialized once so the two Count checks and the pick list all see the same set.
            var scannerTypes = ExtensionsManager.GetComponentsByBaseClass<PackageContainerScanner>().ToList();

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, "Usage Scanning is not available in ProGet Free. You can still configure usage scanners, but ", "they won't actually scan anything.")
                {
                    Visible = scannerTypes.Count > 0 && LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
                },
                new InfoBox(InfoBoxType.Information, 
                    "There may be additional Usage Scanner types available; visit the ", new A(ExtensionsOverviewPage.BuildUrl(), "manage extensions page") { Target = "_top" }," to find and install an extension."
                )
                {
                    // Shown only with exactly one type; with zero types neither notice appears,
                    // and the pick list is empty.
                    Visible = scannerTypes.Count == 1
                },
                new PickList(
                    from c in scannerTypes
                    select new PickListItem(
                        CreateOrEditPackageContainerScannerPage.BuildUrl(c.ComponentType, this.FeedId),
                        c.Name,
                        c.Description
                    )
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }

    }
}

/*
 * Renders the administration list of every stored scanner as a three-column table of name, last
 * scan status and edit/delete links. Each row deserializes the scanner's configuration XML to get
 * its description, and a stored row whose XML is not a scanner type makes the cast throw. The edit
 * and delete links open the modal pages with the row's ID. The "Create Scanner" button opens the
 * type-selection page without a feed, so scanners created from here are not linked to any feed.
 */
using Privobex.Extensibility.PackageContainerScanners;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.PackageContainerScanners
{
    [PageTitle("Package/Container Scanners")]
    [CanonicalUrl("/administration/package-container-scanners")]
    [SecuredTaskRequired(ProGetSecuredTask.Admin_ConfigureProGet)]
    internal sealed class PackageContainerScannersOverviewPage : ProGetSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<PackageContainerScannersOverviewPage>();
        }

        protected override void CreateChildControls()
        {
            // The third header is blank because that column holds only the action links.
            var table = new StyledTable(new StyledTableHeaderRow("Name", "Last Scan", ""));

            var scanners = DB.PackageContainerScanners_GetScanners(null);
            foreach (var s in scanners)
            {
                // Each row pays one deserialization, used only for its description.
                var scanner = (PackageContainerScanner)Persistence.DeserializeFromPersistedObjectXml(s.Configuration_Xml);

                table.Rows.Add(
                    new StyledTableRow(
                        new LiteralHtml(scanner.GetDescription().ToHtml(), false),
                        GetStatus(s),
                        new ActionButtonContainer(
                            new ModalHyperLink(CreateOrEditPackageContainerScannerPage.BuildUrl(s.PackageContainerScanner_Id), "edit"),
                            " | ",
                            new ModalHyperLink(DeletePackageContainerScannerPage.BuildUrl(s.PackageContainerScanner_Id), "delete")
                        )
                    )
                );
            }

            // A placeholder row spanning all three columns keeps the table from rendering empty.
            if (scanners.Count == 0)
            {
                table.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(
                            "No package/container scanners have been created."
                        )
                        {
                            ColumnSpan = 3
                        }
                    )
                );
            }

            this.MainContent.Add(
                new SimpleAdministrationBanner(
                    this.Title),
                new ContentContainer(
                    table,
                    new ActionButtonContainer(
                        new OpenModalButtonLink(SelectPackageContainerScannerPage.BuildUrl(), "Create Scanner")
                    )
                )
            );
        }

        /// <summary>
        /// Builds the Last Scan cell. A null LastScan_Date shows "not yet run". Otherwise the cell
        /// shows the relative time with any error text appended, and only the style depends on the
        /// status. For example, status "S" with error text still shows a success block containing
        /// that text, and any status other than "S" gets the warning style.
        /// </summary>
        private static object GetStatus(Privobex.ProGet.Data.Tables.PackageContainerScanners s)
        {
            if (s.LastScan_Date == null)
                return new I("not yet run");

            string text = WUtil.FormatUtcDateTime(s.LastScan_Date, DateTimeFormat.Relative);
            if (!string.IsNullOrWhiteSpace(s.LastScan_Error_Text))
                text += " " + s.LastScan_Error_Text;

            return new InfoBlock(text)
            {
                BlockType = s.LastScan_Status == "S" ? InfoBlockType.Success : InfoBlockType.Warning
            };
        }
    }
}

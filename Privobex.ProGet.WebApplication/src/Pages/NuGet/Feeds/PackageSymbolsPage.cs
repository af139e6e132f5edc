/*
 * Lists the debug symbols indexed for one NuGet package version in a modal, taken from the FeedId,
 * PackageId and PackageVersion query arguments. The feed's legacy versioning flag picks between
 * two renderers that read through different procedures. The legacy one shows every symbol id as a
 * Guid, while the other allows ids of other lengths and adds explanatory notes. Both build rows
 * from a query sorted by path, hide the table when it has no rows and switch the intro text to
 * match.
 */
using System;
using System.Linq;
using Privobex.ProGet;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Feeds
{
    [CanonicalUrl("/packages/view-symbols")]
    [SecuredTaskRequired(ProGetSecuredTask.ReadPackagesInFeed)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
    internal sealed class PackageSymbolsPage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string PackageId { get; set; }
        [QueryStringArgument]
        public string PackageVersion { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string packageId, string packageVersion)
        {
            return HttpArgumentProvider.BuildUrl<PackageSymbolsPage>(
                Arg("FeedId", feedId),
                Arg("PackageId", packageId),
                Arg("PackageVersion", packageVersion)
            );
        }

        protected override void CreateChildControls()
        {
            // Legacy feeds are read through the V1 procedures, all other feeds through V2.
            if (NuGetFeed.GetNuGetFeed(this.FeedId).UseLegacyVersioning)
                this.CreateChildControlsV1();
            else
                this.CreateChildControlsV2();
        }

        private void CreateChildControlsV1()
        {
            var output = DB.NuGetPackages_GetPackage(this.FeedId, this.PackageId, this.PackageVersion);
            var package = output.NuGetPackages_Extended.First();
            this.Title = "Symbols in " + package.Package_Id + "." + package.Version_Text;

            // Path joins folder and file name, e.g. "lib/net45" and "Foo.pdb" give
            // "lib/net45/Foo.pdb"; each id is shown as a Guid built directly from its bytes.
            var symbols = from s in output.NuGetPackageSymbols.Select(s => (Guid: new Guid(s.Symbol_Id), Path: $"{s.Package_SymbolFilePath_Text}/{s.SymbolFileName_Text}", Age : s.Symbol_Age))
                          orderby s.Path
                          select s;

            var table = new StyledTable(new StyledTableHeaderRow("Path", "Guid", "Age"));

            // The query is lazy, so emptiness is only known by enumerating it; hasRows records
            // whether any row was added.
            bool hasRows = false;
            foreach (var symbol in symbols)
            {
                hasRows = true;
                table.Rows.Add(new StyledTableRow(symbol.Path, symbol.Guid, symbol.Age));
            }

            // An empty table is hidden, and the paragraph below then says no symbols were indexed.
            table.Visible = hasRows;

            this.MainContent.Add(
                new P(hasRows ? "The following symbols have been indexed in this package:" : "No symbols in this package have been indexed."),
                table,
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
        private void CreateChildControlsV2()
        {
            var package = DB.NuGetPackagesV2_GetPackage(this.FeedId, this.PackageId, this.PackageVersion).First();
            this.Title = $"Symbols in {package.Package_Id}.{package.Version_Text}";

            // Ids of exactly 16 bytes are shown as a Guid; any other length, such as a 20-byte id,
            // is shown as a hex string, which is why the column is headed Id rather than Guid.
            var symbols = from s in DB.NuGetPackageSymbolsV2_GetPackageVersion(this.FeedId, package.NuGetPackageV2_Id, package.Version_Text).Select(s => (Guid: s.Symbol_Id.Length == 16 ? new Guid(s.Symbol_Id).ToString() : new HexString(s.Symbol_Id).ToString(), Path: $"{s.Package_SymbolFilePath_Text}/{s.SymbolFileName_Text}", Age : s.Symbol_Age))
                          orderby s.Path
                          select s;

            var table = new StyledTable(new StyledTableHeaderRow("Path", "Id", "Age"));

            bool hasRows = false;
            foreach (var symbol in symbols)
            {
                hasRows = true;
                table.Rows.Add(new StyledTableRow(symbol.Path, symbol.Guid, symbol.Age));
            }

            table.Visible = hasRows;

            this.MainContent.Add(
                new P(hasRows ? "The following symbols have been indexed in this package:" : "No symbols in this package have been indexed."),
                table,
                new InfoBox(
                    InfoBoxType.Warning,
                    "No symbols in this package have been indexed, but this package does have symbols. ",
                    "It may be possible to fix this by re-indexing the symbols in this feed from the ",
                    new A(ManageFeedPage.BuildUrl(this.FeedId), "manage feed page") { Target = "_top" },
                    "."
                )
                {
                    // Warns only when nothing was listed yet the package row says it has symbols,
                    // pointing to the manage feed page; Target _top loads that page outside the
                    // modal frame.
                    Visible = !hasRows && package.Symbols_Indicator
                },
                new InfoBox(
                    InfoBoxType.Info,
                    "Note that portable PDB files do not support source code embedded in a NuGet package. ",
                    "If you would like to debug into the source code associated with a portable PDB file, consider using a build tool such as ",
                    new A("https://github.com/ctaggart/SourceLink", "SourceLink") { Target = "_blank" },
                    " to embed source file URLs (or the files themselves) during compilation."
                )
                {
                    // The portable PDB note appears only when at least one symbol was listed.
                    Visible = hasRows
                },
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}

/*
 * Builds a modal page listing the debug symbols recorded for one package version, chosen by feed
 * id, package id and version from the query string. It looks up the package row and sets the title
 * from it. Each symbol row is then projected to a path, an id string and an age, sorted by path,
 * and added to a table. One flag set while filling the table decides the heading text, whether the
 * table shows, and which of the two info boxes appears.
 */
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Feeds
{
    [CanonicalUrl("/packages/view-symbols")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewFeedPackages)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
    internal sealed class xOldPackageSymbolsPage : ProGetSimplePageBase, IScopedByFeed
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
            return HttpArgumentProvider.BuildUrl<xOldPackageSymbolsPage>(Arg("FeedId", feedId), Arg("PackageId", packageId), Arg("PackageVersion", packageVersion));
        }

        protected override void CreateChildControls()
        {
            // First() throws InvalidOperationException when the lookup yields no rows, so the page
            // does not render for an unknown package.
            var package = DB.NuGetPackagesV2_GetPackage(this.FeedId, this.PackageId, this.PackageVersion).First();

            // The title uses the package row's own id and version text, e.g. "Symbols in
            // Foo.Bar.1.2.0".
            this.Title = "Symbols in " + package.Package_Id + "." + package.Version_Text;

            var symbols = DB.NuGetPackageSymbolsV2_GetPackageVersion(this.FeedId, package.NuGetPackageV2_Id, package.Version_Text)
                .Select(
                    s => new
                    {
                        Path = s.Package_SymbolFilePath_Text + "/" + s.SymbolFileName_Text,
                        Guid = (s.Symbol_Id.Length == 16) ? new System.Guid(s.Symbol_Id).ToString() : new HexString(s.Symbol_Id).ToString(),
                        Age = s.Symbol_Age
                    }
                )
                .OrderBy(s => s.Path);

            var table = new StyledTable(new StyledTableHeaderRow("Path", "Id", "Age"));
            // The query is lazy and runs only when enumerated. The flag records whether it yielded
            // any row, so no second enumeration with Any() is needed.
            bool anyRows = false;
            foreach (var s in symbols)
            {
                anyRows = true;
                table.Rows.Add(new StyledTableRow(s.Path, s.Guid, s.Age));
            }
            table.Visible = anyRows;

            this.MainContent.Add(
                new P(anyRows ? "The following symbols have been indexed in this package:" : "No symbols in this package have been indexed."),
                table,
                new InfoBox(
                    InfoBoxType.Information,
                    "No symbols in this package have been indexed, but this package does have symbols. ",
                    "It may be possible to fix this by re-indexing the symbols in this feed from the ",
                    new A(Pages.Feeds.Manage.ManageFeedPropertiesPage.BuildUrl(this.FeedId), "manage feed page")
                    {
                        Target = "_top"
                    },
                    "."
                )
                {
                    // Appears only when no symbols were indexed although the package row says it
                    // has symbols. It points the user to re-indexing from the feed's manage page,
                    // opened in the top window.
                    Visible = !anyRows && package.Symbols_Indicator
                },
                new InfoBox(InfoBoxType.Normal,
                    "Note that portable PDB files do not support source code embedded in a NuGet package. ",
                    "If you would like to debug into the source code associated with a portable PDB file, consider using a build tool such as ",
                    new A("https://github.com/ctaggart/SourceLink", "SourceLink")
                    {
                        Target = "_blank"
                    },
                    " to embed source file URLs (or the files themselves) during compilation."
                )
                {
                    // The portable PDB note appears only when the table has rows.
                    Visible = anyRows
                },
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}

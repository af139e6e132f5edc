/*
 * Renders the symbols tab of a package page. It looks up the package version in the feed, loads
 * the symbol records indexed for that version, and lists them in a table sorted by path. A flag on
 * the package record decides whether an empty result gets a warning that points to re-indexing. A
 * hint about portable PDBs appears only when the table has rows. Feeds that are not NuGet feeds
 * get an error box and no database access.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [PackagePageUrl("symbols")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewFeeds)]
    internal class PackageSymbolsPage : PackagePageBase
    {
        protected override string WhiteLabelClasses => "package-symbols";

        public static string BuildUrl(FeedId feedId, PackageVersionId package)
        {
            return BuildPackageUrl<PackageSymbolsPage>(feedId, package);
        }
        protected override async Task AddContentControlsAsync(ContentContainer content)
        {
            this.Title = this.Package.DisplayName + " Symbols";

            // Returns before a database context is opened, so other feed types never query NuGet
            // data.
            if (this.PackageFeed is not NuGetFeed)
            {
                content.Controls.Add(InfoBox.Error(new P("Symbols are only supported for NuGet feeds.")));
                return;
            }

            using var context = new Context();

            // Queried by feed, name and version text; the version id from the result keys the
            // symbol lookup below.
            var allVersions = await context.NuGet_GetPackageAsync(Feed_Id: this.PackageFeed.FeedId, Package_Id: this.PackageName, Version_Text: this.PackageVersion);
            // Only the first returned row is used; an empty result becomes a 404 rather than an
            // empty table.
            var packageFile = allVersions.FirstOrDefault() ?? throw new HttpException(404, "Package not found.");

            var symbols = await context.NuGet_GetPackageSymbolsAsync(Feed_Id: this.PackageFeed.FeedId, PackageVersion_Id: packageFile.PackageVersion_Id);

            // A 16-byte id is shown as a GUID, and any other length falls back to hex text. Path
            // joins folder and file name with a slash, so "lib" and "a.pdb" give "lib/a.pdb". The
            // Entity member is dropped by the final Select.
            var symbolTable = symbols.Select(s => new
            {
                Entity = s,
                Object = new
                {
                    Guid = s.Symbol_Id.Length == 16 ? new Guid(s.Symbol_Id).ToString() : new HexString(s.Symbol_Id).ToString(),
                    Path = s.Package_SymbolFilePath_Text + "/" + s.SymbolFileName_Text,
                    Age = s.Symbol_Age
                }
            }).OrderBy(s => s.Object.Path).Select(a => a.Object);

            var table = new StyledTable(new StyledTableHeaderRow("Path", "Id", "Age"));
            // The sequence is lazy, so whether any rows exist is only known after enumerating it
            // here.
            bool hasSymbols = false;
            foreach (var e in symbolTable)
            {
                hasSymbols = true;
                table.Rows.Add(new StyledTableRow(e.Path, e.Guid, e.Age));
            }

            // The table is hidden rather than left out, so the control list below is the same in
            // every case.
            table.Visible = hasSymbols;

            content.Controls.Add(
                new P(hasSymbols ? "The following symbols have been indexed in this package:" : "No symbols in this package have been indexed."),
                new InfoBox(
                    InfoBoxType.Warning,
                    "No symbols in this package have been indexed, but this package does have symbols. ",
                    "It may be possible to fix this by re-indexing the symbols in this feed from the ",
                    new A(Feeds.Manage.ManageFeedPropertiesPage.BuildUrl(this.PackageFeed.FeedId), "manage feed page") { Target = "_top" },
                    "."
                )
                {
                    // Appears only when nothing is indexed yet the package record says it carries
                    // symbols.
                    Visible = !hasSymbols && packageFile.Symbols_Indicator
                },
                table,
                new InfoBox(
                    InfoBoxType.Hint,
                    "Note that portable PDB files do not support source code embedded in a NuGet package. ",
                    "If you would like to debug into the source code associated with a portable PDB file, consider using a build tool such as ",
                    new A("https://github.com/ctaggart/SourceLink", "SourceLink") { Target = "_blank" },
                    " to embed source file URLs (or the files themselves) during compilation."
                )
                {
                    // Shown only alongside a non-empty table, since the advice concerns the listed
                    // PDB files.
                    Visible = hasSymbols
                }
            );
        }
    }
}

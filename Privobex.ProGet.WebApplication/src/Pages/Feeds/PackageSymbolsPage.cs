/*
 * Renders a modal listing the symbol files indexed for one package version in a feed, selected by
 * FeedId, PackageId and PackageVersion from the query string. BuildUrl builds the link that
 * carries those three arguments. CreateChildControls loads the package and its symbols with one
 * stored procedure call, then shows a sorted table or a message saying nothing is indexed.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.Pages.Feeds
{
    [ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
    [CanonicalUrl("/packages/view-symbols")]
    internal sealed class PackageSymbolsPage : ProGetPageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string PackageId { get; set; }
        [QueryStringArgument]
        public string PackageVersion { get; set; }
        /// <summary>
        /// Returns the non-nullable query argument, so the feed scope this page reports is never
        /// null.
        /// </summary>
        int? IScopedByFeed.FeedId
        {
            get { return this.FeedId; }
        }

        public static string BuildUrl(int feedId, string packageId, string packageVersion)
        {
            return PageBase.BuildBaseUrl<PackageSymbolsPage>(
                PageBase.Arg("FeedId", feedId),
                PageBase.Arg("PackageId", packageId),
                PageBase.Arg("PackageVersion", packageVersion)
            );
        }

        protected override void CreateChildControls()
        {
            var symbols = Data.StoredProcs.Packages_GetPackage(this.FeedId, this.PackageId, this.PackageVersion).Execute();
            // First throws if the procedure returns no package row, so an unknown feed, id or
            // version fails here instead of rendering an empty modal.
            var package = symbols.Packages_Extended.First();
            this.Title = string.Format("Symbols in {0}.{1}", package.Package_Id, package.Version_Text);

            // Each row becomes a Guid, a path of folder plus "/" plus file name, and the age,
            // sorted by that joined path; building the Guid throws if a stored id is not in a form
            // Guid accepts.
            var list = from s in symbols.Symbols
                       let guid = new Guid(s.Symbol_Id)
                       let path = s.Package_SymbolFilePath_Text + "/" + s.SymbolFileName_Text
                       let age = s.Symbol_Age
                       orderby path
                       select new { Guid = guid, Path = path, Age = age };

            var table = new StyledTable(new StyledTableHeaderRow("Path", "Guid", "Age"));
            // The query is deferred, so a flag set inside the loop detects an empty result without
            // enumerating the query twice; the flag drives both the table's visibility and which
            // message is shown.
            bool hasAnyRows = false;

            foreach (var sym in list)
            {
                hasAnyRows = true;
                table.Rows.Add(new StyledTableRow(sym.Path, sym.Guid, sym.Age));
            }

            table.Visible = hasAnyRows;

            MainContent.Add(
                new P(hasAnyRows ? "The following symbols have been indexed in this package:" : "No symbols in this package have been indexed."),
                table,
                new ActionButtonContainer(new CloseModalButtonLink { InnerText = "Close" })
            );
        }
    }
}

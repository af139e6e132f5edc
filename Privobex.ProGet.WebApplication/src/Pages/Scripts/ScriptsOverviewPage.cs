/*
 * Renders a table of deployment scripts, with inactive ones included only when the query string
 * asks for them. Each row links to the script's details, opens a modal usage summary and offers a
 * delete link. A footer row toggles the inactive filter by reloading with the opposite flag and
 * opens a modal for creating a script. The delete and create modals name the table in
 * UpdateOnClose, and PartialRender writes only that table.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Scripts
{
    [PageTitle("Deployment Scripts")]
    [CanonicalUrl("/scripts")]
    internal sealed class ScriptsOverviewPage : ProGetPageBase
    {
        private StyledTable tblScripts;

        public override ResourceVersion TargetClientResourceVersion => PrivobexLibCR.Versions.jq171;

        [YNQueryStringArgument(IsOptional = true)]
        public bool IncludeInactive { get; set; }

        public static string BuildUrl(bool includeInactive = false)
        {
            return BuildBaseUrl<ScriptsOverviewPage>(
                Arg(nameof(IncludeInactive), includeInactive)
            );
        }

        protected override void CreateChildControls()
        {
            // IncludeInactive is converted to the Y or N flag that the procedure takes as its
            // second argument.
            var scripts = StoredProcs.Scripts_GetScripts("N", this.IncludeInactive ? "Y" : "N").Execute();

            // The table is assigned before the loop because each row's delete link and the
            // footer's create link refer to it through UpdateOnClose.
            this.tblScripts = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("Script") { ColumnSpan = 3 }
                )
            );

            foreach (Scripts_Extended script in scripts)
            {
                // The (object) cast gives both branches of the conditional one type, since one is
                // a ModalHyperLink and the other a string. A count of 1 reads "used by 1 step" and
                // a count of 3 reads "used by 3 steps".
                this.tblScripts.Rows.Add(new StyledTableRow(
                    new A(script.Script_Name) { Href = ScriptDetailsPage.BuildUrl(script.Script_Id) },
                    script.Usage_Count > 0
                        ? (object)new ModalHyperLink()
                        {
                            Text = string.Format("used by {0} step{1}", script.Usage_Count, script.Usage_Count == 1 ? string.Empty : "s"),
                            NavigateUrl = ScriptUsagePage.BuildUrl(script.Script_Id)
                        }
                        : "not in use",
                    new StyledTableCell(new ModalHyperLink { CssClass = "small-delete-button", NavigateUrl = DeleteScriptPage.BuildUrl(script.Script_Id), UpdateOnClose = this.tblScripts }) { Width = 35 }
                ));
            }

            // Only one of the two toggle buttons is visible, depending on IncludeInactive. The
            // cell spans three columns to match the header.
            this.tblScripts.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell(
                        new ActionButtonContainer(
                            new ButtonLink { InnerText = "Show Inactive", Href = BuildUrl(true), Visible = !IncludeInactive },
                            new ButtonLink { InnerText = "Hide Inactive", Href = BuildUrl(false), Visible = IncludeInactive },
                            new OpenModalButtonLink { InnerText = "Create Script", Href = CreateOrUpdateScriptPage.BuildUrl(null), UpdateOnClose = this.tblScripts }
                        )
                    )
                    {
                        ColumnSpan = 3
                    }
                )
            );

            this.MainContent.Add(
                new PageHeading { Title = this.Title },
                this.tblScripts
            );
        }

        /// <summary>
        /// Writes just the table rather than the whole page.
        /// </summary>
        protected override void PartialRender(HtmlTextWriter writer, string data)
        {
            this.tblScripts.RenderControl(writer);
        }
    }
}

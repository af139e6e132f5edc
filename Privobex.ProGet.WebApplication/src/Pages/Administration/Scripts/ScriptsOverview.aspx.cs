/*
 * Lists deployment scripts in two tables: custom scripts (System_Indicator "N") and system scripts
 * ("Y"). Scripts with any other indicator appear in neither table. Only the custom table gets
 * usage, delete, create and show/hide-inactive controls. The custom table is kept in a field so
 * that PartialRender can redraw it alone after a create or delete modal closes.
 * CreateChildControls must therefore run before PartialRender.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Scripts
{
    [SecuredTaskRequired(SecuredTask.Admin_ViewScripts)]
    [CanonicalUrl("/scripts")]
    [PageTitle("Deployment Scripts")]
    internal sealed class ScriptsOverviewPage : ProGetPageBase
    {
        /// <summary>
        /// This is set in CreateChildControls and read by PartialRender. It stays null until
        /// CreateChildControls has run.
        /// </summary>
        private StyledTable tblCustomScripts;

        [YNQueryStringArgument(IsOptional = true)]
        public bool IncludeInactive { get; set; }

        public static string BuildUrl(bool includeInactive = false)
        {
            return BuildBaseUrl<ScriptsOverviewPage>(Arg("IncludeInactive", includeInactive));
        }

        protected override void CreateChildControls()
        {
            // Inactive scripts are fetched only when IncludeInactive is set. Toggling it reloads
            // the page with a different query argument.
            var scripts = StoredProcs.Scripts_GetScripts("Y", this.IncludeInactive ? "Y" : "N").Execute();

            this.tblCustomScripts = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("Custom Scripts") { ColumnSpan = 4 }
                )
            );

            foreach (var s in scripts.Where(s => s.System_Indicator == "N"))
            {
                this.tblCustomScripts.Rows.Add(
                    new StyledTableRow(
                        new A(s.Script_Name) { Href = ScriptDetailsPage.BuildUrl(s.Script_Id) },
                        (((YNIndicator)s.EmbedInPackage_Indicator) == true ? string.Empty : "Not ") + "Embedded",
                        s.Usage_Count > 0 ?
                            new ModalHyperLink { Text = string.Format("used by {0} step{1}", s.Usage_Count, s.Usage_Count == 1 ? string.Empty : "s"), NavigateUrl = ScriptUsagePage.BuildUrl(s.Script_Id) }
                            : (object)"not in use",
                        new StyledTableCell(
                            new ModalHyperLink
                            {
                                CssClass = "small-delete-button",
                                NavigateUrl = DeleteScriptPage.BuildUrl(s.Script_Id),
                                UpdateOnClose = this.tblCustomScripts
                            }
                        ) { Width = 35  }
                     )
                );
            }

            // A count of 1 means only the header row exists, so there were no custom scripts. This
            // check must come before the button row is added below, or the count would never be 1.
            if (this.tblCustomScripts.Rows.Count == 1)
            {
                this.tblCustomScripts.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("There are no scripts to display.") { ColumnSpan = 3 }
                    )
                );
            }

            var createButton = new OpenModalButtonLink 
            {
                InnerText = "Create Script",
                Href = CreateOrUpdateScriptPage.BuildUrl(null),
                UpdateOnClose = this.tblCustomScripts
            };

            this.tblCustomScripts.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell(
                        new ActionButtonContainer(
                            new ButtonLink { InnerText = "Show Inactive", Href = BuildUrl(true), Visible = !this.IncludeInactive },
                            new ButtonLink { InnerText = "Hide Inactive", Href = BuildUrl(false), Visible = this.IncludeInactive },
                            createButton
                        )
                    ) { ColumnSpan = 4 }
                )
            );

            // System scripts have no delete, embed or create controls, and no empty-table message.
            var tblSystemScripts = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("System Scripts") { ColumnSpan = 2 }
                )
            );

            foreach (var s in scripts.Where(s => s.System_Indicator == "Y"))
            {
                tblSystemScripts.Rows.Add(
                    new StyledTableRow(
                        new A(s.Script_Name) { Href = ScriptDetailsPage.BuildUrl(s.Script_Id) },
                        s.Usage_Count > 0 ?
                            new ModalHyperLink { Text = string.Format("used by {0} step{1}", s.Usage_Count, s.Usage_Count == 1 ? string.Empty : "s"), NavigateUrl = ScriptUsagePage.BuildUrl(s.Script_Id) }
                            : (object)"not in use"
                    )
                );
            }

            this.MainContent.Add(
                new Breadcrumb(
                    Tuple.Create("Administration", AdministrationOverviewPage.BuildUrl()),
                    Tuple.Create("Scripts", string.Empty)
                ),
                new PageHeading { Title = this.Title },
                this.tblCustomScripts,
                tblSystemScripts
            );
        }

        /// <summary>
        /// Renders only the custom scripts table for partial updates, using the instance built in
        /// CreateChildControls.
        /// </summary>
        protected override void PartialRender(HtmlTextWriter writer, string data)
        {
            this.tblCustomScripts.RenderControl(writer);
        }
    }
}

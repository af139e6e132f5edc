/*
 * Shows one script's settings, parameters and latest contents, and lets users edit them unless it
 * is a system script. CreateChildControls loads the script and its parameters with one
 * stored-procedure call, then builds three tables from that result. A single flag, true only when
 * System_Indicator is "N", hides every edit, add and delete control for system scripts. Parameter
 * deletes go through the DeleteParameter Ajax method, which needs a stronger permission than
 * viewing the page.
 */
using System;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.Serialization;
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
    [CanonicalUrl("/scripts/script")]
    internal sealed class ScriptDetailsPage : ProGetPageBase
    {
        [QueryStringArgument]
        public int ScriptId { get; set; }

        public static string BuildUrl(int scriptId)
        {
            return BuildBaseUrl<ScriptDetailsPage>(Arg("ScriptId", scriptId));
        }

        protected override void CreateChildControls()
        {
            // One call returns both the script row and its parameter rows, so the page never
            // queries parameters separately.
            var data = StoredProcs.Scripts_GetScript(this.ScriptId).Execute();
            // Enumerable.First throws when the result has no script row, so an unknown ScriptId
            // fails here rather than rendering an empty page.
            var script = data.Scripts_Extended.First();
            var parameters = data.ScriptParameters;

            // Any value other than "N", including "Y" or null, makes the page read-only.
            bool isEditable = script.System_Indicator == "N";
            this.Title = string.Format("{0} Script", script.Script_Name);

            var tblDetails = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("Script Details") { ColumnSpan = 2 }
                ),
                new StyledTableRow(
                    new B("Name"),
                    script.Script_Name
                ),
                new StyledTableRow(
                    new B("Active"),
                    new ProGet.WebApplication.Controls.StatusImg
                    {
                        Status = script.Active_Indicator == "Y" ? StatusType.Ok : StatusType.Stop
                    }
                ),
                new StyledTableRow(
                    new B("Type"),
                    script.EmbedInPackage_Indicator == "Y" ? "Embedded (runs on remote server)" : "Local (runs on ProGet server)"
                ),
                new StyledTableRow(
                    new B("Latest Version"),
                    script.Latest_Version == null ? (object)new I("none") : new Span(string.Format("{0} (last edit {1} by {2})", script.Latest_Version, script.LatestEditOn_Date.Value.ToLocalTime(), script.LatestEditBy_User_Name))
                )
                { Visible = script.System_Indicator == "N" },
                new StyledTableRow(
                    new StyledTableCell(
                        new ActionButtonContainer(
                            new OpenModalButtonLink
                            {
                                InnerText = "Edit",
                                Href = CreateOrUpdateScriptPage.BuildUrl(this.ScriptId),
                                RefreshOnClose = true
                            }
                        )
                    ) { ColumnSpan = 2 }
                )
                { Visible = isEditable }
            );

            var tblParameters = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("Parameters") { ColumnSpan = 3 }
                )
            );

            // Each row has three cells: name, description (null becomes empty) and a 50-wide cell
            // holding the edit and delete icons, which are hidden for system scripts.
            foreach (var p in parameters)
            {
                tblParameters.Rows.Add(
                    new StyledTableRow(
                        p.Parameter_Name,
                        p.Description_Text ?? string.Empty,
                        new StyledTableCell(
                            new ModalHyperLink { CssClass = "small-edit-button", NavigateUrl = CreateOrUpdateParameterPage.BuildUrl(p.Script_Id, p.Sequence_Number), Visible = isEditable },
                            new ActionHyperLink
                            {
                                CssClass = "small-delete-button",
                                ConfirmationMessage = "Are you sure you want to delete this parameter?",
                                ActionHandler = ActionHandlerDirective.Create(DeleteParameter, p.Script_Id, p.Sequence_Number),
                                UpdateOnClose = tblParameters,
                                Visible = isEditable
                            }
                        )
                        { Width = 50  }
                    )
                );
            }

            // The Add row spans all three parameter columns and is left out entirely for system
            // scripts, not just hidden.
            if (isEditable)
            {
                tblParameters.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(
                            new ActionButtonContainer(
                                new OpenModalButtonLink
                                {
                                    InnerText = "Add",
                                    Href = CreateOrUpdateParameterPage.BuildUrl(this.ScriptId),
                                    RefreshOnClose = true
                                }
                            )
                        ) { ColumnSpan = 3 }
                    )
                );
            }

            var tblScriptContent = new StyledTable(
                new StyledTableHeaderRow(
                    script.System_Indicator == "Y" ? "Script" : "Latest Version"
                ),
                new StyledTableRow(
                    new CodeTextBox
                    {
                        Width = System.Web.UI.WebControls.Unit.Percentage(100),
                        Height = 250,
                        ReadOnly = true,
                        Mode = "PowerShell",
                        Text = script.Latest_Contents == null ? string.Empty : Encoding.UTF8.GetString(script.Latest_Contents)
                    }
                ),
                new StyledTableRow(
                    new ActionButtonContainer(
                        new OpenModalButtonLink
                        {
                            InnerText = "Edit",
                            Href = EditScriptVersionPage.BuildUrl(this.ScriptId),
                            ModalHeight = 500
                        }
                    )
                )
                { Visible = isEditable }
            );

            // The last breadcrumb entry gets an empty URL because it stands for the current page.
            this.MainContent.Add(
                new Breadcrumb(
                    Tuple.Create("Administration", AdministrationOverviewPage.BuildUrl()),
                    Tuple.Create("Scripts", ScriptsOverviewPage.BuildUrl()),
                    Tuple.Create(script.Script_Name, string.Empty)
                ),
                new PageHeading { Title = this.Title },
                tblDetails,
                tblParameters,
                tblScriptContent
            );
        }

        #region Ajax / Event Delegates

        /// <summary>
        /// This is callable by Ajax, but it requires Admin_ManageScripts rather than the
        /// Admin_ViewScripts needed to open the page. It is static, so it uses only its arguments
        /// and no page state.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(SecuredTask.Admin_ManageScripts)]
        private static void DeleteParameter(int sid, int seq)
        {
            StoredProcs.Scripts_DeleteParameter(sid, seq).Execute();
        }

        #endregion
    }
}

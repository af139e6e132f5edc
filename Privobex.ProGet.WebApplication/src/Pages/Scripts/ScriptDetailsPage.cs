/*
 * Non-modal page showing one script's details, parameters and latest contents as three styled
 * tables. A single Scripts_GetScript call supplies both the script row and its parameter rows. The
 * Edit buttons and the per-parameter links open the create/update, parameter, delete-parameter and
 * version modals. The details Edit button and the parameter Add button set RefreshOnClose, so this
 * page reloads once those modals close.
 */
using System;
using System.Linq;

using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using System.Text;
using System.Collections;
using System.Collections.Generic;

namespace Privobex.ProGet.WebApplication.Pages.Scripts
{
    /// <summary>
    /// Shows the details of a Script.
    /// </summary>
    [CanonicalUrl("/scripts/script")]
    internal sealed class ScriptDetailsPage : ProGetPageBase
    {
        [QueryStringArgument]
        public int ScriptId { get; set; }

        public static string BuildUrl(int scriptId)
        {
            return BuildBaseUrl<ScriptDetailsPage>(
                Arg("ScriptId", scriptId)
            );
        }

        public override ResourceVersion TargetClientResourceVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }
        
        protected override void CreateChildControls()
        {
            var scripts = StoredProcs.Scripts_GetScript(this.ScriptId).Execute();
            // First throws when the id matches no script, so the page fails instead of rendering
            // empty tables.
            Scripts_Extended script = scripts.Scripts_Extended.First();
            // Parameter rows come from the same result as the script, so no second database call
            // is needed.
            IEnumerable<ScriptParameters> parameters = scripts.ScriptParameters;

            this.Title = string.Format("{0} Script", script.Script_Name);
            
            // Two-column label and value table. Active and Type test for "Y", so any other value
            // shows Inactive or Local. The Latest Version row shows "none" when Latest_Version is
            // null; otherwise it dereferences LatestEditOn_Date.Value, so the code relies on a
            // date being present whenever a version exists, converting it with ToLocalTime on the
            // server.
            var stbDetails = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("Script Details")
                    {
                        ColumnSpan = 2
                    }
                ),
                new StyledTableRow(
                    new B("Name"),
                    script.Script_Name
                ),
                new StyledTableRow(
                    new B("Active"),
                    new StatusImg
                    {
                        Status = (script.Active_Indicator == "Y") ? StatusType.Active : StatusType.Inactive
                    }
                ),
                new StyledTableRow(
                    new B("Type"),
                    (script.EmbedInPackage_Indicator == "Y") ? "Embedded (runs on remote server)" : "Local (runs on ProGet server)"
                ),
                new StyledTableRow(
                    new B("Latest Version"),
                    (script.Latest_Version == null) 
                        ? (object)new I("none") 
                        : (object)new Span(string.Format("{0} (last edit {1} by {2})", script.Latest_Version, script.LatestEditOn_Date.Value.ToLocalTime(), script.LatestEditBy_User_Name))
                ),
                new StyledTableRow(
                    new StyledTableCell(new ActionButtonContainer(
                        new OpenModalButtonLink
                        {
                            InnerText = "Edit",
                            Href = CreateOrUpdateScriptPage.BuildUrl(this.ScriptId),
                            RefreshOnClose = true
                        }
                    ))
                    {
                        // Spanning both columns places the Edit button across the whole label and
                        // value width.
                        ColumnSpan = 2
                    }
                )
            );

            // Three columns per parameter: name, description and a cell holding the edit and
            // delete links; the header spans all three.
            var stbParameters = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("Parameters")
                    {
                        ColumnSpan = 3
                    }
                )
            );

            // One row per parameter, in the order the stored procedure returns them; an empty list
            // leaves only the header and the Add row.
            foreach (var parameter in parameters)
            {
                // A null description becomes an empty string so the cell still renders. Both links
                // are built from the row's own Script_Id and Sequence_Number, the same pair
                // DeleteParameterPage requires.
                stbParameters.Rows.Add(new StyledTableRow(
                    parameter.Parameter_Name,
                    parameter.Description_Text ?? string.Empty,
                    new StyledTableCell(
                        new ModalHyperLink
                        {
                            CssClass = "small-edit-button",
                            NavigateUrl = CreateOrUpdateParameterPage.BuildUrl(
                                parameter.Script_Id, 
                                parameter.Sequence_Number
                            )
                        },
                        new ModalHyperLink
                        {
                            CssClass = "small-delete-button",
                            NavigateUrl = DeleteParameterPage.BuildUrl(
                                parameter.Script_Id, 
                                parameter.Sequence_Number
                            )
                        }
                    )
                    {
                        // A fixed width keeps the cell narrow enough for the two small icon links.
                        Width = 50
                    }
                ));
            }

            // add the ability to add new parameters
            stbParameters.Rows.Add(new StyledTableRow(
                new StyledTableCell(new ActionButtonContainer(
                    new OpenModalButtonLink
                    {
                        InnerText = "Add",
                        Href = CreateOrUpdateParameterPage.BuildUrl(this.ScriptId),
                        RefreshOnClose = true
                    }
                ))
                {
                    // The Add row spans all three columns, and its URL is built from the script id
                    // alone, without the sequence number the per-row edit links pass.
                    ColumnSpan = 3
                }
            ));

            // The contents table shows the decoded latest version read-only, with an empty box
            // when there is none. Its Edit button opens the version editor without a version
            // argument and with a height of 500, and unlike the other buttons it does not set
            // RefreshOnClose.
            var stbContents = new StyledTable(
                new StyledTableHeaderRow(
                    "Latest Version"
                ),
                new StyledTableRow(
                    new CodeTextBox
                    {
                        ReadOnly = true,
                        Mode = CodeEditorMode.PowerShell,
                        Text = script.Latest_Contents != null ? Encoding.UTF8.GetString(script.Latest_Contents) : string.Empty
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
            );
            
            // The heading reuses the Title assigned near the top of this method, so that
            // assignment must happen before this call.
            this.MainContent.Add(
                new PageHeading
                {
                    Title = this.Title
                },
                stbDetails,
                stbParameters,
                stbContents
            );
        }
    }
}

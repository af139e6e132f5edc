/*
 * Modal page that loads the variables of one scope (system-wide, an environment, a server, a
 * project or a project release), shows them in a table run by a client script, and writes the
 * edited set back on save. GetVariablesAndSetTitle picks the scope from the query-string ids and
 * sets the title. CreateChildControls builds two hidden fields that the script fills with
 * URL-encoded name=value pairs and per-name option flags. The Save handler parses both fields,
 * deletes the variables that are missing, creates or updates the rest, and closes the modal. The
 * project lookup is lazy, so the feed id and the project branch share one stored-procedure call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.ProGet.Data.StoredProcedures.Environments_GetEnvironment;
using Privobex.ProGet.Data.StoredProcedures.Projects_GetProject;
using Privobex.ProGet.Data.StoredProcedures.Releases_GetRelease;
using Privobex.ProGet.Data.StoredProcedures.Servers_GetServer;
using Privobex.ProGet.Data.StoredProcedures.Variables_GetVariables;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.ClientResources;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Variables
{
    [CanonicalUrl("/administration/variables/edit")]
    [ModalPage]
    internal sealed class EditVariablesPage : ProGetPageBase, IScopedByProject, IScopedByFeed, IScopedByEnvironment
    {
        /// <summary>
        /// Deferred so Projects_GetProject runs only when the feed id or the project title is
        /// needed, and at most once per page instance.
        /// </summary>
        private Lazy<Projects_GetProject_Output> projectInfo;

        public EditVariablesPage()
        {
            // The lambda reads ProjectId when Value is first used, not at construction, so it sees
            // the value bound from the query string rather than the default null.
            this.projectInfo = new Lazy<Projects_GetProject_Output>(() => StoredProcs.Projects_GetProject(this.ProjectId, null, null).Execute());
        }

        [Web.HttpArgs.QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }
        [Web.HttpArgs.QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }
        [Web.HttpArgs.QueryStringArgument(IsOptional = true)]
        public int? ProjectId { get; set; }
        [Web.HttpArgs.QueryStringArgument(IsOptional = true)]
        public string ReleaseNumber { get; set; }

        /// <summary>
        /// Queries only when a project is in scope and takes the feed of the first project row;
        /// without a ProjectId no query runs.
        /// </summary>
        int? IScopedByFeed.FeedId => (this.ProjectId != null) ? this.projectInfo.Value.Projects_Extended.First().Feed_Id : (int?)null;
        int? IScopedByProject.ProjectId => this.ProjectId;
        int? IScopedByEnvironment.EnvironmentId => this.EnvironmentId;

        /// <summary>
        /// Each argument matches the query-string property of the same name, so links built here
        /// bind back onto this page's scope.
        /// </summary>
        public static string BuildUrl(int? environmentId = null, int? serverId = null, int? projectId = null, string releaseNumber = null)
        {
            return BuildBaseUrl<EditVariablesPage>(
                Arg("EnvironmentId", environmentId),
                Arg("ServerId", serverId),
                Arg("ProjectId", projectId),
                Arg("ReleaseNumber", releaseNumber)
            );
        }
        protected override void CreateChildControls()
        {
            // Loaded once before the controls are built, so the save handler (for deletions) and
            // the client JSON both work from the same captured list.
            var variables = GetVariablesAndSetTitle();

            // The client script writes the edited state back to the server through these hidden
            // fields; their ClientIDs are passed to the script in the JSON below.
            var txtVariables = new HiddenField { ID = "txtVariables" };
            var txtOptions = new HiddenField { ID = "txtOptions" };

            var ctlNoVariables = new Div("There are no variables to display.") { Style = "float: left;" };
            var btnAddVariable = new ButtonLink
            {
                InnerText = "Add",
                Href = "#add"
            };

            var tblVariables = new StyledTable(
                new StyledTableHeaderRow("Name", "Value", new StyledTableHeaderCell("PowerShell", new ElementAttribute("class", "ps-column")), new StyledTableHeaderCell("Config Files", new ElementAttribute("class", "cfg-column")), new StyledTableHeaderCell(new ElementAttribute("class", "del-column")))
            ) { EnableViewState = false };

            // A single placeholder row spans all five header columns and holds the empty-state
            // text and the Add button.
            tblVariables.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell(
                        new ActionButtonContainer(
                            ctlNoVariables,
                            btnAddVariable
                        )
                    )
                    {
                        ColumnSpan = 5
                    }
                )
            );
            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                Href = "#save"
            };
            btnSave.Click += new EventHandler(
                (s, e) =>
                {
                    // Splits the field on '&' and each piece on '=', URL-unescaping both sides.
                    // Pieces without exactly one '=' are dropped, and for a repeated name only the
                    // first is kept. For example, "a=1&b=2&a=3&x" yields a=1 and b=2.
                    var vars = txtVariables.Value.Split('&')
                        .Select(p => p.Split('='))
                        .Where(p => p.Length == 2)
                        .Select(p => new
                        {
                            Name = Uri.UnescapeDataString(p[0]),
                            Value = Uri.UnescapeDataString(p[1])
                        })
                        .GroupBy(v => v.Name)
                        .Select(g => g.First());

                    // Each option value is two characters: the first is the PowerShell flag and
                    // the second the config-files flag, each kept as a one-character string. For
                    // example, "a=YN" gives PowerShell "Y" and Config "N".
                    var opts = txtOptions.Value.Split('&')
                        .Select(p => p.Split('='))
                        .Where(p => p.Length == 2)
                        .Select(
                            p => new
                            {
                                Name = Uri.UnescapeDataString(p[0]),
                                PowerShell = p[1][0].ToString(),
                                Config = p[1][1].ToString()
                            }
                        )
                        .GroupBy(v => v.Name)
                        .Select(g => g.First());

                    // Inner join on name, ignoring case, so a variable is saved only if it appears
                    // in both hidden fields. The case-insensitive dictionary is what the deletion
                    // check below looks names up in.
                    var toUpdate = vars.Join(opts, v => v.Name, v => v.Name, (v1, v2) => new { v1.Name, v1.Value, v2.PowerShell, v2.Config}, StringComparer.OrdinalIgnoreCase).ToDictionary(v => v.Name, StringComparer.OrdinalIgnoreCase);

                    // Every loaded variable whose name is absent from the submitted set is deleted
                    // from this scope before the create-or-update pass runs.
                    foreach (var v in variables.Where(v => toUpdate.ContainsKey(v.Variable_Name) == false))
                    {
                        StoredProcs.Variables_DeleteVariable(v.Variable_Name, this.ProjectId, ReleaseNumber, this.EnvironmentId, this.ServerId).Execute();
                    }

                    foreach (var v in toUpdate.Values)
                    {
                        // Argument order differs from the delete call: environment, server,
                        // project, then release here.
                        StoredProcs.Variables_CreateOrUpdateVariable(v.Name, v.Value, this.EnvironmentId, this.ServerId, this.ProjectId, this.ReleaseNumber, v.PowerShell, v.Config).Execute();
                    }

                    this.CloseModalWindow(false);
                }
            );
            this.MainContent.Add
            (
                txtVariables,
                txtOptions,
                tblVariables,
                new ActionButtonContainer
                (
                    btnSave,
                    new CloseModalButtonLink()
                )
            );

            this.IncludeClientResource(
                new JavascriptResource
                {
                    ResourcePath = "~/resources/scripts/proget_editvariables.js",
                    CompatibleVersions = { PrivobexLibCR.Versions.jq171, },
                    Dependencies = {
                        new StylesheetResource
                        {
                            ResourcePath = "~/resources/scripts/proget_editvariables.css",
                            CompatibleVersions = { PrivobexLibCR.Versions.jq171, }
                        }
                    }
                }
            );

            this.AdditionalHeadContent.Add(
                new Privobex.Web.Controls.RenderJQueryDocReadyDelegator(
                    w =>
                    {
                        // Emits a call to proget_editvariables({...}); that runs on jQuery
                        // document ready and hands the script the element ids plus the current
                        // variables.
                        w.Write("proget_editvariables(");
                        // Each variable's ps and cfg flags become booleans that are true only when
                        // the stored indicator is exactly "Y".
                        Privobex.PrivobexLib.Util.JavaScript.WriteJson(
                            w,
                            new
                            {
                                variablesId = tblVariables.ClientID,
                                valuesId = txtVariables.ClientID,
                                optionsId = txtOptions.ClientID,
                                addId = btnAddVariable.ClientID,
                                saveId = btnSave.ClientID,
                                noVarsId = ctlNoVariables.ClientID,
                                variables = variables.Select(v => new KeyValuePair<string, object>(v.Variable_Name, new { value = v.Variable_Value, ps = (v.ExportToPowerShell_Indicator == "Y"), cfg = (v.ApplyToConfigFiles_Indicator == "Y") }))
                            }
                        );
                        w.Write(");");
                    }
                )
            );
        }

        /// <summary>
        /// Branch order decides the scope when several ids are given: EnvironmentId wins over
        /// ServerId, which wins over ProjectId, and ReleaseNumber matters only alongside ProjectId.
        /// For example, EnvironmentId=3&amp;ProjectId=7 loads environment 3's variables. With no
        /// ids at all, the system variables load even if a ReleaseNumber is present.
        /// </summary>
        private IEnumerable<Variables_Extended> GetVariablesAndSetTitle()
        {
            IEnumerable<Variables_Extended> variables;

            if (this.EnvironmentId == null && this.ServerId == null && this.ProjectId == null)
            {
                this.Title = "Edit System Variables";

                // All-null arguments select the system-wide variables.
                variables = StoredProcs.Variables_GetVariables(null, null, null, null).Execute();
            }
            else if (this.EnvironmentId != null)
            {
                Environments_GetEnvironment_Output e = StoredProcs.Environments_GetEnvironment(this.EnvironmentId).Execute();
                variables = e.Variables_Extended;

                this.Title = string.Format("Edit {0} Variables", e.Environments.First().Environment_Name);
            }
            else if (this.ServerId != null)
            {
                Servers_GetServer_Output s = StoredProcs.Servers_GetServer(this.ServerId).Execute();
                variables = s.Variables_Extended;

                this.Title = string.Format("Edit {0} Variables", s.Servers.First().Server_Name);
            }
            else if (this.ProjectId != null && string.IsNullOrEmpty(this.ReleaseNumber))
            {
                // Reuses the lazy lookup, so if the feed id was already read, no second query
                // runs.
                Projects_GetProject_Output p = this.projectInfo.Value;
                variables = p.Variables_Extended;

                this.Title = string.Format("Edit {0} Variables", p.Projects_Extended.First().Project_Name);
            }
            else if (this.ProjectId != null && !string.IsNullOrEmpty(this.ReleaseNumber))
            {
                Releases_GetRelease_Output relOut = StoredProcs.Releases_GetRelease(this.ProjectId, this.ReleaseNumber).Execute();
                variables = relOut.Variables_Extended;

                Releases_Extended release = relOut.Releases_Extended.First();
                // Takes the project name and release number from the first release row.
                this.Title = $"Edit {release.Project_Name} {release.Release_Number} Variables";
            }
            else
            {
                throw new ArgumentException();
            }

            return variables;
        }
    }
}

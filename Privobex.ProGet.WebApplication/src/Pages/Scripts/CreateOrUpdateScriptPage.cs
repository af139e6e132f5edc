/*
 * Renders a modal form for a script's name and two yes/no flags, and saves it through one stored
 * procedure that both creates and updates. When ScriptId is present, the script row is loaded
 * first to retitle the page and prefill the controls; otherwise the controls keep their defaults,
 * an empty name with both boxes checked. The Save handler stores the flags as "Y" or "N" strings,
 * then either redirects to this same page with the new id after a create, or closes the modal
 * after an update.
 */
using System.Linq;
using System.Web.Security;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using IF = Privobex.Web.Controls.FormFields;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Scripts
{
    /// <summary>
    /// Creates a script (if the ScriptId argument is not specified) or updates an existing script.
    /// </summary>
    [CanonicalUrl("/scripts/script/edit")]
    [ModalPage]
    [PageTitle("Create Script")]
    internal sealed class CreateOrUpdateScriptPage : ProGetPageBase
    {
        /// <summary>
        /// The optional query-string id chooses the mode for everything below: null means create, a
        /// value means edit that script.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ScriptId { get;set; }
        
        public static string BuildUrl(int? scriptId = null)
        {
            return BuildBaseUrl<CreateOrUpdateScriptPage>(
                Arg("ScriptId", scriptId)
            );
        }

        public override ResourceVersion TargetClientResourceVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }

        protected override void CreateChildControls()
        {
            Scripts_Extended script = null;

            if (this.ScriptId != null)
            {
                // The script is read through the same stored procedure used by the other script
                // pages; only its first result row is used here.
                var scripts = StoredProcs.Scripts_GetScript(this.ScriptId).Execute();
                // First throws when the procedure returns no row, so an unknown ScriptId makes the
                // page fail rather than fall back to create mode.
                script = scripts.Scripts_Extended.First();

                this.Title = string.Format("Edit {0} Script", script.Script_Name);
            }

            var txtName = new ValidatingTextBox
            { 
                Required = true,
                Text = script != null ? script.Script_Name : null
            };
            
                
            // Starts checked so a new script defaults to remote execution; for an existing script
            // the next statement overrides it from the stored indicator.
            var chkEmbedInPackage = new CheckBox
            { 
                Text = "Execute on remote server",
                Checked = true
            };

            // Only the exact string "Y" counts as checked; any other value, including null, leaves
            // the box unchecked.
            if (script != null)
                chkEmbedInPackage.Checked = script.EmbedInPackage_Indicator == "Y";

            var chkActive = new CheckBox
            {
                Text = "Script is active",
                Checked = true 
            };

            // Same rule as the embed flag: only "Y" marks the script active, and new scripts
            // default to active.
            if (script != null)
                chkActive.Checked = script.Active_Indicator == "Y";
                
            var btnSave = new PostBackButtonLink
            { 
                InnerText = "Save"
            };

            // The handler reads this.ScriptId when it runs, so a null id makes the procedure
            // create a row and return its id through Value. For example, saving a new script that
            // receives id 7 redirects the browser to BuildUrl(7), which reopens this page in edit
            // mode for that script.
            btnSave.Click += (s, e) =>
                {
                    var scriptId = StoredProcs.Scripts_CreateOrUpdateScript(this.ScriptId, txtName.Text, chkEmbedInPackage.Checked ? "Y" : "N", chkActive.Checked ? "Y" : "N").Execute().Value;
                    
                    // After a create the page redirects to itself with the new id instead of
                    // closing, so the modal stays open on the saved script; after an update the
                    // modal is closed.
                    if (!this.ScriptId.HasValue)
                        this.Context.Response.Redirect(CreateOrUpdateScriptPage.BuildUrl(scriptId));
                    else
                        this.CloseModalWindow(false);
                };

            // Two field sets make up the form, the name first and then the options; the checkbox
            // fields set no label because each checkbox carries its own text.
            this.MainContent.Add(
                new FormFieldGroup
                {
                    FormFieldSets =
                    {
                        new StyledTwoColumnFormFieldSet
                        {
                            Description = new FormFieldSetDescription
                            {
                                Heading = "Name",
                                Text = "The name uniquely identifies this script.",
                            },

                            FormFields =
                            {                                
                                new StyledFormField
                                {
                                    LabelText = "Name:",
                                    Controls =
                                    {
                                        txtName
                                    }
                                }
                            }
                        },

                        new StyledTwoColumnFormFieldSet
                        {
                            Description = new FormFieldSetDescription
                            {
                                Heading = "Options",
                                Text = "Specify how the script should be used."
                            },

                            FormFields =
                            {
                                new StyledFormField
                                {
                                    Controls =
                                    {
                                        chkEmbedInPackage
                                    }
                                },

                                new StyledFormField
                                {
                                    Controls =
                                    {
                                        chkActive
                                    }
                                }
                            }
                        }
                    }
                },
                new ActionButtonContainer(
                    btnSave,                       
                    new CloseModalButtonLink()
                )
            );            
        }
    }
}

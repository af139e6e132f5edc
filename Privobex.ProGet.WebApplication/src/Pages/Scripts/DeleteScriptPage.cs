/*
 * Modal that deletes a script when nothing uses it, or otherwise offers to deactivate it. All
 * button and message visibility is computed once from the loaded row's Usage_Count and
 * Active_Indicator. A zero count shows the Delete button and a neutral message; a positive count
 * shows a warning that links to the usage page. Deactivation rewrites the script through the
 * create-or-update procedure with its current name and embed flag and an active flag of "N".
 */
using System.Linq;

using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Privobex.Web.ClientResources;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Scripts
{
    /// <summary>
    /// Deletes or deactivates a script.
    /// </summary>
    [CanonicalUrl("/scripts/script/delete")]
    [ModalPage]
    internal sealed class DeleteScriptPage : ProGetPageBase
    {
        [QueryStringArgument]
        public int ScriptId { get; set; }
        
        public static string BuildUrl(int scriptId)
        {
            return BuildBaseUrl<DeleteScriptPage>(
                Arg("ScriptId", scriptId)
            );
        }

        public override ResourceVersion TargetClientResourceVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }

        protected override void CreateChildControls()
        {
            // First throws when no script has this id, so the page fails before building any
            // controls.
            var scripts = StoredProcs.Scripts_GetScript(this.ScriptId).Execute();
            Scripts_Extended script = scripts.Scripts_Extended.First();
            
		    this.Title = string.Format("Delete {0}", script.Script_Name);
		    
            // Delete is offered only when Usage_Count is exactly zero. For example, a count of 3
            // with Active "Y" shows only Deactivate and Close, while a count of 0 with Active "N"
            // shows only Delete and Close.
            var btnDelete = new PostBackButtonLink 
            {
                Visible = (script.Usage_Count == 0),
                InnerText = "Delete Script"
            };

            btnDelete.Click += (s, e) =>
            {
                StoredProcs.Scripts_DeleteScript(this.ScriptId).Execute();
                this.CloseModalWindow(false);
            };

            // Deactivate is shown only while the indicator is exactly "Y", so an already inactive
            // script is not offered it again.
            var btnDeactivate = new PostBackButtonLink 
            {
                Visible = (script.Active_Indicator == "Y"),
                InnerText = "Deactivate Script"
            };

            btnDeactivate.Click += (s, e) =>
            {
                // Passes the name and embed flag from the row loaded while this request built its
                // controls, so those are saved unchanged and only the active indicator becomes
                // "N".
                StoredProcs.Scripts_CreateOrUpdateScript(script.Script_Id, script.Script_Name, script.EmbedInPackage_Indicator, "N").Execute();
                this.CloseModalWindow(false);
            };

            // The two info boxes use complementary tests on Usage_Count (greater than zero, equal
            // to zero), matching the visibility of the Delete button.
            this.MainContent.Add(
                new InfoBox
                {
                    Visible = (script.Usage_Count > 0),
                    BoxType = InfoBox.InfoBoxTypes.Warning,
                    Controls =
                    {
                        new P
                        { 
                            "This script is currently ",                           
                            new A("in use")
                            {
                                Href = ScriptUsagePage.BuildUrl(this.ScriptId)
                            },
                            " and may not be deleted.",
                            new System.Web.UI.LiteralControl(" However, you may still deactivate it to prevent its selection in new deployment steps.")
                            {
                                Visible = (script.Active_Indicator == "Y")
                            }                                
                        }
                    }
                },
                new InfoBox
                {
                    Visible = (script.Usage_Count == 0),
                    BoxType = InfoBox.InfoBoxTypes.None,
                    Controls =
                    {
                        new P("This script is not currently in use and may be deleted.")
                    }
                },
                new ActionButtonContainer(
                    btnDelete,
                    btnDeactivate,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

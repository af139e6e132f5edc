/*
 * Shows a modal that lets an admin delete an unused script or deactivate an active one. It loads
 * the script once, and Usage_Count and Active_Indicator decide what is visible. When usage is
 * zero, the page shows the Delete button and an info box. When usage is above zero, it shows a
 * warning that links to the script's usage page. Whenever the script is active, the page shows
 * Deactivate, whatever the usage. Deactivation rewrites the script through the create-or-update
 * procedure, keeping its loaded name and embed flag and setting the active flag to "N".
 */
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Scripts
{
    [CanonicalUrl("/scripts/script/delete")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageScripts)]
    [ModalPage(Width = 500, Height = 300)]
    internal sealed class DeleteScriptPage : ProGetPageBase
    {
        [QueryStringArgument]
        public int ScriptId { get; set; }

        public static string BuildUrl(int scriptId) => PageBase.BuildBaseUrl<DeleteScriptPage>(
            PageBase.Arg(nameof(ScriptId), scriptId)
        );

        protected override void CreateChildControls()
        {
            var results = StoredProcs.Scripts_GetScript(this.ScriptId).Execute();
            // First() throws for an unknown ScriptId, so every later use of script can assume a
            // row exists.
            var script = results.Scripts_Extended.First();

            this.Title = $"Delete {script.Script_Name}";

            // The Delete button is hidden rather than disabled while the script is in use; its
            // visibility is the only check on this page before the delete procedure runs.
            var btnDelete = new PostBackButtonLink
            {
                Visible = script.Usage_Count == 0,
                InnerText = "Delete Script"
            };
            btnDelete.Click += (s, e) =>
            {
                StoredProcs.Scripts_DeleteScript(this.ScriptId).Execute();
                this.CloseModalWindow();
            };

            var btnDeactivate = new PostBackButtonLink
            {
                Visible = script.Active_Indicator == "Y",
                InnerText = "Deactivate Script"
            };
            btnDeactivate.Click += (s, e) =>
            {
                // The loaded name and embed indicator are passed back unchanged, so the only value
                // this call changes is the active flag, which becomes "N".
                StoredProcs.Scripts_CreateOrUpdateScript(
                    script.Script_Id,
                    script.Script_Name,
                    script.EmbedInPackage_Indicator,
                    "N"
                ).Execute();

                this.CloseModalWindow(false);
            };

            // The warning's extra sentence about deactivating is shown only for an active script,
            // matching the visibility of the Deactivate button; the two boxes use complementary
            // conditions, so a count of zero shows the info box and a positive count shows the
            // warning.
            this.MainContent.Add(
                new InfoBox
                {
                    Visible = script.Usage_Count > 0,
                    BoxType = InfoBox.InfoBoxTypes.Warning,
                    Controls =
                    {
                        new P(
                            "This script is currently ",
                            new A("in use")
                            {
                                Href = ScriptUsagePage.BuildUrl(this.ScriptId)
                            },
                            " and may not be deleted.",
                            new System.Web.UI.LiteralControl(" However, you may still deactivate it to prevent its selection in new deployment steps.") { Visible = script.Active_Indicator == "Y" }
                        )
                    }
                },
                new InfoBox
                {
                    Visible= script.Usage_Count == 0,
                    BoxType=InfoBox.InfoBoxTypes.Info,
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

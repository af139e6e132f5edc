/*
 * Shows a modal form that creates a script when the query string has no ScriptId and edits the
 * name and two flags of an existing script otherwise. With an id, the page loads the script once,
 * sets the title, and pre-fills the name and both checkboxes from the "Y"/"N" indicator columns.
 * Without an id, both checkboxes start checked and the title from the PageTitle attribute stays.
 * Save turns the checkboxes back into "Y"/"N", calls the create-or-update procedure with the
 * possibly null id, and closes the modal.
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
    [CanonicalUrl("/scripts/script/edit")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageScripts)]
    [ModalPage]
    [PageTitle("Create Script")]
    internal sealed class CreateOrUpdateScriptPage : ProGetPageBase
    {
        [QueryStringArgument(IsOptional = true)]
        public int? ScriptId { get; set; }

        public static string BuildUrl(int? scriptId = null) => PageBase.BuildBaseUrl<CreateOrUpdateScriptPage>(
            PageBase.Arg(nameof(ScriptId), scriptId)
        );

        protected override void CreateChildControls()
        {
            Data.Tables.Scripts_Extended script = null;
            // The database read happens only for an existing script; First() throws if the id
            // matches no script.
            if (this.ScriptId != null)
            {
                script = StoredProcs.Scripts_GetScript(this.ScriptId).Execute().Scripts_Extended.First();
                this.Title = $"Edit {script.Script_Name} Script";
            }

            var txtName = new ValidatingTextBox() { Required = true };
            if (script != null)
            {
                txtName.Text = script.Script_Name;
            }

            var chkEmbedInPackage = new System.Web.UI.WebControls.CheckBox() { Text = "Embed script in package", Checked = true };
            if (script != null)
            {
                // Any indicator other than exactly "Y", including null, leaves the box unchecked.
                chkEmbedInPackage.Checked = script.EmbedInPackage_Indicator == "Y";
            }

            var chkActive = new System.Web.UI.WebControls.CheckBox() { Text = "Script is active", Checked = true };
            if (script != null)
            {
                // Same rule as the embed flag: only "Y" counts as active.
                chkActive.Checked = script.Active_Indicator == "Y";
            }

            var btnSave = new PostBackButtonLink { InnerText = "Save" };
            btnSave.Click += (s, e) =>
            {
                // The procedure's Value is read and thrown away through the discard; nothing on
                // this page uses it, and a null ScriptId is passed straight through for a new
                // script.
                _ = StoredProcs.Scripts_CreateOrUpdateScript(
                    this.ScriptId,
                    txtName.Text,
                    chkEmbedInPackage.Checked ? "Y" : "N",
                    chkActive.Checked ? "Y" : "N"
                ).Execute().Value;

                this.CloseModalWindow();
            };

            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Options:", new P(chkEmbedInPackage), new P(chkActive)) { HelpText = "Selecting \"Embed script in package\" will automatically include the script in the generated Chocolatey package so that it can be run on the remote server during deployment." },
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

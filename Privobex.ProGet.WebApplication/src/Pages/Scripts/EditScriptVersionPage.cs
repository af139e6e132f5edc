/*
 * Modal editor for a script's contents, which are stored as bytes and shown as UTF-8 text in a
 * PowerShell-mode code box with line numbers. The latest contents are loaded, decoded for display
 * and kept in scriptContents. On Save, the text is re-encoded and compared element by element with
 * that array, and a new version is created only when the bytes differ; the modal closes either
 * way.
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

using IF = Privobex.Web.Controls.FormFields;
using System.Text;
using Privobex.Web.Controls.SimpleHtml;
using System.Collections;

namespace Privobex.ProGet.WebApplication.Pages.Scripts
{
    /// <summary>
    /// Edits a script version.
    /// </summary>
    [CanonicalUrl("/scripts/edit-version")]
    [ModalPage]
    internal sealed class EditScriptVersionPage : ProGetPageBase
    {
        [QueryStringArgument]
        public int ScriptId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ScriptVersion { get; set; }
        

        public static string BuildUrl(int scriptId, int? scriptVersion = null)
        {
            return BuildBaseUrl<EditScriptVersionPage>(
                Arg("ScriptId", scriptId),
                Arg("ScriptVersion", scriptVersion)
            );
        }

        public override ResourceVersion TargetClientResourceVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }

        protected override void CreateChildControls()
        {
            // Only the first row of the script result is used; First throws when the id matches no
            // script.
            Scripts_Extended script = StoredProcs.Scripts_GetScript(this.ScriptId).Execute().Scripts_Extended.First();
            
		    this.Title = string.Format("Edit {0} Script", script.Script_Name);
		    
		    // Null here means the script has no version yet, so the editor starts empty.
		    var scriptContents = script.Latest_Contents;

            var txtScript = new CodeTextBox
            {
                Mode = CodeEditorMode.PowerShell,
                Text = scriptContents != null ? Encoding.UTF8.GetString(scriptContents) : string.Empty,
                ShowLineNumbers = true
            };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save"
            };

            btnSave.Click += (s, e) =>
            {
                // The edited text is encoded back with the same UTF-8 encoding used for display,
                // so unchanged text produces an identical byte array.
                var newContents = Encoding.UTF8.GetBytes(txtScript.Text);
                
                // StructuralEqualityComparer compares array contents rather than references. A
                // null original against any text, even an empty one that encodes to an empty
                // array, counts as different, so saving an untouched empty editor for a script
                // with no versions still creates a version.
                if (!StructuralComparisons.StructuralEqualityComparer.Equals(scriptContents, newContents))
                    StoredProcs.Scripts_CreateScriptVersion(this.ScriptId, newContents, null).Execute();

                this.CloseModalWindow(false);
            };

            // The two Divs are fixed help text listing the names the editor's users may refer to;
            // they are not produced from data.
            this.MainContent.Add(
                new Div("Built-in Variables: $PGPackageName, $PGPackageVersion, $PGFeedName, $PGFeedId"),
                new Div("Built-in CmdLets: Install-ASPNetWebApplication, Install-WindowsServiceApplication, Install-WindowsService, Split-Arguments"),
                new Element("hr"),
                new Div(txtScript)
                {
                    Style = "border:dashed 1px #ccc;padding:3px"
                },
                new ActionButtonContainer(
                    btnSave,                       
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

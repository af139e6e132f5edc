/*
 * Shows a modal PowerShell editor for the latest contents of a script. It loads the script,
 * decodes Latest_Contents as UTF-8 into a code textbox, and shows empty text when there are no
 * contents. On Save it re-encodes the text and creates a new script version only when the bytes
 * differ from the ones loaded. Plain-text lines above the editor list the built-in variables and
 * cmdlets.
 */
using System.Collections;
using System.Linq;
using System.Text;
using Privobex.Data;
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
    [CanonicalUrl("/scripts/edit-version")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageScripts)]
    [ModalPage]
    internal sealed class EditScriptVersionPage : ProGetPageBase
    {
        [QueryStringArgument]
        public int ScriptId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ScriptVersion { get; set; }

        public static string BuildUrl(int scriptId, int? scriptVersion = null) => PageBase.BuildBaseUrl<EditScriptVersionPage>(
            PageBase.Arg(nameof(ScriptId), scriptId),
            PageBase.Arg(nameof(ScriptVersion), scriptVersion)
        );

        protected override void CreateChildControls()
        {
            var script = StoredProcs.Scripts_GetScript(this.ScriptId).Execute().Scripts_Extended.First();

            this.Title = $"Edit {script.Script_Name} Script";

            // Kept as the raw byte array so Save can compare bytes rather than decoded strings.
            var scriptContents = script.Latest_Contents;

            var txtScript = new Privobex.Web.Controls.CodeTextBox
            {
                Mode = "PowerShell",
                Text = scriptContents != null ? Encoding.UTF8.GetString(scriptContents) : string.Empty,
                ShowLineNumbers = true,
                Width = System.Web.UI.WebControls.Unit.Percentage(100),
                Height = 415
            };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save"
            };
            btnSave.Click += (s, e) =>
            {
                var newScript = Encoding.UTF8.GetBytes(txtScript.Text);
                // StructuralEqualityComparer compares the arrays element by element, whereas a
                // plain Equals on two arrays would compare references and always report a change.
                // Unchanged text re-encodes to the same bytes and writes nothing. A null
                // scriptContents never equals the empty array produced from an empty editor, so
                // saving an empty editor for a script with no contents still creates a version.
                if (!StructuralComparisons.StructuralEqualityComparer.Equals(scriptContents, newScript))
                {
                    StoredProcs.Scripts_CreateScriptVersion(this.ScriptId, newScript, null).Execute();
                }

                // Closes with true whether or not a new version was written.
                this.CloseModalWindow(true);
            };

            this.MainContent.Add(
                new Div("Built-in Variables: $PGPackageName, $PGPackageVersion, $PGFeedName, $PGFeedId, $PGEnvironmentName"),
                new Div("Built-in CmdLets: Install-ASPNetWebApplication, Install-WindowsServiceApplication, Install-WindowsService, Split-Arguments"),
                new Div("To write output that will be logged, use Write-Host"),
                new Element("hr"),
                new Div(txtScript) { Style = "border:dashed 1px #ccc;padding:3px"},
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

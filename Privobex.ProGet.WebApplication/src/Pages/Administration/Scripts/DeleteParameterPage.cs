/*
 * Shows a modal confirmation for removing one parameter from a script. The script ID and the
 * parameter's sequence number are read from the query string. The Delete button runs the delete
 * stored procedure and closes the modal, while the close button leaves everything unchanged.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Scripts
{
    [CanonicalUrl("/scripts/script/delete-parameter")]
    [ModalPage]
    [SecuredTaskRequired(SecuredTask.Admin_ManageScripts)]
    internal sealed class DeleteParameterPage : ProGetPageBase
    {
        public override ResourceVersion TargetClientResourceVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }

        /// <summary>
        /// Together with SequenceNumber this selects the parameter. Both are read from the query
        /// string, which BuildUrl fills under the same property names.
        /// </summary>
        [QueryStringArgument]
        public int ScriptId { get; set; }
        [QueryStringArgument]
        public int SequenceNumber { get; set; }

        public static string BuildUrl(int scriptId, int sequenceNumber)
        {
            return BuildBaseUrl<DeleteParameterPage>(Arg(nameof(ScriptId), scriptId), Arg(nameof(SequenceNumber), sequenceNumber));
        }

        protected override void CreateChildControls()
        {
            var script = StoredProcs.Scripts_GetScript(this.ScriptId).Execute();

            // First throws InvalidOperationException if the script has no parameter with this
            // sequence number, so a stale link fails before any controls are built.
            var parameter = script.ScriptParameters.First(p => p.Sequence_Number == this.SequenceNumber);

            this.Title = string.Format("Delete {0}", parameter.Parameter_Name);

            var btnDelete = new PostBackButtonLink { InnerText = "Delete Parameter" };
            btnDelete.Click += (s, e) =>
                {
                    // Deletion happens only when the button posts back, never when the
                    // confirmation is first shown.
                    StoredProcs.Scripts_DeleteParameter(this.ScriptId, this.SequenceNumber).Execute();
                    this.CloseModalWindow(false);
                };

            this.MainContent.Add(
                new InfoBox
                {
                    BoxType = InfoBox.InfoBoxTypes.Warning,
                    Controls = 
                    {
                        new P("Are you sure you want to delete this parameter?")
                    }
                },
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

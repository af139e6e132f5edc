/*
 * Confirmation modal that removes one script parameter, identified by a script id and a sequence
 * number, both required query-string arguments. The parameter is looked up among the script's
 * parameter rows only to put its name in the title. The Delete button then calls the delete
 * procedure with the same pair and closes the modal.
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
    /// Deletes a script parameter.
    /// </summary>
    [CanonicalUrl("/scripts/script/delete-parameter")]
    [ModalPage]
    internal sealed class DeleteParameterPage : ProGetPageBase
    {
        [QueryStringArgument]
        public int ScriptId { get; set; }
        [QueryStringArgument]
        public int SequenceNumber { get; set; }
        
        public static string BuildUrl(int scriptId, int sequenceNumber)
        {
            return BuildBaseUrl<DeleteParameterPage>(
                Arg("ScriptId", scriptId),
                Arg("SequenceNumber", sequenceNumber)
            );
        }

        public override ResourceVersion TargetClientResourceVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }

        protected override void CreateChildControls()
        {
		    // First with this predicate throws if no parameter has the given sequence number, so a
		    // stale link fails while the page is built, before any delete can be posted.
		    ScriptParameters parameter = StoredProcs.Scripts_GetScript(this.ScriptId)
		    .Execute().ScriptParameters.First(p => p.Sequence_Number == this.SequenceNumber);
		    		    
		    this.Title = string.Format("Delete {0}", parameter.Parameter_Name);
		    
            var btnDelete = new PostBackButtonLink { InnerText = "Delete Parameter" };
            // The handler runs on the postback that follows the click; the controls are rebuilt
            // for that request, so the lookup above runs again first.
            btnDelete.Click += (s, e) =>
            {
                // Deletes by the query-string pair rather than by the loaded row, so whatever
                // parameter matches that pair when the button is clicked is removed.
                StoredProcs.Scripts_DeleteParameter(this.ScriptId, this.SequenceNumber).Execute();
                this. CloseModalWindow(false);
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

/*
 * Modal page that adds a parameter to a script or edits an existing one. It loads the script with
 * its parameters and picks the parameter whose sequence number matches SequenceNumber. If one
 * matches, the name, default and description boxes start with its values; otherwise they start
 * empty. Save sends the script id, the sequence number as given, and the three texts to the
 * create-or-update stored procedure, then closes the modal.
 */
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.ClientResources;

namespace Privobex.ProGet.WebApplication.Pages.Scripts
{
    [ModalPage]
    [CanonicalUrl("/scripts/script/edit-parameter")]
    internal sealed class CreateOrUpdateParameterPage : ProGetPageBase
    {
        public override ResourceVersion TargetClientResourceVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }

        [QueryStringArgument]
        public int ScriptId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public int? SequenceNumber { get; set; }

        /// <summary>
        /// sequenceNumber defaults to null, so callers can leave it out when adding a parameter.
        /// </summary>
        public static string BuildUrl(int scriptId, int? sequenceNumber = null)
        {
            return BuildBaseUrl<CreateOrUpdateParameterPage>(Arg("ScriptId", scriptId), Arg("SequenceNumber", sequenceNumber));
        }

        protected override void CreateChildControls()
        {
            // First() on the next line throws if no script row comes back for ScriptId.
            var data = StoredProcs.Scripts_GetScript(this.ScriptId).Execute();
            var script = data.Scripts_Extended.First();
            // A sequence number that matches no row gives null here, and every field then starts
            // empty.
            var parameter = data.ScriptParameters.FirstOrDefault(p => p.Sequence_Number == this.SequenceNumber);

            // The title is set here from the loaded script name because this page, unlike the
            // others, has no PageTitle attribute.
            this.Title = string.Format("Script {0} Parameters", script.Script_Name);

            // Only the name is marked required; the default value and description may stay empty.
            var txtName = new ValidatingTextBox
            {
                Required = true,
                Text = (parameter != null) ? parameter.Parameter_Name : string.Empty
            };
            var txtDefaultValue = new ValidatingTextBox { Text = (parameter != null) ? parameter.DefaultValue_Text : string.Empty };
            var txtDescription = new ValidatingTextBox { TextMode = TextBoxMode.MultiLine, Text = (parameter != null) ? parameter.Description_Text : string.Empty };

            var btnSave = new PostBackButtonLink { InnerText = "Save" };
            // SequenceNumber goes to the stored procedure unchanged, including a value that
            // matched no loaded parameter.
            btnSave.Click += (s, e) =>
            {
                StoredProcs.Scripts_CreateOrUpdateParameter(ScriptId, SequenceNumber, txtName.Text, txtDescription.Text, txtDefaultValue.Text).Execute();
                this.CloseModalWindow(false);
            };

            // One field set each for name, default value and description, followed by the Save and
            // close buttons.
            this.MainContent.Add(
                new StyledTwoColumnFormFieldSet
                {
                    Description =
                    {
                        Heading = "Name",
                        Text = "Each parameter of a script must have a unique name."
                    }
                }.AddFormFields(
                    new StyledFormField
                    {
                        LabelText = "Name:",
                        Controls = { txtName }
                    }
                ),
                new StyledTwoColumnFormFieldSet
                {
                    Description =
                    {
                        Heading = "Default",
                        Text = "Optionally specify the default value of the parameter."
                    }
                }.AddFormFields(
                    new StyledFormField
                    {
                        LabelText = "Default Value:",
                        Controls = { txtDefaultValue }
                    }
                ),
                new StyledTwoColumnFormFieldSet
                {
                    Description =
                    {
                        Heading = "Description",
                        Text = "A parameter description will be displayed in the UI."
                    }
                }.AddFormFields(
                    new StyledFormField
                    {
                        LabelText = "Description:",
                        Controls = { txtDescription }
                    }
                ),
                new ActionButtonContainer(
                    btnSave, 
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

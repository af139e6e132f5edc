/*
 * Modal page that edits the parameter values of a deployment step, either an existing step or a
 * new one built from a script. When DeploymentStepSequence is set, the step's stored parameters
 * are loaded with their overridden and default values; otherwise the script named by ScriptId
 * supplies the parameter list with defaults only. Both branches yield one list of ArgInfo objects,
 * which drives both the rendered form and the XML that Save sends to the create-or-update stored
 * procedure. The Save handler captures that list, so it reads the same text box instances that
 * were added to the page.
 */
using System.Linq;
using System.Xml.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data.Tables;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Privobex.Web.ClientResources;

namespace Privobex.ProGet.WebApplication.Pages.Projects
{
    [CanonicalUrl("/projects/deployment-steps/edit")]
    [ModalPage]
    [PageTitle("Add Deployment Step")]
    internal sealed class EditStepPage : ProGetPageBase
    {
        public override ResourceVersion TargetClientResourceVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }

        [QueryStringArgument]
        public int FeedId { get; set; }

        [QueryStringArgument]
        public string PackageName { get; set; }

        /// <summary>
        /// Null selects the new-step branch; CreateStepPage passes null here together with a script
        /// id.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? DeploymentStepSequence { get; set; }

        /// <summary>
        /// Read to load parameters only when there is no sequence, but passed to the save procedure
        /// in both cases.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ScriptId { get; set; }

        public static string BuildUrl(int feedId, string packageName, int? deploymentStepSequence, int? scriptId)
        {
            return BuildBaseUrl<EditStepPage>(Arg("FeedId", feedId), Arg("PackageName", packageName), Arg("DeploymentStepSequence", deploymentStepSequence), Arg("ScriptId", scriptId));
        }

        protected override void CreateChildControls()
        {
            // Assigned in both branches below, so it is set before the form and the Save handler
            // use it.
            List<ArgInfo> args;

            DeploymentSteps_Extended step = null;
            string scriptName;
            if (this.DeploymentStepSequence != null)
            {
                // First() on the next line throws if no step row comes back.
                var data = StoredProcs.DeploymentSteps_GetStep(this.FeedId, this.PackageName, this.DeploymentStepSequence).Execute();
                step = data.DeploymentSteps_Extended.First();
                scriptName = step.Script_Name;

                // Ordered by sequence number, so form fields and the saved XML follow parameter
                // order; each text box shows the step's overridden value, with the parameter
                // default as DefaultText.
                args = data.DeploymentStepParameters_Extended
                    .OrderBy(p => p.Parameter_Sequence_Number)
                    .Select(p => new ArgInfo(p.Parameter_Name, p.Parameter_Description_Text, new ValidatingTextBox { Text = p.Overridden_Parameter_Value, DefaultText = p.Default_Parameter_Value }))
                    .ToList();
            }
            else
            {
                // First() on the next line throws if no script row comes back for ScriptId.
                var data = StoredProcs.Scripts_GetScript(this.ScriptId).Execute();
                var script = data.Scripts_Extended.First();
                scriptName = script.Script_Name;

                // For a new step, each text box is given only DefaultText and no Text.
                args = data.ScriptParameters
                    .OrderBy(p => p.Sequence_Number)
                    .Select(p => new ArgInfo(p.Parameter_Name, p.Description_Text, new ValidatingTextBox { DefaultText = p.DefaultValue_Text }))
                    .ToList();
            }

            // The script name is shown read-only and is not part of the save, which identifies the
            // script by ScriptId.
            this.MainContent.Add(
                new StyledTwoColumnFormFieldSet
                {
                    Description =
                    {
                        Heading = "Script",
                        Text = "The script that will be invoked for this deployment step."
                    }
                }.AddFormFields(
                    new StyledFormField
                    {
                        Controls = { new TextBox { Text = scriptName, ReadOnly = true } }
                    }
                )
            );

            // One field set per parameter, headed by its name and description; with an empty list,
            // only the script field and the buttons are shown.
            foreach (var arg in args)
            {
                this.MainContent.Add(
                    new StyledTwoColumnFormFieldSet
                    {
                        Description =
                        {
                            Heading = arg.Name,
                            Text = arg.Description
                        }
                    }.AddFormFields(
                        new StyledFormField
                        {
                            LabelText = arg.Name + ":",
                            Controls = { arg.TextBox }
                        }
                    ) 
                );
            }

            var btnSave = new PostBackButtonLink { InnerText = "Save" };
            // The XML has a Parameters root with one Parameter child per ArgInfo, in list order,
            // each carrying Name and Value attributes; with two parameters A and B, it has two
            // children named A and B with their text box texts as values.
            btnSave.Click += (s, e) =>
            {
                StoredProcs.DeploymentSteps_CreateOrUpdateStep(
                    this.FeedId,
                    this.PackageName,
                    this.DeploymentStepSequence,
                    this.ScriptId,
                    null,
                    new XElement(
                        "Parameters",
                        from a in args
                        select new XElement(
                            "Parameter",
                            new XAttribute("Name", a.Name),
                            new XAttribute("Value", a.TextBox.Text)
                        ) 
                    ).ToString()
                ).Execute();
                // Runs only after the stored procedure call returns.
                this.CloseModalWindow(false);
            };

            this.MainContent.Add(
                new ActionButtonContainer(
                    btnSave, 
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Pairs a parameter's name and description with its text box; Name becomes the XML Name
        /// attribute and the text box's Text the Value attribute.
        /// </summary>
        private sealed class ArgInfo
        {
            public ArgInfo(string name, string description, ValidatingTextBox textBox)
            {
                this.Name = name;
                this.Description = description;
                this.TextBox = textBox;
            }

            public string Name { get; private set; }
            public string Description { get; private set; }
            public ValidatingTextBox TextBox { get; private set; }
        }
    }
}

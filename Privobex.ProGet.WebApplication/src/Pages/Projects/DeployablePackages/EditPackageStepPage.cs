/*
 * Shows a modal form for the parameter values of a package deployment step, used both to edit a
 * stored step and to set up a new one. When the query string has a step sequence, the page loads
 * that step and its parameters, with any overridden values. Without one, the script named by
 * ScriptId supplies the parameters and their defaults. Each parameter gets its own field set, and
 * Save packs every value into an XML document. That document goes to a create-or-update procedure
 * together with the feed, package, sequence and script id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.HttpArgs;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web.ClientResources;

namespace Privobex.ProGet.WebApplication.Pages.Projects.DeployablePackages
{
    [ModalPage]
    [CanonicalUrl("/projects/package-deployment-steps/edit")]
    [PageTitle("Add Deployment Step")]
    internal sealed class EditPackageStepPage : ProGetPageBase
    {
        /// <summary>
        /// Pairs a parameter's name and description with the text box showing its value, so the
        /// Save handler can read each value back under the right name.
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

        public override ResourceVersion TargetClientResourceVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string PackageName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? DeploymentStepSequence { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ScriptId { get; set; }

        public static string BuildUrl(int feedId, string packageName, int? deploymentStepSequence, int? scriptId)
        {
            return BuildBaseUrl<EditPackageStepPage>(
                Arg("FeedId", feedId),
                Arg("PackageName", packageName),
                Arg("DeploymentStepSequence", deploymentStepSequence),
                Arg("ScriptId", scriptId)
            );
        }

        protected override void CreateChildControls()
        {
            // Both branches fill args, and the Save handler closes over this list, reading Text
            // from the same text box instances that are placed on the page.
            List<ArgInfo> args;
            PackageDeploymentSteps_Extended  step = null;
            string scriptName;
            if (this.DeploymentStepSequence != null)
            {
                var results = StoredProcs.PackageDeploymentSteps_GetStep(this.FeedId, this.PackageName, this.DeploymentStepSequence).Execute();
                // First throws if the procedure returns no step row for this feed, package and
                // sequence.
                step = results.PackageDeploymentSteps_Extended.First();
                scriptName = step.Script_Name;
                // Parameters are shown in sequence-number order; Text holds the value saved for
                // this step, and DefaultText holds the script's default.
                args = results.PackageDeploymentStepParameters_Extended.OrderBy(p => p.Parameter_Sequence_Number).Select(
                    p => new ArgInfo(
                        p.Parameter_Name,
                        p.Parameter_Description_Text,
                        new ValidatingTextBox
                        {
                            Text = p.Overridden_Parameter_Value,
                            DefaultText = p.Default_Parameter_Value
                        }
                    )
                ).ToList();
            }
            else
            {
                // A new step has no saved values yet, so only DefaultText is filled, from the
                // script's parameter defaults.
                var results = StoredProcs.Scripts_GetScript(this.ScriptId).Execute();
                var script = results.Scripts_Extended.First();
                scriptName = script.Script_Name;
                args = results.ScriptParameters.OrderBy(p => p.Sequence_Number).Select(
                    p => new ArgInfo(
                        p.Parameter_Name,
                        p.Description_Text,
                        new ValidatingTextBox
                        {
                            DefaultText = p.DefaultValue_Text
                        }
                    )
                ).ToList();
            }

            this.MainContent.Add(
                new StyledTwoColumnFormFieldSet
                {
                    Description = new FormFieldSetDescription { Heading = "Script", Text = "The script that will be invoked for this deployment step." },
                    FormFields = 
	                {
		                new StyledFormField { Controls = { new TextBox { Text = scriptName, ReadOnly = true } } }
	                }
                }
            );

            // The parameter name serves as both heading and label, and the text box is the one
            // kept in ArgInfo.
            foreach (var arg in args)
            {
                this.MainContent.Add(
                    new StyledTwoColumnFormFieldSet
                    {
                        Description = new FormFieldSetDescription { Heading = arg.Name, Text = arg.Description },
                        FormFields =
						{
							new StyledFormField { LabelText = arg.Name + ":", Controls = { arg.TextBox } }
						}
                    }
                );
            }

            var btnSubmit = new PostBackButtonLink
            {
                InnerText = "Save"
            };
            btnSubmit.Click += delegate
            {
                // The sequence is null for a new step. The parameters become XML such as
                // <Parameters><Parameter Name="Server" Value="web01" /></Parameters>, with one
                // Parameter element for each entry in args, in display order.
                StoredProcs.PackageDeploymentSteps_CreateOrUpdateStep(
                    this.FeedId, this.PackageName, this.DeploymentStepSequence, this.ScriptId,
                    new XElement("Parameters", from a in args select new XElement("Parameter", new XAttribute("Name", a.Name), new XAttribute("Value", a.TextBox.Text))).ToString()
                ).Execute();

                // Runs only after the save call has returned.
                CloseModalWindow(refreshParentPage: false);
            };

            this.MainContent.Add(new ActionButtonContainer(btnSubmit, new CloseModalButtonLink()));
        }
    }
}

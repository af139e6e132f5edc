/*
 * Modal form that edits the parameter values of one deployment step, or sets them up for a new
 * step built on a script. When a step id is given, it loads the step and its stored parameters;
 * otherwise it loads the script's declared parameters and their defaults. Either way, each
 * parameter becomes an ArgInfo that pairs a name with an input control. The Save click reads every
 * control's current value, writes them into a Parameters XML document, calls the create-or-update
 * procedure with the step's identifying fields and then closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects.DeployablePackages
{
    [CanonicalUrl("/projects/package-deployment-steps/edit")]
    [PageTitle("Set Script Parameters")]
    [ModalPage(Width = 650, MinimumHeight = 450)]
    internal sealed class EditDeploymentStepPage : ProGetPageBase, IScopedByFeed
    {
        /// <summary>
        /// Declared as int rather than int?, so an absent query value leaves it at 0;
        /// CreateChildControls treats 0 as not supplied and takes the feed from the loaded step.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int FeedId { get; set; }
        int? IScopedByFeed.FeedId => FeedId;
        [QueryStringArgument(IsOptional = true)]
        public string PackageName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? DeploymentStepId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ScriptId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ProjectId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string DeploymentStepType { get; set; }

        /// <summary>
        /// Link for an existing step: only the id travels, and the other fields are recovered from
        /// the stored step when the page builds.
        /// </summary>
        public static string BuildUrl(int deploymentStepId)
        {
            return BuildBaseUrl<EditDeploymentStepPage>(
                Arg(nameof(DeploymentStepId), deploymentStepId)
            );
        }

        /// <summary>
        /// Link built from a script: no step id is sent, so CreateChildControls loads the script's
        /// parameters and the save call passes a null step id.
        /// </summary>
        public static string BuildUrl(int feedId, int? projectId, string packageName, string deploymentStepType, int? scriptId)
        {
            return BuildBaseUrl<EditDeploymentStepPage>(
                Arg(nameof(FeedId), feedId), // required
                Arg(nameof(ProjectId), projectId),
                Arg(nameof(PackageName), packageName),
                Arg(nameof(DeploymentStepType), deploymentStepType),
                Arg(nameof(ScriptId), scriptId)
                );
        }

        /// <summary>
        /// Runs on every request, postbacks included, so the controls and the args list exist again
        /// before the Save click handler reads them.
        /// </summary>
        protected override void CreateChildControls()
        {
            DeploymentSteps_Extended step = null;
            string scriptName;
            List<ArgInfo> args;
            // An existing step supplies stored values and overrides; otherwise the script alone
            // supplies names and defaults. In both branches First() throws if the procedure
            // returns no row.
            if (this.DeploymentStepId != null)
            {
                var result = StoredProcs.DeploymentSteps_GetStep(this.DeploymentStepId).Execute();
                step = result.DeploymentSteps_Extended.First();
                // Opened by the step id alone, the query carries none of these; the save takes them from the loaded step.
                this.DeploymentStepType ??= step.DeploymentStepType_Code;
                this.ScriptId ??= step.Script_Id;
                this.ProjectId ??= step.Project_Id;
                this.PackageName ??= step.Package_Name;
                if (this.FeedId == 0)
                    this.FeedId = step.Feed_Id;
                scriptName = step.Script_Name;
                // Ordering by sequence number makes the fields appear, and later serialize, in the
                // declared order.
                args = result.DeploymentStepParameters_Extended.OrderBy(p => p.Parameter_Sequence_Number).Select(ArgInfo.CreateInstance).ToList();
            }
            else
            {
                var result = StoredProcs.Scripts_GetScript(this.ScriptId).Execute();
                step = null;
                scriptName = result.Scripts_Extended.First().Script_Name;
                args = result.ScriptParameters.OrderBy(p => p.Sequence_Number).Select(ArgInfo.CreateInstance).ToList();
            }

            // header
            MainContent.Add(
                new SlimFormField("Script:", new B(scriptName))
            );

            // parameters
            foreach (var arg in args)
            {
                // The label is built from the name here, so a checkbox parameter shows its name
                // both as the field label and as the checkbox text.
                MainContent.Add(
                    new SlimFormField(arg.Name + ":", arg.Control)
                    {
                        HelpText = arg.Description
                    }
                    );
            }

            // footer
            var saveLink = new PostBackButtonLink()
            {
                InnerText = "Save"
            };
            // The handler closes over args, so it reads each control's value as it stands when the
            // click fires, after the posted form values have been loaded into the rebuilt
            // controls.
            saveLink.Click += (s, e) =>
            {
                // Package steps send the package name with a null project id, and every other type
                // sends the project id with a null package name. Example: a checked checkbox Force
                // and a text parameter Mode holding fast produce Parameters with two Parameter
                // children, Name Force Value $true and Name Mode Value fast.
                StoredProcs.DeploymentSteps_CreateOrUpdateStep(this.DeploymentStepId, this.DeploymentStepType, this.ScriptId, this.FeedId, DeploymentStepType == DeploymentStepTypes.Package ? null : this.ProjectId, DeploymentStepType == DeploymentStepTypes.Package ? this.PackageName : null, new XElement("Parameters", args.Select(a => new XElement("Parameter", new XAttribute("Name", a.Name), new XAttribute("Value", a.Value)))).ToString()).Execute();
                this.CloseModalWindow(false);
            };
            MainContent.Add(
                new ActionButtonContainer(
                    saveLink,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Pairs a parameter's name and help text with the control that edits it, and turns that
        /// control's state back into the string stored for the parameter. The CreateInstance
        /// factories choose between the two nested subclasses.
        /// </summary>
        private abstract class ArgInfo
        {
            protected ArgInfo(string name, string description, Control control)
            {
                this.Name = name;
                this.Description = description;
                this.Control = control;
            }

            public string Name { get; }
            public string Description { get; }
            public Control Control { get; }

            public abstract string LabelText { get; }
            public abstract string Value { get; }

            /// <summary>
            /// Text input; Control is the ValidatingTextBox handed to the constructor, which is
            /// what the cast in Value relies on.
            /// </summary>
            private sealed class TextArgInfo : ArgInfo
            {
                public TextArgInfo(string name, string description, ValidatingTextBox textBox)
                    : base(name, description, textBox)
                {
                }

                public override string LabelText => this.Name + ":";
                public override string Value => ((ValidatingTextBox)this.Control).Text;
            }

            private sealed class ToggleArgInfo : ArgInfo
            {
                public ToggleArgInfo(string name, string description, CheckBox checkBox)
                    : base(name, description, checkBox)
                {
                }

                public override string LabelText => string.Empty;
                /// <summary>
                /// Checkbox state is stored as the literal strings $true or $false, the same form
                /// the factories compare against, ignoring case, to restore it.
                /// </summary>
                public override string Value => ((CheckBox)this.Control).Checked ? "$true" : "$false";
            }

            /// <summary>
            /// Builds from the script's declaration. Input type "C" becomes a checkbox that is
            /// checked only when the default is $true. Anything else becomes a text box with the
            /// default as its default text, switched to five-row multiline for the Text input type.
            /// </summary>
            public static ArgInfo CreateInstance(ScriptParameters p)
            {
                if (p.InputType_Code == "C")
                {
                    return new ToggleArgInfo(p.Parameter_Name, p.Description_Text, new CheckBox { Text = p.Parameter_Name, Checked = string.Equals(p.DefaultValue_Text, "$true", StringComparison.OrdinalIgnoreCase) });
                }
                else
                {
                    var tb = new ValidatingTextBox
                    {
                        DefaultText = p.DefaultValue_Text
                    };
                    if (p.InputType_Code == InputTypes.Text)
                    {
                        tb.TextMode = TextBoxMode.MultiLine;
                        tb.Rows = 5;
                    }
                    return new TextArgInfo(p.Parameter_Name, p.Description_Text, tb);
                }
            }
            /// <summary>
            /// Builds from a stored step parameter. The checkbox state comes from Parameter_Value,
            /// while a text box gets the overridden value as its text and the script's default
            /// value as its default text.
            /// </summary>
            public static ArgInfo CreateInstance(DeploymentStepParameters_Extended p)
            {
                if (p.InputType_Code == "C")
                {
                    return new ToggleArgInfo(p.Parameter_Name, p.Parameter_Description_Text, new CheckBox { Text = p.Parameter_Name, Checked = string.Equals(p.Parameter_Value, "$true", StringComparison.OrdinalIgnoreCase) });
                }
                else
                {
                    var tb = new ValidatingTextBox
                    {
                        Text = p.Overridden_Parameter_Value,
                        DefaultText = p.Default_Parameter_Value
                    };
                    if (p.InputType_Code == InputTypes.Text)
                    {
                        tb.TextMode = TextBoxMode.MultiLine;
                        tb.Rows = 5;
                    }
                    return new TextArgInfo(p.Parameter_Name, p.Parameter_Description_Text, tb);
                }
            }
        }
    }
}

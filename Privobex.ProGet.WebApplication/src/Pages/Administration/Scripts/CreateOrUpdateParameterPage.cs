/*
 * Shows a modal admin form that creates or edits one parameter of a script, chosen by a script id
 * and an optional sequence number in the query string. Each build of the controls loads the script
 * and its parameters with one stored-procedure call. If a parameter has the requested sequence
 * number, its name, default value, description and input type pre-fill the form; otherwise the
 * form starts empty with the Standard type selected. Save sends the same script id and sequence
 * number, with the entered values, to a create-or-update procedure and then closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Scripts
{
    [CanonicalUrl("/scripts/script/edit-parameter")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageScripts)]
    [ModalPage(Width = 650, Height = 500)]
    internal sealed class CreateOrUpdateParameterPage : ProGetPageBase
    {
        [QueryStringArgument]
        public int ScriptId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? SequenceNumber { get; set; }

        /// <summary>
        /// Leaving sequenceNumber null yields a URL without a usable sequence number, so Save later
        /// passes null to the create-or-update procedure and the form is used for a new parameter.
        /// </summary>
        public static string BuildUrl(int scriptId, int? sequenceNumber = null) => PageBase.BuildBaseUrl<CreateOrUpdateParameterPage>(
            PageBase.Arg(nameof(ScriptId), scriptId),
            PageBase.Arg(nameof(SequenceNumber), sequenceNumber)
        );

        protected override void CreateChildControls()
        {
            var results = StoredProcs.Scripts_GetScript(this.ScriptId).Execute();
            // First() throws when the procedure returns no script row, so an unknown ScriptId
            // fails here instead of rendering an empty form.
            var script = results.Scripts_Extended.First();
            // FirstOrDefault leaves parameter null when no row carries the requested sequence
            // number; every field initializer below checks for that null and falls back to empty
            // text.
            var parameter = results.ScriptParameters.FirstOrDefault(p => p.Sequence_Number == this.SequenceNumber);

            this.Title = $"Script {script.Script_Name} Parameters";

            // Required makes the validating textbox reject an empty name; the default value and
            // description have no such rule and may be saved empty.
            var txtName = new ValidatingTextBox { Required = true, Text = parameter != null ? parameter.Parameter_Name : string.Empty };
            var txtDefaultValue = new ValidatingTextBox { Text = parameter != null ? parameter.DefaultValue_Text : string.Empty };
            var txtDescription = new ValidatingTextBox { TextMode = System.Web.UI.WebControls.TextBoxMode.MultiLine, Text = parameter != null ? parameter.Description_Text : string.Empty };
            var ddlType = new System.Web.UI.WebControls.DropDownList();
            // Every value of the InputTypes domain becomes one item, with the domain's display
            // name as text and the stored code as value, so SelectedValue holds the code that the
            // procedure stores.
            ddlType.Items.AddRange(
                DataDomain<InputTypes>.GetValues()
                    .Select(v => new System.Web.UI.WebControls.ListItem(DataDomain<InputTypes>.GetName(v), v))
                    .ToArray()
            );
            // An existing parameter's InputType_Code must be one of the domain values added above
            // for this selection to apply; a new parameter starts on Standard.
            ddlType.SelectedValue = parameter != null ? parameter.InputType_Code : InputTypes.Standard;

            var btnSave = new PostBackButtonLink { InnerText = "Save" };
            // The handler closes over the controls built in this same call, so it reads the values
            // the user posted back into them.
            btnSave.Click += (s, e) =>
            {
                // ScriptId and SequenceNumber go through unchanged from the query string, so the
                // edit-or-create choice rests entirely on whether a sequence number was given;
                // empty default value and description go through as empty strings, not null.
                StoredProcs.Scripts_CreateOrUpdateParameter(
                    this.ScriptId,
                    this.SequenceNumber,
                    txtName.Text,
                    txtDescription.Text,
                    txtDefaultValue.Text,
                    ddlType.SelectedValue
                ).Execute();

                // Runs only after Execute returns, so an exception from the procedure leaves the
                // modal open.
                this.CloseModalWindow(false);
            };


            // Four two-column sections each pair a heading and explanation with one input,
            // followed by the Save and Close buttons.
            this.MainContent.Add(
                new StyledTwoColumnFormFieldSet
                {
                    Description = new FormFieldSetDescription
                    {
                        Heading = "Name",
                        Text = "Each parameter of a script must have a unique name."
                    },
                    FormFields =
                    {
                        new StyledFormField
                        {
                            LabelText = "Name:",
                            Controls = { txtName }
                        }
                    }
                },
                new StyledTwoColumnFormFieldSet
                {
                    Description = new FormFieldSetDescription
                    {
                        Heading = "Type",
                        Html = 
                            "The input type is used to determine how this parameter will appear in deployment steps:<ul>" +
                            $"<li><b>{DataDomain<InputTypes>.GetName(InputTypes.Standard)}</b>: A simple one-line textbox, suitable for generic input</li>" +
                            $"<li><b>{DataDomain<InputTypes>.GetName(InputTypes.Text)}</b>: A multi-line textbox, suitable for larger amounts of text</li>" +
                            $"<li><b>{DataDomain<InputTypes>.GetName(InputTypes.CheckBox)}</b>: A checkbox, suitable for <i>$true</i> or <i>$false</i> values</li>" +
                            "</ul>"
                    },
                    FormFields =
                    {
                        new StyledFormField
                        {
                            LabelText = "Input Type:",
                            Controls = { ddlType }
                        }
                    }
                },
                new StyledTwoColumnFormFieldSet
                {
                    Description = new FormFieldSetDescription
                    {
                        Heading = "Default",
                        Text = "Optionally specify the default value of the parameter."
                    },
                    FormFields =
                    {
                        new StyledFormField
                        {
                            LabelText = "Default Value:",
                            Controls = { txtDefaultValue }
                        }
                    }
                },
                new StyledTwoColumnFormFieldSet
                {
                    Description = new FormFieldSetDescription
                    {
                        Heading = "Description",
                        Text = "A parameter description will be displayed in the UI."
                    },
                    FormFields =
                    {
                        new StyledFormField
                        {
                            LabelText = "Description:",
                            Controls = { txtDescription }
                        }
                    }
                },
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

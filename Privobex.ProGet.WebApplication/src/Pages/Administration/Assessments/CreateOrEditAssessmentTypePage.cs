/*
 * Renders a modal form for creating or editing an assessment type, open to users allowed to manage
 * assessment types. When AssessmentTypeId is in the query string, the stored type is loaded and
 * its values fill the inputs; without it the form starts empty. Two dropdowns each reveal an extra
 * input when their custom option is chosen. The Save button turns the choices back into stored
 * values, passes them and AssessmentTypeId to one create-or-update call, then closes the modal.
 */
using System;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages;

[assembly: PageBuilder(typeof(Privobex.ProGet.WebApplication.Pages.Administration.Assessments.CreateOrEditAssessmentTypePage))]

namespace Privobex.ProGet.WebApplication.Pages.Administration.Assessments
{
    [PageTitle("Create Assessment Type")]
    [CanonicalUrl("/administration/assessment-types/edit")]
    [ModalPage(MinimumHeight = 480, MinimumWidth = 640)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageAssessmentTypes)]
    internal sealed class CreateOrEditAssessmentTypePage : ProGetSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int? AssessmentTypeId { get; set; } 

        /// <summary>
        /// Passing null leaves out the id, which opens the page with an empty form.
        /// </summary>
        public static string BuildUrl(int? assessmentTypeId = null) => HttpArgumentProvider.BuildUrl<CreateOrEditAssessmentTypePage>(
            SimplePageBase.Arg(nameof(AssessmentTypeId), assessmentTypeId)
        );

        protected override void CreateChildControls()
        {
            var txtName = new AhTextInput { MaxLength = 200, Required = true };
            var chkBlockDownloads = new AhCheckboxInput { LabelText = "Block downloads" };
            var txtExpiration = new AhTextInput { Type = ValidationType.Integer, Placeholder = "does not expire" };
            // The option values are the severity codes stored with the type; C means the custom
            // color below is used.
            var ddlSeverity = new Select(
                new Option("Red (Severe)", "E"),
                new Option("Orange (Warning)", "W"),
                new Option("Purple (Not Applicable)", "N"),
                new Option("Custom", "C")
            )
            { ID = "ddlSeverity" };
            var txtCustomColor = new ColorPicker { ID = "txtColorPicker", Placeholder = "Enter hex color code; ex: #48729d" };
            // The empty value means no auto assessment. The preset values map to the matching
            // CVSSRange constants, both when loading and when saving.
            var ddlAutoAssess = new Select(
                new Option("Do not auto assess", string.Empty),
                new Option($"Low ({CVSSRange.Low})", "low"),
                new Option($"Medium ({CVSSRange.Medium})", "medium"),
                new Option($"High ({CVSSRange.High})", "high"),
                new Option($"Critical ({CVSSRange.Critical})", "critical"),
                new Option("Custom range", "custom")
            );
            // The range text is checked only when custom is selected. With high selected, any
            // text, even unparsable, passes validation and is ignored on save.
            var txtCustomAssessRange = new AhTextInput { ServerValidate = v => ddlAutoAssess.SelectedValue != "custom" || CVSSRange.TryParse(v, out _) ? ValidationResults.Valid : new ValidationResults(false, "Invalid CVSS range.") };

            if (AssessmentTypeId is int id)
            {
                // First throws if no assessment type has the requested id.
                var model = DB.AssessmentTypes_GetAssessmentTypes().First(a => a.AssessmentType_Id == AssessmentTypeId);

                // Replaces the Create title from the attribute when editing.
                this.Title = $"Edit {model.AssessmentType_Name} Assessment Type";
                txtName.Value = model.AssessmentType_Name;
                chkBlockDownloads.Checked = model.BlockDownload_Indicator;
                txtExpiration.Value = model.Expiration_Days?.ToString();
                ddlSeverity.SelectedValue = model.Severity_Code;
                // Custom_Color is nullable, and the picker stays empty when no color was stored.
                if (model.Custom_Color != null)
                    txtCustomColor.SelectedColor = new Color(model.Custom_Color.Value);

                // A stored range equal to a preset selects that preset. Any other range selects
                // custom and fills the text box with its string form, so the save switch below
                // writes it back unchanged.
                if (model.AutoAssessRange is not CVSSRange range)
                    ddlAutoAssess.SelectedValue = string.Empty;
                else if (range == CVSSRange.Low)
                    ddlAutoAssess.SelectedValue = "low";
                else if (range == CVSSRange.Medium)
                    ddlAutoAssess.SelectedValue = "medium";
                else if (range == CVSSRange.High)
                    ddlAutoAssess.SelectedValue = "high";
                else if (range == CVSSRange.Critical)
                    ddlAutoAssess.SelectedValue = "critical";
                else
                {
                    ddlAutoAssess.SelectedValue = "custom";
                    txtCustomAssessRange.Value = range.ToString();
                }
            }

            var btnSave = new PostBackButtonLink("Save",
                () =>
                {
                    string autoAssessRange;
                    // Presets are saved in their CVSSRange string form and custom as the typed
                    // text. The empty option, or any other value, is saved as null.
                    switch (ddlAutoAssess.SelectedValue)
                    {
                        case "low":
                            autoAssessRange = CVSSRange.Low.ToString();
                            break;
                        case "medium":
                            autoAssessRange = CVSSRange.Medium.ToString();
                            break;
                        case "high":
                            autoAssessRange = CVSSRange.High.ToString();
                            break;
                        case "critical":
                            autoAssessRange = CVSSRange.Critical.ToString();
                            break;
                        case "custom":
                            autoAssessRange = txtCustomAssessRange.Value;
                            break;
                        default:
                            autoAssessRange = null;
                            break;
                    }

                    // The name is trimmed before saving. The custom color is saved only when
                    // severity is C, so choosing another severity clears it, and an empty picker
                    // also gives null.
                    DB.AssessmentTypes_CreateOrUpdateAssessmentType(
                        txtName.Value.Trim(),
                        chkBlockDownloads.Checked,
                        AH.NullIf(AH.ParseInt(txtExpiration.Value?.Trim()), 0),
                        ddlSeverity.SelectedValue,
                        ddlSeverity.SelectedValue == "C" ? txtCustomColor.SelectedColor?.RawValue : null,
                        autoAssessRange,
                        AssessmentTypeId
                    );
                    // The modal closes only after the database call returns.
                    this.CloseModalWindow();
                }
            );

            // Each Hideable shows its input only while the linked dropdown holds the given value:
            // the color picker for C and the range box for custom.
            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Expiration (days):", txtExpiration),
                new SlimFormField("Color:",
                    new Div(ddlSeverity),
                    new Hideable(
                        new Div(txtCustomColor) { ID = "divCustomColor" } ).Add(
                            Hideable.ShowIf(ddlSeverity, "C")
                        )
                ),
                new SlimFormField("Actions:", chkBlockDownloads),
                new SlimFormField("Auto assess (CVSS):",
                    new Div(ddlAutoAssess),
                    new Hideable(
                        new Div(txtCustomAssessRange)).Add(
                            Hideable.ShowIf(ddlAutoAssess, "custom")
                        )
                ),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

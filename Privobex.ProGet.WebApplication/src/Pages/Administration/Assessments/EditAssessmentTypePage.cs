/*
 * Modal form that either creates an assessment type or edits one, depending on whether the
 * optional AssessmentTypeId matches a stored type. CreateChildControls looks up that type and
 * fills the severity, color, name, expiry and auto-assess controls from it. It then wires a Save
 * postback that turns the control values back into stored form. That handler passes them, with the
 * id, to one create-or-update call and closes the modal. The CVSSRanges dictionary maps stored
 * range strings to dropdown labels in both directions, and any other range goes through a free
 * text box that is shown only for "custom".
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Assessments;

[PageTitle("Create Custom Assessment Type")]
[ModalPage]
[CanonicalUrl("/administration/assessment-types/edit")]
[SecuredTaskRequired(ProGetSecuredTask.ManageVulnDbConfiguration)]
internal sealed class EditAssessmentTypePage : ProGetSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public int? AssessmentTypeId { get; set; }

    public static string BuildUrl(int? assessmentTypeId = null) => HttpArgumentProvider.BuildUrl<EditAssessmentTypePage>(Arg("AssessmentTypeId", assessmentTypeId));

    protected override void CreateChildControls()
    {
        // With no id, or an id that matches nothing, existing stays null, so every control starts
        // empty and the title stays the create title.
        var existing = DB.AssessmentTypes_GetAssessmentTypes().FirstOrDefault(a => a.AssessmentType_Id == this.AssessmentTypeId);
        if (existing != null)
            this.Title = $"Edit \"{existing.AssessmentType_Name}\" Assessment Type";

        // Option values are the stored severity codes. Save passes SelectedValue straight through,
        // and the color logic and Hideable both key on "C".
        var ddlSeverity = new Select(
            new Option("Severe", "E"),
            new Option("Warning", "W"),
            new Option("Ignore", "N"),
            new Option("Custom", "C")
        )
        {
            SelectedValue = existing?.Severity_Code
        };

        var txtCustomColor = new ColorPicker
        {
            Placeholder = "Enter hex color code; ex: #48729d",
            SelectedColor = existing?.Custom_Color != null ? new Color(existing.Custom_Color.Value) : null
        };

        var txtName = new AhTextInput() { MaxLength = 200, Required = true, Value = existing?.AssessmentType_Name };

        // Keys are the CVSSRange values' string forms, which are what gets stored. Values are the
        // labels used as option values, so loading looks up by key and saving finds the key by
        // label.
        var CVSSRanges = new Dictionary<string, string>
        {
            { CVSSRange.Low.ToString(), "Low" },
            { CVSSRange.Medium.ToString(), "Medium" },
            { CVSSRange.High.ToString(), "High" },
            { CVSSRange.Critical.ToString(), "Critical" }
        };

        // An empty value means no auto assessment, and "custom" reveals the free text range box.
        var ddlAutoAssess = new Select(
            new Option("Do not auto assess", string.Empty),
            CVSSRanges.Select(r => new Option(r.Value + " (" + r.Key + ") ", r.Value)),
            new Option("Custom range", "custom")
        );

        // Validation applies only when "custom" is selected: an empty value fails with "Required."
        // and a value that CVSSRange.TryParse rejects fails with "Invalid CVSS range.".
        // ServerValidateIfNullOrEmpty lets the empty case reach this check.
        var txtCustomAssessRange = new AhTextInput()
        {
            Placeholder = "e.g. 6.0-10.0",
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = v => ddlAutoAssess.SelectedValue != "custom" ? (ValidationResults)true : string.IsNullOrEmpty(v) ? new ValidationResults(false, "Required.") : CVSSRange.TryParse(v, out _) ? (ValidationResults)true : new ValidationResults(false, "Invalid CVSS range.")
        };

        if (existing?.AutoAssess_CVSS_Range != null)
        {
            // A stored range equal to a predefined key selects that label. Any other string is
            // treated as a custom range and shown in the text box.
            if (CVSSRanges.TryGetValue(existing.AutoAssess_CVSS_Range, out var severity))
            {
                ddlAutoAssess.SelectedValue = severity;
            }
            else
            {
                ddlAutoAssess.SelectedValue = "custom";
                txtCustomAssessRange.Value = existing.AutoAssess_CVSS_Range;
            }
        }

        // The field is filled from the existing type, so saving an edit without re-entering a
        // value keeps the stored expiry.
        var txtExpiration = new AhTextInput() { Type = ValidationType.Integer, Placeholder = "does not expire", Value = existing?.Expiration_Days?.ToString() };

        var btnOK = new PostBackButtonLink("Save", () =>
        {
            // An empty selection becomes null (no auto assess), and "custom" stores the text box
            // as typed. A label maps back to its key, so choosing "High" stores
            // CVSSRange.High.ToString().
            var autoAssess = (AH.NullIf(ddlAutoAssess.SelectedValue, string.Empty) switch
            {
                null => null,
                "custom" => txtCustomAssessRange.Value,
                _ => CVSSRanges.First(v => v.Value == ddlAutoAssess.SelectedValue).Key
            });

            var name = txtName.Value?.Trim();
            // This value is always passed as null from this form.
            YNIndicator? dnie = null;
            // A parsed value of 0 is turned into null, so entering 0 stores no default expiry.
            var newExpiration = AH.NullIf(AH.ParseInt(txtExpiration.Value?.Trim()), 0);
            var severityCode = ddlSeverity.SelectedValue;

            // A color is sent only for the Custom severity, defaulting to 0x48729d when none is
            // picked. Every other severity sends null.
            var customColor = ddlSeverity.SelectedValue == "C"
                ? (txtCustomColor.SelectedColor?.RawValue ?? 0x48729d)
                : (int?)null;

            // AssessmentTypeId is null when creating, so this one call serves both create and
            // update. The modal closes only after it returns.
            DB.AssessmentTypes_CreateOrUpdateAssessmentType(name, dnie, newExpiration, severityCode, customColor, autoAssess, this.AssessmentTypeId);
            this.CloseModalWindow(true);
        });

        // The color row appears only while severity is Custom, and the custom range box only while
        // "custom" is selected.
        this.MainContent.Add(
            new SlimFormField("Severity:", ddlSeverity),
            new Hideable(new SlimFormField("Color:", txtCustomColor)) { Hideable.ShowIf(ddlSeverity, "C") },
            new SlimFormField("Name:", txtName),
            new SlimFormField("Default expiry (days):", txtExpiration) { Category = "Advanced" },
            new SlimFormField(
                "Auto assess (CVSS):",
                new Div(ddlAutoAssess),
                new Hideable(new Div(txtCustomAssessRange)) { Hideable.ShowIf(ddlAutoAssess, "custom") }
            ),
            new ActionButtonContainer(
                btnOK,
                new CloseModalButtonLink()
            )
        );
    }
}

/*
 * Shows a modal form for creating or editing a vulnerability assessment type and saves it on
 * postback. CreateChildControls looks up the type by the optional query-string id, pre-fills each
 * control from it, and builds the layout. Conditional fields appear only for certain dropdown
 * values. The Save handler, a closure over those same controls, turns the current selections into
 * the arguments of a single create-or-update database call and then closes the modal. When
 * replication pulls assessment types from another instance, the page stays read-only.
 */
namespace Privobex.ProGet.WebApplication.Pages.Administration.Assessments;

#nullable enable

[Privobex.Web.PageFree.ModalPage(), Privobex.Web.PageFree.PageTitle("Create Custom Assessment Type"), Privobex.Web.PageFree.CanonicalUrl("/administration/assessment-types/edit"), Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.ManageAssessments)]
internal sealed class EditAssessmentTypePage : ProGetSimplePage
{
    /// <summary>
    /// Null when the page is opened without an id. No stored type then matches, so the form starts
    /// from defaults and the title is not replaced.
    /// </summary>
    [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
    public int? AssessmentTypeId { get; set; }

    public static string BuildUrl(int? assessmentTypeId = null)
        => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<EditAssessmentTypePage>(Arg("AssessmentTypeId", assessmentTypeId));

    protected override void CreateChildControls()
    {
        // Loads the full list of types and picks the one whose id equals the query-string value.
        // If none matches, assType is null and every `assType?.` below falls back to a default.
        var assType = Privobex.ProGet.Data.DB.PgvdAssessmentTypes_GetPgvdAssessmentTypes(Privobex.Data.YNIndicator.Yes).FirstOrDefault(a => a.AssessmentType_Id == this.AssessmentTypeId);

        if (assType != null)
        {
            this.Title = $"Edit \"{assType.AssessmentType_Name}\" Assessment Type";
        }

        // Editing is blocked only when vulnerability assessment replication is enabled and
        // PushChanges is exactly false. A null PushChanges still allows editing.
        var canEdit = !ProGetConfig.Replication.VulnAssessmentReplicationEnabled || ProGetConfig.Replication.PushChanges != false;

        var ddlEmittedSeverity = new Privobex.Web.Controls.SimpleHtml.Select(
            new Privobex.Web.Controls.SimpleHtml.Option("Do not emit", "N"),
            new Privobex.Web.Controls.SimpleHtml.Option("Low", "L"),
            new Privobex.Web.Controls.SimpleHtml.Option("Medium", "M"),
            new Privobex.Web.Controls.SimpleHtml.Option("High", "H"),
            new Privobex.Web.Controls.SimpleHtml.Option("Critical", "C")
        ) { SelectedValue = assType?.Severity_Code ?? "M" };

        // Keys are parsed colors, so a stored value counts as preset when the Color values are
        // equal. The hex spelling does not have to match.
        var colors = new Dictionary<Color, string>()
        {
            { Color.Parse("#cb2431"), "Red" },
            { Color.Parse("#f2d637"), "Yellow" },
            { Color.Parse("#499e8d"), "Green" }
        };

        // Option values are Color.ToString() of each preset, which is what the pre-fill below
        // assigns. The blank option comes first and "custom" comes last.
        var ddlColor = new Privobex.Web.Controls.SimpleHtml.Select(
            new Privobex.Web.Controls.SimpleHtml.Option("", ""),
            colors.Select(r => new Privobex.Web.Controls.SimpleHtml.Option(r.Value, r.Key.ToString())),
            new Privobex.Web.Controls.SimpleHtml.Option("Custom", "custom")
        );

        var txtCustomColor = new Privobex.ProGet.WebApplication.Controls.ColorPicker
        {
            Placeholder = "Enter hex color code; ex: #48729d"
        };

        // A stored color equal to a preset selects that preset. Any other value selects "custom".
        // The picker receives the color in both cases, so switching to Custom starts from the
        // current value.
        if (assType?.Color_Value is not null)
        {
            var color = new Color(assType.Color_Value);
            if (colors.TryGetValue(color, out _))
            {
                ddlColor.SelectedValue = color.ToString();
                txtCustomColor.SelectedColor = color;
            }
            else
            {
                ddlColor.SelectedValue = "custom";
                txtCustomColor.SelectedColor = color;
            }
        }

        var txtName = new Privobex.Web.Controls.AhTextInput
        {
            MaxLength = 200,
            Required = true,
            Value = assType?.AssessmentType_Name
        };

        var txtDescription = new Privobex.Web.Controls.AhTextArea
        {
            Value = assType?.Description_Text
        };

        string[] pvrsRanges = [
            "1,2",
            "3",
            "4,5 "
        ];

        // The presets use the exact CSV strings stored in AutoAssess_Pvrs_Csv, so an existing type
        // is recognised as preset only when its CSV equals one of them character for character.
        var ddlAutoAssessPvrs = new Privobex.Web.Controls.SimpleHtml.Select(
            pvrsRanges.Select(r => new Privobex.Web.Controls.SimpleHtml.Option("Category (" + r + ") ", r)),
            new Privobex.Web.Controls.SimpleHtml.Option("Set custom rule...", "custom")
        );

        // The empty value means no automatic rule. It applies when "custom" is chosen here with no
        // custom type selected.
        var ddlCustomType = new Privobex.Web.Controls.SimpleHtml.Select(
            new Privobex.Web.Controls.SimpleHtml.Option("Do not automatically apply (manual usage only)", string.Empty),
            new Privobex.Web.Controls.SimpleHtml.Option("Use PVRS Categories (e.g. 2,3)", "pvrs"),
            new Privobex.Web.Controls.SimpleHtml.Option("Use CVSS Range (e.g. 6.0-10.0)", "cvss")
        );

        var txtCustomAssessRange = new Privobex.Web.Controls.AhTextInput()
        {
            Placeholder = "e.g. 6.0-10.0",
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = v =>
            {
                // The range is only checked when the CVSS branch is active. Otherwise any leftover
                // text in the hidden field is ignored.
                if (ddlAutoAssessPvrs.SelectedValue != "custom" || ddlCustomType.SelectedValue != "cvss")
                    return true;

                if (string.IsNullOrEmpty(v))
                    return new Privobex.Web.ValidationResults(false, "Required.");

                return Privobex.ProGet.Data.CVSSRange.TryParse(v, out _) ? true : new Privobex.Web.ValidationResults(false, "Invalid CVSS range.");
            }
        };

        var txtCustomAssessPvrsRange = new Privobex.Web.Controls.TagTextBox(["1", "2", "3", "4", "5"])
        {
            Placeholder = "e.g. 2,3",
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = v =>
            {
                // Same gating as the CVSS field, but for the PVRS branch. For example, tags "2"
                // and "3" are accepted when PVRSRange.TryParse accepts "2,3".
                if (ddlAutoAssessPvrs.SelectedValue != "custom" || ddlCustomType.SelectedValue != "pvrs")
                    return true;

                if (string.IsNullOrEmpty(v))
                    return new Privobex.Web.ValidationResults(false, "Required.");

                return Privobex.ProGet.Data.PVRSRange.TryParse(v, out _) ? true : new Privobex.Web.ValidationResults(false, "Invalid PVRS range.");
            }
        };

        // The PVRS CSV takes precedence over the CVSS range when reconstructing the rule. A type
        // with neither ends on "custom" with the custom type left at its empty "manual only"
        // option.
        if (assType?.AutoAssess_Pvrs_Csv is not null)
        {
            if (pvrsRanges.Any(r => r == assType.AutoAssess_Pvrs_Csv))
            {
                ddlAutoAssessPvrs.SelectedValue = assType.AutoAssess_Pvrs_Csv;
            }
            else
            {
                ddlAutoAssessPvrs.SelectedValue = "custom";
                ddlCustomType.SelectedValue = "pvrs";
                // Non-preset PVRS rules are shown as tags rebuilt from the parsed range's
                // categories. No tags are added when that range is null.
                txtCustomAssessPvrsRange.SelectedTags.AddRange(assType.PvrsAssessmentRange?.Categories.Select(c => c.ToString()) ?? []);
            }
        }
        else if (assType?.AutoAssess_CVSS_Range is not null)
        {
            ddlAutoAssessPvrs.SelectedValue = "custom";
            ddlCustomType.SelectedValue = "cvss";
            txtCustomAssessRange.Value = assType.AutoAssess_CVSS_Range;
        }
        else
        {
            ddlAutoAssessPvrs.SelectedValue = "custom";
        }

        // The expiry field is filled from the stored type, so saving without re-entering a value
        // keeps the stored expiry.
        var txtExpiration = new Privobex.Web.Controls.AhTextInput
        {
            Type = Privobex.Web.ValidationType.Integer,
            Placeholder = "does not expire",
            Value = assType?.Expiration_Days?.ToString()
        };

        // The checkbox is the inverse of the stored flag: checked means Active_Indicator is No.
        var chkInactive = new Privobex.Web.Controls.AhCheckboxInput("Deactivate and hide from lists.")
        {
            Checked = assType?.Active_Indicator == Privobex.Data.YNIndicator.No
        };

        var btnSave = new Privobex.Web.Controls.ButtonLinks.PostBackButtonLink(
            "Save",
            () =>
            {
                // ca carries a CVSS range and cp carries a PVRS CSV. At most one is set, and both
                // stay null for manual-only types.
                string? ca = null;
                string? cp = null;

                if (AH.NullIf(ddlAutoAssessPvrs.SelectedValue, "") != null)
                {
                    if (ddlAutoAssessPvrs.SelectedValue == "custom")
                    {
                        if (ddlCustomType.SelectedValue == "pvrs")
                        {
                            // Tags are joined in string order, so picking 3 then 1 stores "1,3".
                            // For single-digit categories this matches numeric order.
                            cp = string.Join(",", txtCustomAssessPvrsRange.SelectedTags.OrderBy(r => r));
                        }
                        else if (ddlCustomType.SelectedValue == "cvss")
                        {
                            ca = txtCustomAssessRange.Value;
                        }
                    }
                    else
                    {
                        // A preset is saved as its own CSV string from pvrsRanges, not as the raw
                        // posted value.
                        cp = pvrsRanges.First(v => v == ddlAutoAssessPvrs.SelectedValue);
                    }
                }

                // Zero is treated as no expiry. For example, " 30 " saves 30, while "0" or an
                // empty box saves null.
                var expiration = AH.NullIf(AH.ParseInt(txtExpiration.Value?.Trim()), 0);

                var emittedSeverity = ddlEmittedSeverity.SelectedValue!;
                // Custom takes the picker's raw value, and a preset parses the dropdown value. If
                // either yields null, for example with the blank option, the fixed value 0x48729D
                // is stored.
                var color = (ddlColor.SelectedValue == "custom" ? txtCustomColor.SelectedColor?.RawValue : Color.TryParse(ddlColor.SelectedValue!)?.RawValue) ?? 0x48729D;

                // The checkbox is inverted back to the active flag. The page's id is passed along,
                // and it is null when the page was opened without one.
                Privobex.ProGet.Data.DB.PgvdAssessmentTypes_CreateOrUpdateAssessmentType(txtName.Value?.Trim()!, expiration, emittedSeverity, color, ca, chkInactive.Checked ? Privobex.Data.YNIndicator.No : Privobex.Data.YNIndicator.Yes, cp, txtDescription.Value, this.AssessmentTypeId);

                this.CloseModalWindow(true, null, null);
            }
        )
        {
            // Hiding the button is the only thing that prevents saving under pull-only
            // replication.
            Visible = canEdit
        };

        // True for the three names treated here as built-in. It only controls the warning shown
        // below.
        var showInvalidTypeMessage = assType?.AssessmentType_Name is "Monitor" or "Remediate" or "Contain";

        this.MainContent.Add(
            new Privobex.Web.Controls.InfoBox(Privobex.Web.Controls.InfoBoxType.Warning, "System replication is configured to pull vulnerability assessment types from another instance of ProGet.  Assessment types cannot created or updated while using this configuration.") { Visible = !canEdit },
            new Privobex.Web.Controls.InfoBox(Privobex.Web.Controls.InfoBoxType.Warning, new Privobex.Web.Controls.SimpleHtml.B(assType?.AssessmentType_Name), " is a built-in assessment type. You can modify it, but note that future updates may change your configuration as features are added; so, as always, make sure to read the upgrade notes before upgrading.") { Visible = canEdit && showInvalidTypeMessage },
            new Privobex.Web.Controls.SlimFormField("Name:", txtName),
            new Privobex.Web.Controls.SlimFormField("Color:", ddlColor),
            new Privobex.Web.Controls.Hideable(
                new Privobex.Web.Controls.SlimFormField("Custom Color:", txtCustomColor)
            )
            {
                Privobex.Web.Controls.Hideable.ShowIf(ddlColor, "custom")
            },
            new Privobex.Web.Controls.SlimFormField("Description:", txtDescription)
            {
                HelpText = new Privobex.Web.Controls.LiteralHtml("<b>Markdown Supported</b>.  Describes the assessment type and when changes should be made for this vulnerability.", false)
            },
            new Privobex.Web.Controls.SlimFormField("Apply to:", ddlAutoAssessPvrs),
            new Privobex.Web.Controls.Hideable(
                new Privobex.Web.Controls.SlimFormField("Custom rule:", ddlCustomType)
            )
            {
                Privobex.Web.Controls.Hideable.ShowIf(ddlAutoAssessPvrs, "custom")
            },
            new Privobex.Web.Controls.Hideable(
                new Privobex.Web.Controls.SimpleHtml.Div(
                    new Privobex.Web.Controls.Hideable(
                        new Privobex.Web.Controls.SlimFormField("CVSS Range:", txtCustomAssessRange)
                    )
                    {
                        Privobex.Web.Controls.Hideable.ShowIf(ddlCustomType, "cvss")
                    },
                    new Privobex.Web.Controls.Hideable(
                        new Privobex.Web.Controls.SlimFormField("PVRS Categories:", txtCustomAssessPvrsRange)
                    )
                    {
                        Privobex.Web.Controls.Hideable.ShowIf(ddlCustomType, "pvrs")
                    }
                )
            )
            {
                // The outer wrapper hides both custom inputs unless "custom" is chosen. The inner
                // wrappers then pick CVSS or PVRS from the custom type, so a field is visible only
                // when both conditions hold, matching the validators' gating.
                Privobex.Web.Controls.Hideable.ShowIf(ddlAutoAssessPvrs, "custom")
            },
            new Privobex.Web.Controls.SlimFormField("Emitted Severity:", ddlEmittedSeverity) { HelpText = "Used \"pgutil vulns audit\" and some ecosystems (NuGet, npm, composer) will display vulnerabilities with commands like \"npm audit\". This will control whether or not vulnerabilities are emitted as part of the API and how default policy behavior in ProGet." },
            new Privobex.Web.Controls.SlimFormField("Default expiry (days):", txtExpiration) { Category = "Advanced Behavior" },
            new Privobex.Web.Controls.SlimFormField("Limit to scope:", new Privobex.ProGet.WebApplication.Controls._ToPrivobexLib.AhToolTip("Coming Soon?", "We've been considering adding the ability to use Project- or Feed/Policy-based scoping to determine which \nassessments to apply. It's a bit complex, so we'd like to get some user feedback and understand the use case\nbefore adding this feature. Let us know if you're interested.")) { Category = "Advanced Behavior" },
            new Privobex.Web.Controls.SlimFormField("Inactive:", chkInactive) { Category = "Advanced Behavior" },
            new Privobex.Web.Controls.Layout.ActionButtonContainer(
                btnSave,
                new Privobex.Web.Controls.ButtonLinks.CloseModalButtonLink()
            )
        );
    }
}

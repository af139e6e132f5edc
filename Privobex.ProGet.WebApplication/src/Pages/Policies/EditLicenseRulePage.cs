/*
 * Renders a modal form for editing one policy's license rules and writes them back on save. A
 * sorted list of license codes feeds three tag boxes, one each for noncompliant, warn and
 * compliant licenses. Each box is prefilled from the policy's existing license rules of that kind.
 * Two dropdowns set the default and undetectable-license rules, both stored in the policy's
 * OtherRules. Saving persists the policy row with OtherRules serialized, then submits the tagged
 * licenses as license rule entries, invalidates the policy cache and closes the modal.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Policies;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization.Persistence;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Policies;

/// <summary>
/// Opens as a modal and requires the ManagePolicies task; the stricter global-policy check is done
/// by the form's server validator.
/// </summary>
[ModalPage, SecuredTaskRequired(ProGetSecuredTask.ManagePolicies), CanonicalUrl("/policies/edit-policy/license")]
internal sealed class EditLicenseRulePage : EditPolicyPageBase, IScopedByFeed
{
    /// <summary>
    /// Optional feed id from the query string. When present, the form shows a scope field with a
    /// link to change the rule's scope for that feed.
    /// </summary>
    [IdQueryStringArgument(IsOptional = true)]
    public FeedId? FeedId { get; set; }
    /// <summary>
    /// Exposes the same value to IScopedByFeed as a nullable int.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    protected override void CreateChildControls()
    {
        // Every known license's External_Id, sorted, offered as the choices in each of the three
        // tag boxes.
        var licCodes = LicenseMan.AllLicenseData.Licenses.Select(l => l.External_Id).OrderBy(s => s).ToList();

        // These controls are declared here and assigned inline inside the Add call, so the Save
        // callback below can read their posted values.
        Select ddlUnspecifiedLicense;
        Select ddlUndectableLicense;
        TagTextBox2 ttbCompliant;
        TagTextBox2 ttbNonCompliant;
        TagTextBox2 ttbWarn;

        // One helper fills all three boxes. It offers every license code and preselects the
        // License.Code of each existing rule in the policy whose Rule equals the given rule.
        TagTextBox2 CreateTagTextBox(PolicyRule rule)
        {
            return new TagTextBox2(
                licCodes,
                from r in this.Policy.LicenseRules
                where r.Rule == rule
                select r.License.Code
            );
        }

        this.MainContent.Add(
            new CuteInfoBox(
                new H2("Edit License Rule"),
                new P("License rules determine compliance based on the licenses that were detected in a package, or the lack of detected licenses."),
                "no-license-rules.svg"
            ),
            this.FeedId.HasValue
                ? new SlimFormField("Scope:", this.Policy.Name + " [", new A(SetRuleScopePage.BuildUrl(nameof(EditLicenseRulePage), this.FeedId.Value), "change"), "]", new Div(new SimpleServerValidator(() =>
                {
                    // Global policies need the extra ManageGlobalPolicies task. The same check
                    // also runs when no FeedId is set.
                    if (this.Policy.IsGlobal() && !UserContext.Current.CanPerformTask(ProGetSecuredTask.ManageGlobalPolicies))
                    {
                        // The message names the current user, or "Anonymous" when there is no user
                        // context or user info.
                        return new ValidationResults(false, (UserContext.Current?.UserInfo?.Name ?? "Anonymous") + " is not permitted to update Global policies.");
                    }

                    return true;
                }) { Solid = false })) 
                : new Div(new SimpleServerValidator(() =>
                {
                    // Without a feed there is no scope field, so the validator is wrapped in a
                    // bare Div instead.
                    if (this.Policy.IsGlobal() && !UserContext.Current.CanPerformTask(ProGetSecuredTask.ManageGlobalPolicies))
                    {
                        return new ValidationResults(false, (UserContext.Current?.UserInfo?.Name ?? "Anonymous") + " is not permitted to update Global policies.");
                    }

                    return true;
                }) { Solid = false }),
            new SlimFormField("Default rule:", ddlUnspecifiedLicense = new Select(
                    new Option("Do not specify rule"),
                    new Option("Compliant (unless explicitly specified as noncompliant or warn)", nameof(PolicyRule.Compliant)),
                    new Option("Warn (unless explicitly specified as noncompliant or compliant)", nameof(PolicyRule.Warn)),
                    new Option("Noncompliant (unless explicitly specified as compliant or warn)", nameof(PolicyRule.NonCompliant))
                )
                {
                    // A null UnspecifiedLicense gives a null SelectedValue, leaving "Do not
                    // specify rule" selected. Otherwise the enum name matches one of the option
                    // values.
                    SelectedValue = Policy.OtherRules.UnspecifiedLicense?.ToString(),
                }   
            ),
            new SlimFormField("Undetectable rule:", ddlUndectableLicense = new Select(
                    new Option("Do not specify rule", ""),
                    new Option("Compliant", nameof(PolicyRule.Compliant)),
                    new Option("Warn (recommended)", nameof(PolicyRule.Warn)),
                    new Option("Noncompliant", nameof(PolicyRule.NonCompliant))
                )
                {
                    // Same mapping as the default rule. The empty-valued first option is the one
                    // shown when nothing is stored.
                    SelectedValue = Policy.OtherRules.UndectableLicense?.ToString(),
                }
            ),
            new Hideable(new SlimFormInfoBox(
                    InfoBoxType.Inform,
                    "The default rule for this policy is to Noncompliant unless explicitly specified. Entering licenses here may be redundant, unless you want to override another policy."
                ){ Category = "Noncompliant" }
            ) { Hideable.ShowIf(ddlUnspecifiedLicense, PolicyRule.NonCompliant.ToString()) },
            new SlimFormField("Noncompliant licenses:", ttbNonCompliant = CreateTagTextBox(PolicyRule.NonCompliant))
            {
                Category = "Noncompliant"
            },

            new Hideable(new SlimFormInfoBox(
                    InfoBoxType.Inform,
                    "The default rule for this policy is to Warn unless explicitly specified. Entering licenses here may be redundant, unless you want to override another policy."
                ){ Category = nameof(PolicyRule.Warn) }
            ) { Hideable.ShowIf(ddlUnspecifiedLicense, PolicyRule.Warn.ToString()) },
            new SlimFormField("Warn licenses:", ttbWarn = CreateTagTextBox(PolicyRule.Warn))
            {

                Category = nameof(PolicyRule.Warn)
            },

            new Hideable(new SlimFormInfoBox(
                    InfoBoxType.Inform,
                    "The default rule for this policy is to Compliant unless explicitly specified. Entering licenses here may be redundant, unless you want to override another policy."
                ){ Category = nameof(PolicyRule.Compliant) }
            ) { Hideable.ShowIf(ddlUnspecifiedLicense, PolicyRule.Compliant.ToString()) },
            new SlimFormField("Compliant licenses:", ttbCompliant = CreateTagTextBox(PolicyRule.Compliant))
            {
                Category = nameof(PolicyRule.Compliant)
            },

            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        {
                            // An empty value fails to parse and clears the setting to null; a
                            // posted "Warn" becomes PolicyRule.Warn. The out variable is reused
                            // for the second parse.
                            this.Policy.OtherRules.UnspecifiedLicense = Enum.TryParse<PolicyRule>(ddlUnspecifiedLicense.SelectedValue, out var value) ? value : null;
                            this.Policy.OtherRules.UndectableLicense = Enum.TryParse<PolicyRule>(ddlUndectableLicense.SelectedValue, out value) ? value : null;

                            // Writes the policy row first. When every OtherRules entry is null,
                            // null is stored instead of serialized XML.
                            DB.Policies_CreateOrUpdatePolicy(
                                        Policy.Name,
                                        Policy.PriorityOverrideCode,
                                        Policy.OtherRules.AllNull ? null : Persistence.SerializeToPersistedObjectXml(Policy.OtherRules),
                                        Policy.Id
                                    );

                            // Each license gets at most one rule code, checked in the order
                            // noncompliant, compliant, warn. For example, a license tagged in both
                            // the Warn and Compliant boxes is saved as "C". Licenses in no box are
                            // left out of the entries passed. The async call is waited on
                            // synchronously because the postback callback is a synchronous lambda.
                            DB.Policies_UpdatePolicyLicenseRulesAsync(
                                PolicyId,
                                from lic in LicenseMan.AllLicenseData.Licenses
                                let rule = ttbNonCompliant.SelectedTags.Contains(lic.External_Id)
                                    ? "N"
                                    : ttbCompliant.SelectedTags.Contains(lic.External_Id)
                                        ? "C"
                                        : ttbWarn.SelectedTags.Contains(lic.External_Id)
                                            ? "W"
                                            : null
                                where rule != null
                                select new PolicyLicenseRuleEntry
                                {
                                    // Matching uses the license's External_Id, but the entry
                                    // stores its License_Id.
                                    License_Id = lic.License_Id,
                                    Rule_Code = rule
                                }
                            ).GetAwaiter().GetResult();
                            // The cache is invalidated only after both writes have completed.
                            PolicyMan.InvalidateCache();

                            // Closes the modal, passing true after a completed save.
                            this.CloseModalWindow(true);
                        }
                    }
                ), 
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Builds this page's URL from a policy id and an optional feed id, using the property names as
    /// the query argument names.
    /// </summary>
    public static string BuildUrl(int policyId, FeedId? feedId) => BuildUrl<EditLicenseRulePage>(Arg(nameof(PolicyId), policyId), Arg(nameof(FeedId), feedId));
}

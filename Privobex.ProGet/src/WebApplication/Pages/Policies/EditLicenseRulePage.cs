/*
 * A modal page edits the license rules of one policy: a default rule, a rule for undetectable
 * licenses, and lists of licenses marked noncompliant, warn or compliant. CreateChildControls
 * builds two dropdowns and three tag editors filled from the policy's current values, with every
 * known license id offered as a choice. When Save runs, it writes the dropdown choices into the
 * policy's OtherRules, persists the policy, and writes the per-license rule rows. It then
 * invalidates the policy cache and closes the modal. Validate returns a failure for global
 * policies when the user lacks global-settings rights.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Policies;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Policies;

[ModalPage]
[CanonicalUrl("/policies/edit-policy/license")]
[SecuredTaskRequired(ProGetSecuredTask.UpdatePolicies)]
internal sealed class EditLicenseRulePage : EditPolicyPageBase, IScopedByFeed
{
    [IdQueryStringArgument(IsOptional = true)]
    public FeedId? FeedId { get; set; }
    /// <summary>
    /// Gives IScopedByFeed the optional feed id as a nullable int; when it has no value, the page
    /// renders without the scope field.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Puts PolicyId and FeedId into the query string; feedId may be null because the FeedId
    /// argument is optional.
    /// </summary>
    public static string BuildUrl(int policyId, FeedId? feedId)
    {
        return HttpArgumentProvider.BuildUrl<EditLicenseRulePage>(
            Arg("PolicyId", policyId),
            Arg("FeedId", feedId)
        );
    }
    protected override void CreateChildControls()
    {
        // The license External_Ids, sorted with the default string comparer, become the
        // suggestions in all three tag editors.
        var licCodes = LicenseMan.AllLicenseData.Licenses.Select(l => l.External_Id).OrderBy(s => s).ToList();

        // Option values are PolicyRule names so that Save can turn them back into enum values with
        // Enum.TryParse.
        var ddlUnspecifiedLicense = new Select(
            new Option("Do not specify rule"),
            new Option("Compliant (unless explicitly specified as noncompliant or warn)", PolicyRule.Compliant.ToString()),
            new Option("Warn (unless explicitly specified as noncompliant or compliant)", PolicyRule.Warn.ToString()),
            new Option("Noncompliant (unless explicitly specified as compliant or warn)", PolicyRule.Noncompliant.ToString())
        )
        {
            // A null rule gives a null SelectedValue, and an existing rule selects the option
            // whose value is its name.
            SelectedValue = Policy.OtherRules.UnspecifiedLicense?.ToString()
        };
        // The empty value of the first option fails Enum.TryParse in Save, so choosing it clears
        // the rule to null.
        var ddlUndectableLicense = new Select(
            new Option("Do not specify rule", ""),
            new Option("Compliant", PolicyRule.Compliant.ToString()),
            new Option("Warn (recommended)", PolicyRule.Warn.ToString()),
            new Option("Noncompliant", PolicyRule.Noncompliant.ToString())
        )
        {
            SelectedValue = Policy.OtherRules.UndectableLicense?.ToString()
        };

        var ttbNonCompliant = CreateEditor(PolicyRule.Noncompliant);
        var ttbCompliant = CreateEditor(PolicyRule.Compliant);
        var ttbWarn = CreateEditor(PolicyRule.Warn);

        // Each editor preselects the codes of the policy's existing license rules that carry the
        // given rule.
        TagTextBox2 CreateEditor(PolicyRule rule) => new(licCodes, this.Policy.LicenseRules.Where(r => r.Rule == rule).Select(r => r.License.Code));

        var butSave = new PostBackButtonLink("Save", Save);

        void Save()
        {
            // The dropdowns are copied into OtherRules before the database call below, so the new
            // values are the ones that get serialized.
            Policy.OtherRules.UnspecifiedLicense = Enum.TryParse<PolicyRule>(ddlUnspecifiedLicense.SelectedValue, out var rule1) ? rule1 : null;
            Policy.OtherRules.UndectableLicense = Enum.TryParse<PolicyRule>(ddlUndectableLicense.SelectedValue, out var rule2) ? rule2 : null;

            // If every field of OtherRules or RiskProfile is null, null is stored in its place
            // instead of serialized XML.
            DB.Policies_CreateOrUpdatePolicy(
                this.Policy.Name,
                this.Policy.PriorityOverrideCode,
                this.Policy.OtherRules.AllNull ? null : Serialization.Persistence.SerializeToPersistedObjectXml(this.Policy.OtherRules),
                this.Policy.RiskProfile.AllNull ? null : Serialization.Persistence.SerializeToPersistedObjectXml(this.Policy.RiskProfile),
                this.Policy.Id
            );

            // Only known licenses whose External_Id is tagged get an entry, so tags that match no
            // license are dropped. A license tagged in several editors gets one code, checked in
            // the order N, then C, then W. For example, a license in both the Warn and Compliant
            // editors is saved as "C".
            var licenseEntries = LicenseMan.AllLicenseData.Licenses
                .Select(lic => new
                {
                    lic,
                    rule = ttbNonCompliant.SelectedTags.Contains(lic.External_Id) ? "N"
                    : ttbCompliant.SelectedTags.Contains(lic.External_Id) ? "C"
                    : ttbWarn.SelectedTags.Contains(lic.External_Id) ? "W"
                    : null
                })
                .Where(a => a.rule != null)
                .Select(a => new PolicyLicenseRuleEntry
                {
                    License_Id = a.lic.License_Id,
                    Rule_Code = a.rule
                })
                .ToList();

            // The full computed list is passed, and it is empty when no editor has a matching tag.
            DB.Policies_UpdatePolicyLicenseRules(PolicyId, licenseEntries);

            // Runs after both database writes, so the cache is cleared only once the new rules are
            // stored.
            PolicyMan.InvalidateCache();
            CloseModalWindow(true);
        }
        ValidationResults Validate()
        {
            // The page attribute already requires UpdatePolicies. Global policies also need
            // AdministrateGlobalSettings, and the message names the user, or "Anonymous" when no
            // name is available.
            if (this.Policy.IsGlobal())
            {
                if (!UserContext.Current.CanPerformTask(ProGetSecuredTask.AdministrateGlobalSettings))
                    return new ValidationResults(false, (UserContext.Current?.UserInfo?.Name ?? "Anonymous") + " is not permitted to update Global policies.");
            }

            return true;
        }

        this.MainContent.Add(
            new CuteInfoBox(
                new H2("Edit License Rule"),
                new P("License rules determine compliance based on the licenses that were detected in a package, or the lack of detected licenses."),
                "no-license-rules.svg"
            ),
            this.FeedId.HasValue
                ? new SlimFormField("Scope:", Policy.Name + " [", new A(SetRuleScopePage.BuildUrl(nameof(EditLicenseRulePage), this.FeedId.Value), "change"), "]", new Div(new SimpleServerValidator(Validate) { Solid = false }))
                : new Div(new SimpleServerValidator(Validate) { Solid = false }),
            new SlimFormField("Default rule:", ddlUnspecifiedLicense),
            new SlimFormField("Undetectable rule:", ddlUndectableLicense),
            new Hideable(new SlimFormInfoBox(InfoBoxType.Info, "The default rule for this policy is to Noncompliant unless explicitly specified. Entering licenses here may be redundant, unless you want to override another policy.") { Category = "Noncompliant" })
            {
                // The info box appears only while the default dropdown is set to this rule. It
                // warns that listing licenses with the same rule as the default may be redundant.
                Hideable.ShowIf(ddlUnspecifiedLicense, PolicyRule.Noncompliant.ToString())
            },
            new SlimFormField("Noncompliant licenses:", ttbNonCompliant) { Category = "Noncompliant" },
            new Hideable(new SlimFormInfoBox(InfoBoxType.Info, "The default rule for this policy is to Warn unless explicitly specified. Entering licenses here may be redundant, unless you want to override another policy.") { Category = "Warn" })
            {
                Hideable.ShowIf(ddlUnspecifiedLicense, PolicyRule.Warn.ToString())
            },
            new SlimFormField("Warn licenses:", ttbWarn) { Category = "Warn" },
            new Hideable(new SlimFormInfoBox(InfoBoxType.Info, "The default rule for this policy is to Compliant unless explicitly specified. Entering licenses here may be redundant, unless you want to override another policy.") { Category = "Compliant" })
            {
                Hideable.ShowIf(ddlUnspecifiedLicense, PolicyRule.Compliant.ToString())
            },
            new SlimFormField("Compliant licenses:", ttbCompliant) { Category = "Compliant" },
            new ActionButtonContainer(butSave, new CloseModalButtonLink())
        );
    }
}

/*
 * Shows a modal form for editing a policy's "other rules" (unlisted, deprecated, latest patch,
 * recently published and aged) and saves the choices back to that policy. CreateChildControls
 * fills five rule selects and two threshold inputs from Policy.OtherRules. The Save postback reads
 * those controls back, turning blanks and default thresholds into nulls, and writes the whole
 * policy through DB.Policies_CreateOrUpdatePolicy. It then clears the PolicyMan cache and closes
 * the modal, in that order.
 */
using System;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.ProGet.Data;
using Privobex.ProGet.Policies;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Policies;

[CanonicalUrl("/policies/edit-policy/other")]
[SecuredTaskRequired(ProGetSecuredTask.ManagePolicies)]
[ModalPage(MinimumWidth = 750, MinimumHeight = 550)]
internal sealed class EditOtherRulesPage : EditPolicyPageBase, IScopedByFeed
{
    /// <summary>
    /// Optional: when the query string has no FeedId, the scope row with its "change" link and
    /// permission validator is left out of the form.
    /// </summary>
    [IdQueryStringArgument(IsOptional = true)]
    public FeedId? FeedId { get; set; }
    /// <summary>
    /// Exposes the strongly typed FeedId to IScopedByFeed as a plain nullable int, so a missing
    /// feed stays null.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Builds the query string from PolicyId and an optional FeedId; passing a null feedId gives a
    /// link to the unscoped form.
    /// </summary>
    public static string BuildUrl(int policyId, FeedId? feedId) => HttpArgumentProvider.BuildUrl<EditOtherRulesPage>(
        Arg("PolicyId", policyId),
        Arg("FeedId", feedId)
    );

    protected override void CreateChildControls()
    {
        // Each select pairs an empty value for "Do not specify rule" with the PolicyRule names. A
        // null stored rule gives a null SelectedValue, so nothing is preselected; on save, the
        // empty value maps back to null.
        var ddlDeprecated = new Select(
            new Option("Do not specify rule", ""),
            new Option("Compliant", PolicyRule.Compliant.ToString()), new Option("Warn (recommended)", PolicyRule.Warn.ToString()), new Option("Noncompliant", PolicyRule.Noncompliant.ToString())
        )
        {
            SelectedValue = Policy.OtherRules.Deprecated?.ToString()
        };
        var ddlUnlisted = new Select(
            new Option("Do not specify rule", ""),
            new Option("Compliant (recommended)", PolicyRule.Compliant.ToString()), new Option("Warn", PolicyRule.Warn.ToString()), new Option("Noncompliant", PolicyRule.Noncompliant.ToString())
        )
        {
            SelectedValue = Policy.OtherRules.Unlisted?.ToString()
        };
        var ddLatestPatch = new Select(
            new Option("Do not specify rule", ""),
            new Option("Compliant (recommended)", PolicyRule.Compliant.ToString()), new Option("Warn", PolicyRule.Warn.ToString()), new Option("Noncompliant", PolicyRule.Noncompliant.ToString())
        )
        {
            SelectedValue = Policy.OtherRules.LatestPatch?.ToString()
        };
        var ddlRecentPublished = new Select(
            new Option("Do not specify rule", ""),
            new Option("Compliant (recommended)", PolicyRule.Compliant.ToString()), new Option("Warn", PolicyRule.Warn.ToString()), new Option("Noncompliant", PolicyRule.Noncompliant.ToString())
        )
        {
            SelectedValue = Policy.OtherRules.RecentlyPublished?.ToString()
        };
        var ddlAged = new Select(
            new Option("Do not specify rule", ""),
            new Option("Compliant (recommended)", PolicyRule.Compliant.ToString()), new Option("Warn", PolicyRule.Warn.ToString()), new Option("Noncompliant", PolicyRule.Noncompliant.ToString())
        )
        {
            SelectedValue = Policy.OtherRules.Aged?.ToString()
        };
        // A blank box shows the placeholder default. On save, a blank box or the default value
        // itself is stored as null.
        var txtRecentlyPublishedDays = new AhTextInput
        {
            Value = Policy.OtherRules.RecentlyPublishedDays?.ToString(),
            Placeholder = $"Default (30 days)",
            Type = ValidationType.Integer
        };
        var txtAgedYears = new AhTextInput
        {
            Value = Policy.OtherRules.AgedYears?.ToString(),
            Placeholder = $"Default (3 years)",
            Type = ValidationType.Float
        };

        // The lambda captures the controls built above, so it reads the values posted back for
        // this same form.
        var saveButton = new PostBackButtonLink("Save", () => 
        {
            // Enum.TryParse fails on the empty "Do not specify rule" value and gives null. The out
            // variable rule is reused by the next four lines.
            this.Policy.OtherRules.Deprecated = Enum.TryParse<PolicyRule>(ddlDeprecated.SelectedValue, out var rule) ? rule : null;
            this.Policy.OtherRules.Unlisted = Enum.TryParse<PolicyRule>(ddlUnlisted.SelectedValue, out rule) ? rule : null;
            this.Policy.OtherRules.LatestPatch = Enum.TryParse<PolicyRule>(ddLatestPatch.SelectedValue, out rule) ? rule : null;
            this.Policy.OtherRules.RecentlyPublished = Enum.TryParse<PolicyRule>(ddlRecentPublished.SelectedValue, out rule) ? rule : null;
            this.Policy.OtherRules.Aged = Enum.TryParse<PolicyRule>(ddlAged.SelectedValue, out rule) ? rule : null;
            this.Policy.OtherRules.RecentlyPublishedDays = AH.NullIf(AH.ParseInt(txtRecentlyPublishedDays.Value), 30);
            // Stores null for blank or unparsable text and for exactly 3 years. For example, "3.0"
            // parses to 3.0M, which equals 3M, so it is stored as null, while "2.5" is stored as
            // 2.5. Parsing follows the current culture.
            this.Policy.OtherRules.AgedYears = decimal.TryParse(txtAgedYears.Value, out var years) && years != 3M ? years : null;

            // The call writes the whole policy, so RiskProfile is serialized again next to
            // OtherRules. A set whose values are all null is stored as null rather than as empty
            // XML.
            DB.Policies_CreateOrUpdatePolicy(this.Policy.Name, this.Policy.PriorityOverrideCode, this.Policy.OtherRules.AllNull ? null : Persistence.SerializeToPersistedObjectXml(this.Policy.OtherRules), this.Policy.RiskProfile.AllNull ? null : Persistence.SerializeToPersistedObjectXml(this.Policy.RiskProfile), this.Policy.Id);
            // Runs after the database write, so later policy lookups reload the saved rules rather
            // than the cached ones.
            PolicyMan.InvalidateCache();

            this.CloseModalWindow(true);
        });

        // The selects appear in a different order from their declarations above. The scope
        // validator fails only when the policy is global and the current user cannot perform
        // ManagePolicyRules; a null user context is reported as "Anonymous".
        this.MainContent.Add(
            new CuteInfoBox(
                new H2("Edit Other Rules"),
                new SimplePageControl(
                    new P(new B("Unlisted"), ": packages can be marked as \"unlisted\", which will decrease the visibility in search results and often means they shouldn't be used in new projects. "),
                    new P(new B("Deprecation"), ": packages can be marked as \"deprecated\", which means they generally shouldn't be installed/used in projects. The NuGet and npm clients will also warn about deprecated packages in use. "),
                    new P(new B("Latest patch version"), ": packages may have newer patch version (i.e. 1.3.2 when you're using 1.3.0 or 1.3.1), which means they generally should be upgraded to fix bugs. This is a ProGet Enterprise Feature, but you can still configure it on other editions."),
                    new P(new B("Recently Published & Aged"), ": packages newly published (i.e. within 30 days) or aged (i.e. after 3 years) maybe risky to use. This is a ProGet Enterprise Feature, but you can still configure it on other editions.")
                ),
                "ninja.svg"
            ),
            this.FeedId.HasValue ? new SlimFormField("Scope:", $"{this.Policy.Name} [", new A(SetRuleScopePage.BuildUrl(nameof(EditOtherRulesPage), this.FeedId.Value), "change"), "]", new Div(new SimpleServerValidator(() => !this.Policy.IsGlobal() || Extensions.CanPerformTask(UserContext.Current, ProGetSecuredTask.ManagePolicyRules, null) ? ValidationResults.Valid : new ValidationResults(false, $"{UserContext.Current?.UserInfo?.Name ?? "Anonymous"} is not permitted to update Global policies.")) { Solid = false })) : null,
            new SlimFormField("Unlisted rule:", ddlUnlisted),
            new SlimFormField("Deprecation rule:", ddlDeprecated),
            new SlimFormField("Latest patch rule:", ddLatestPatch),
            new SlimFormField("Recently published rule:", ddlRecentPublished),
            new SlimFormField("Aged package rule:", ddlAged),
            new SlimFormInfoBox(InfoBoxType.Info, "When a Recently published or Aged package rule is configured, these determine how many days constitute \"Recently published\" or \"Aged\"") { Category = "Advanced" },
            new SlimFormField("Recently published days:", txtRecentlyPublishedDays) { Category = "Advanced" },
            new SlimFormField("Aged package window:", txtAgedYears) { Category = "Advanced" },
            new ActionButtonContainer(saveButton, new CloseModalButtonLink())
        );
    }
}

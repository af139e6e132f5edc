/*
 * Renders a modal form for a policy's unlisted, deprecation and latest-patch rules, all held in
 * the policy's OtherRules. Each dropdown starts from the stored value and offers an empty "Do not
 * specify rule" choice. Saving parses the three selections back into OtherRules and persists the
 * policy row, storing null instead of XML when every setting is empty. It then invalidates the
 * policy cache and closes the modal. Unlike the license rule page, it writes no per-license
 * entries.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Policies;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization.Persistence;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Policies;

/// <summary>
/// Requires the ManagePolicies task and opens as a modal at least 750 wide and 550 high.
/// </summary>
[ModalPage(MinimumWidth = 750, MinimumHeight = 550), SecuredTaskRequired(ProGetSecuredTask.ManagePolicies), CanonicalUrl("/policies/edit-policy/other")]
internal sealed class EditOtherRulesPage : EditPolicyPageBase, IScopedByFeed
{
    /// <summary>
    /// Optional feed id from the query string. Only when it is present does the form get the scope
    /// field with its change link and global-policy validator.
    /// </summary>
    [IdQueryStringArgument(IsOptional = true)]
    public FeedId? FeedId { get; set; }
    /// <summary>
    /// Exposes the same value to IScopedByFeed as a nullable int.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    protected override void CreateChildControls()
    {
        // Assigned inline inside the Add call so the Save callback can read their posted values.
        Select ddlDeprecated;
        Select ddlUnlisted;
        Select ddLatestPatch;

        this.MainContent.Add(
            new CuteInfoBox(
                new H2("Edit Other Rules"),
                new SimplePageControl(
                    new P(new B("Unlisted"), ": packages can be marked as \"unlisted\", which will decrease the visibility in search results and often means they shouldn't be used in new projects. "),
                    new P(new B("Deprecation"), ": packages can be marked as \"deprecated\", which means they generally shouldn't be installed/used in projects. The NuGet and npm clients will also warn about deprecated packages in use. "),
                    new P(new B("Latest patch version (ProGet 2025 Preview)"), ": packages may have newer patch version (i.e. 1.3.2 when you're using 1.3.0 or 1.3.1), which means they generally should be upgraded to fix bugs. This is a ProGet Enterprise Feature, but you can still configure it on other editions.")
                ),
                "ninja.svg"
            ),
            this.FeedId.HasValue
                ? new SlimFormField("Scope:", this.Policy.Name + " [", new A(SetRuleScopePage.BuildUrl(nameof(EditOtherRulesPage), this.FeedId.Value), "change"), "]", new Div(new SimpleServerValidator(() =>
                {
                    // This validator exists only in the feed-scoped branch; without a feed, null
                    // is passed in place of the scope field. It fails for a global policy unless
                    // the current user may perform ManageGlobalPolicies.
                    if (this.Policy.IsGlobal() && !UserContext.Current.CanPerformTask(ProGetSecuredTask.ManageGlobalPolicies))
                    {
                        // The message names the current user, or "Anonymous" when there is no user
                        // context or user info.
                        return new ValidationResults(false, (UserContext.Current?.UserInfo?.Name ?? "Anonymous") + " is not permitted to update Global policies.");
                    }

                    return true;
                }) { Solid = false }))
                : null,
            new SlimFormField("Unlisted rule:", ddlUnlisted = new Select(
                    new Option("Do not specify rule", ""),
                    new Option("Compliant (recommended)", nameof(PolicyRule.Compliant)),
                    new Option("Warn", nameof(PolicyRule.Warn)),
                    new Option("Noncompliant", nameof(PolicyRule.NonCompliant))
                )
                {
                    // A null stored value gives a null SelectedValue, so the empty option stays
                    // selected. Otherwise the enum name matches an option value.
                    SelectedValue = Policy.OtherRules.Unlisted?.ToString(),
                }
            ),
            new SlimFormField("Deprecation rule:", ddlDeprecated = new Select(
                    new Option("Do not specify rule", ""),
                    new Option("Compliant", nameof(PolicyRule.Compliant)),
                    new Option("Warn (recommended)", nameof(PolicyRule.Warn)),
                    new Option("Noncompliant", nameof(PolicyRule.NonCompliant))
                )
                {
                    SelectedValue = Policy.OtherRules.Deprecated?.ToString(),
                }
            ),
            new SlimFormField("Latest patch rule:", ddLatestPatch = new Select(
                    new Option("Do not specify rule", ""),
                    new Option("Compliant (recommended)", nameof(PolicyRule.Compliant)),
                    new Option("Warn", nameof(PolicyRule.Warn)),
                    new Option("Noncompliant", nameof(PolicyRule.NonCompliant))
                )
                {
                    SelectedValue = Policy.OtherRules.LatestPatch?.ToString()
                }
            ),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {

                        // The empty "Do not specify rule" value fails to parse and becomes null; a
                        // posted "Compliant" becomes PolicyRule.Compliant. The out variable is
                        // reused for the next two parses.
                        this.Policy.OtherRules.Deprecated = Enum.TryParse<PolicyRule>(ddlDeprecated.SelectedValue, out var value) ? value : null;
                        this.Policy.OtherRules.Unlisted = Enum.TryParse<PolicyRule>(ddlUnlisted.SelectedValue, out value) ? value : null;
                        this.Policy.OtherRules.LatestPatch = Enum.TryParse<PolicyRule>(ddLatestPatch.SelectedValue, out value) ? value : null;

                        // Only the policy row is written here. OtherRules is stored as null when
                        // all of its settings are null.
                        DB.Policies_CreateOrUpdatePolicy(
                            Policy.Name,
                            Policy.PriorityOverrideCode,
                            Policy.OtherRules.AllNull ? null : Persistence.SerializeToPersistedObjectXml(Policy.OtherRules),
                            Policy.Id
                        );

                        // The cache is invalidated after the write, then the modal closes with
                        // true to report the save.
                        PolicyMan.InvalidateCache();
                        this.CloseModalWindow(true);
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
    public static string BuildUrl(int policyId, FeedId? feedId) => BuildUrl<EditOtherRulesPage>(Arg(nameof(PolicyId), policyId), Arg(nameof(FeedId), feedId));
}

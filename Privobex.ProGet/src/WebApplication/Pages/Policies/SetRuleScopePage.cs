/*
 * Modal that lets a user choose which of a feed's policies a rule edit applies to, then sends them
 * to the edit page named by the "Page" argument. Each existing policy becomes a pick-list item
 * that links to that page with the policy's id, labelled as global, feed-only or shared. If no
 * policy carries the feed's name, an extra item creates one on click, clears the policy cache and
 * redirects. A button also leads to creating a shared policy.
 */
using System;
using System.Linq;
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
using Privobex.ProGet.Data;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Policies;

[ModalPage]
[CanonicalUrl("/policies/edit-policy/edit-scope")]
[SecuredTaskRequired(ProGetSecuredTask.ManagePolicies)]
internal sealed class SetRuleScopePage : ProGetSimplePage, IScopedByFeed
{
    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }

    [QueryStringArgument]
    public string? Page { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Page must be the class name of one of the four edit pages. Any other value, null included,
    /// throws. This method runs for every listed policy, so a bad Page fails the render whenever
    /// the feed has a policy.
    /// </summary>
    private string BuildPageUrl(int policyId) => this.Page switch
    {
        nameof(EditVulnerabilityRulePage) => EditVulnerabilityRulePage.BuildUrl(policyId, this.FeedId),
        nameof(EditOtherRulesPage) => EditOtherRulesPage.BuildUrl(policyId, this.FeedId),
        nameof(EditLicenseRulePage) => EditLicenseRulePage.BuildUrl(policyId, this.FeedId),
        nameof(EditRiskProfilePage) => EditRiskProfilePage.BuildUrl(policyId, this.FeedId),
        _ => throw new HttpArgumentException(nameof(Page), "Invalid Page")
    };

    public static string BuildUrl(string page, FeedId feedId) => HttpArgumentProvider.BuildUrl<SetRuleScopePage>(
        Arg(nameof(Page), page),
        Arg(nameof(FeedId), feedId)
    );

    protected override void CreateChildControls()
    {
        var existingPolicies = PolicyMan.GetFeedPolicies(this.FeedId);

        var list = new PickList2(
            from policy in existingPolicies
            select new
            {
                // IsGlobal is tested first, so a policy that is global is labelled "Used by all
                // feeds" even if IsFeed would also hold.
                policy,
                description = policy.IsGlobal()
                    ? "Used by all feeds"
                    : policy.IsFeed()
                        ? "Only used by this feed"
                        : "Shared by multiple feeds"
            } into a
            select new PickListItem2(BuildPageUrl(a.policy.Id), a.policy.Name + " Policy", a.description)
        );

        // The name check ignores case, so a policy named "Main" counts for feed "main" and
        // suppresses the create item.
        if (!existingPolicies.Any(p => string.Equals(p.Name, this.FeedId.Name, StringComparison.OrdinalIgnoreCase)))
        {
            list.Items.Add(
                new PickListItem2(
                    this.FeedId.Name + " Policy",
                    "Used only by this feed",
                    () =>
                    {
                        // Creates a policy named after the feed. The cache is invalidated so later
                        // PolicyMan reads include the new policy before the redirect to its edit
                        // page.
                        int policyId = DB.Policies_CreateOrUpdatePolicy(this.FeedId.Name, null, null, null).Value;
                        Privobex.ProGet.Policies.PolicyMan.InvalidateCache();
                        this.Context.Response.Redirect(BuildPageUrl(policyId));
                    }
                )
            );
        }

        this.MainContent.AddRange(
            new CuteInfoBox(
                new H2("Set Rule Scope"),
                new SimplePageControl(
                    new P("This feed is associated with multiple package policies, and rules from these policies will take priority according to the order specified below."),
                    new P("Choose the policy you'd like to modify this rule for.")
                ),
                "connect-proget.svg"
            ),
            list,
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(CreateSharedPolicyPage.BuildUrl(this.FeedId, this.Context.Request.Url.PathAndQuery), "New Shared Policy...")
                    {
                        Color = ButtonColor.Gray,
                        Solid = false
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}

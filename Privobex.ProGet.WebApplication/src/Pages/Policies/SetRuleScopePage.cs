/*
 * Modal picker for which of a feed's policies a rule edit applies to. Each policy of the feed
 * becomes a pick-list item that links to the rule editor named by the Page query value. Each item
 * is described as global, used only by this feed, or shared. When no policy bears the feed's name,
 * one more item creates that policy and redirects to its editor. A gray button opens the
 * shared-policy page, passing this page's path and query.
 */
using Privobex.ProGet.Policies.PolicyMan;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Data;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Policies;

[ModalPage]
[Privobex.Web.PageFree.CanonicalUrl("/policies/edit-policy/edit-scope")]
[SecuredTaskRequired(ProGetSecuredTask.ManagePermissions)]
internal sealed class SetRuleScopePage : ProGetSimplePage, IScopedByFeed
{
    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }
    [QueryStringArgument]
    public string? Page { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Any Page value other than these three page class names throws HttpArgumentException. Because
    /// every item's URL is built while the pick list is made, an invalid Page fails the whole
    /// render.
    /// </summary>
    private string BuildPageUrl(int policyId) => this.Page switch
    {
        nameof(EditVulnerabilityRulePage) => EditVulnerabilityRulePage.BuildUrl(policyId, this.FeedId),
        nameof(EditOtherRulesPage) => EditOtherRulesPage.BuildUrl(policyId, this.FeedId),
        nameof(EditLicenseRulePage) => EditLicenseRulePage.BuildUrl(policyId, this.FeedId),
        _ => throw new HttpArgumentException(nameof(this.Page), "Invalid Page")
    };

    public static string BuildUrl(string page, FeedId feedId) => HttpArgumentProvider.BuildUrl<SetRuleScopePage>(Arg("Page", page), Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        var policies = PolicyMan.GetFeedPolicies(this.FeedId);

        // IsGlobal is checked before IsFeed, so a policy matching both is described as used by all
        // feeds.
        var pickList = new PickList2(policies.Select(policy => new
        {
            policy,
            description = policy.IsGlobal()
              ? "Used by all feeds"
              : (policy.IsFeed() ? "Only used by this feed" : "Shared by multiple feeds")
        }).Select(a => new PickListItem2(
            BuildPageUrl(a.policy.Id),
            $"{a.policy.Name} Policy",
            a.description
        )));

        // Names match case-insensitively: for a feed "Libs", an existing policy "libs" means no
        // create item is offered.
        if (!policies.Any(p => string.Equals(p.Name, FeedId.Name, StringComparison.OrdinalIgnoreCase)))
        {
            pickList.Items.Add(
                new PickListItem2(
                    $"{FeedId.Name} Policy",
                    "Used only by this feed",
                    () =>
                    {
                        // Creates a policy named after the feed. newPolicyId!.Value throws if the
                        // call returns null.
                        var newPolicyId = DB.Policies_CreateOrUpdatePolicy(FeedId.Name, null, null, null);
                        // The cache is invalidated before the redirect, so later PolicyMan reads
                        // can see the new policy.
                        PolicyMan.InvalidateCache();
                        this.Context.Response.Redirect(BuildPageUrl(newPolicyId!.Value));
                    }
                )
            );
        }

        this.MainContent.Add(
            new CuteInfoBox(
                new H2("Set Rule Scope"),
                new SimplePageControl(
                    new P("This feed is associated with multiple package policies, and rules from these policies will take priority according to the order specified below."),
                    new P("Choose the policy you'd like to modify this rule for.")
                ),
                "connect-proget.svg"
            ),
            pickList,
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(
                        CreateSharedPolicyPage.BuildUrl(this.FeedId, this.Context.Request.Url.PathAndQuery),
                        "New Shared Policy..."
                    )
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

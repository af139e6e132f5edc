using Privobex.ProGet.Policies;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Policies;

/// <summary>
/// Lists every policy (global, feed and shared) in evaluation order, each linking to its edit page,
/// with the feeds and projects it applies to and how many rules and exceptions it holds.
/// </summary>
[PageTitle("Policies")]
[CanonicalUrl("/administration/policies")]
[SecuredTaskRequired(ProGetSecuredTask.ManagePolicies)]
internal sealed class ListPoliciesPage : ProGetSimplePage
{
    /// <summary>
    /// Links to the policy list page.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListPoliciesPage>();

    protected override void CreateChildControls()
    {
        var table = new AhTable(new AhTableHeaderRow("Policy", "Type", "Applies To", "Rules", "Exceptions"))
        {
            EmptyRowMessage = "No policies defined."
        };

        // Rows follow evaluation priority, and policies of equal priority are ordered by name.
        foreach (var policy in PolicyMan.AllPolicies.OrderBy(p => p.GetEvaluationPriority()).ThenBy(p => p.Name))
        {
            // A policy that is neither global nor feed is listed as Shared.
            var type = policy.IsGlobal() ? "Global" : policy.IsFeed() ? "Feed" : "Shared";
            var appliesTo = policy.IsGlobal()
                ? "all feeds and projects"
                : string.Join(", ", policy.Feeds.Select(f => f.Feed_Name).Concat(policy.ProjectIds.Select(id => "project #" + id)));

            table.AddRow(
                new AhTableRow(
                    new A(EditPolicyPage.BuildUrl(policy.Id), policy.Name),
                    type,
                    policy.IsFeed() ? policy.Name : appliesTo,
                    policy.LicenseRules.Count + policy.AssessmentTypeRules.Count,
                    policy.Exceptions.Count
                )
            );
        }

        this.MainContent.Add(
            new ActionButtonContainer(new ButtonLink(CreateSharedPolicyPage.BuildUrl(), "Create Shared Policy").ToModalLink()),
            table
        );
    }
}

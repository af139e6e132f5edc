/*
 * Base for the policy pages: it binds PolicyId from the query string and resolves it to a Policy
 * before the page is built.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.ProGet.Policies;
using Privobex.Web.HttpArgs;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Policies;

internal abstract class EditPolicyPageBase : Web.PageFree.ProGetSimplePage
{
    [QueryStringArgument]
    public int PolicyId { get; set; }

    protected PolicyMan.Policy Policy { [return: NotNull] get; private set; } = null!;

    protected override Task InitializeAsync()
    {
        // An unknown id throws an HttpArgumentException, so Policy is never left null.
        this.Policy = PolicyMan.AllPolicies.FirstOrDefault(p => p.Id == this.PolicyId)
            ?? throw new HttpArgumentException(nameof(this.PolicyId), "Policy not found");

        return base.InitializeAsync();
    }
}

/*
 * Shared base for the policy edit pages. It resolves Policy from the PolicyId query argument
 * during initialization, so derived pages can use it when building controls.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Policies;
using Privobex.Web;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Policies;

internal abstract class EditPolicyPageBase : ProGetSimplePage
{
    [QueryStringArgument]
    public int PolicyId { get; set; }

    protected PolicyMan.Policy Policy
    {
        [return: NotNull]
        get;
        private set;
    } = null!;

    protected override Task InitializeAsync()
    {
        // An id that matches no cached policy raises an argument error instead of leaving Policy
        // null.
        this.Policy = PolicyMan.AllPolicies.FirstOrDefault(p => p.Id == this.PolicyId)
            ?? throw new HttpArgumentException(nameof(PolicyId), "Policy not found");

        return base.InitializeAsync();
    }
}

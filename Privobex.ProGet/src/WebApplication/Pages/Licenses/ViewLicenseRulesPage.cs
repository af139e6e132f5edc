/*
 * Shows in a modal how every policy treats one license, given by id in the query string.
 * CreateChildControls lists all policies ordered by evaluation priority, then by name.
 * FormatPolicy renders each policy as a link to its edit page, opened in a new window, followed by
 * the rule that applies to this license. FormatRule turns that rule into a colored tag and can
 * append a default marker.
 */
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Policies;
using Privobex.Security;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using SlimForm = Privobex.Web.Controls.SlimFormField;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

using Web = Privobex.Web;

[PageTitle("View License Rules")]
[Privobex.Web.PageFree.CanonicalUrl("/licenses/view-licenses-rule")]
[Privobex.Web.PageFree.ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManageGlobalLicenseRules)]
internal sealed class ViewLicenseRulesPage(): ProGetSimplePage
{
    [QueryStringArgument]
    public int LicenseId { get; set; }

    public static string BuildUrl(int licenseId)
    {
        return HttpArgumentProvider.BuildUrl<ViewLicenseRulesPage>(Arg(nameof(LicenseId), licenseId));
    }

    /// <summary>
    /// Uses the policy's own rule for this license, else its unspecified-license rule, else
    /// Compliant; for example, a policy with neither shows Compliant. Only the global policy's rule
    /// is marked as the default.
    /// </summary>
    private Div FormatPolicy(PolicyMan.Policy p)
    {
        return new Div(
            new A(
                Policies.EditPolicyPage.BuildUrl(p.Id),
                $"[{p.Name}]")
            {
                Target= "_blank"
            },
            " - ",
            FormatRule(p.LicenseRules.FirstOrDefault(l => l.License.Id == this.LicenseId)?.Rule ?? p.OtherRules.UnspecifiedLicense ?? PolicyRule.Compliant, p.IsGlobal())
        );
    }

    protected override void CreateChildControls()
    {
        var license = LicenseMan.GetLicenseDefinition(this.LicenseId);
        var policies = PolicyMan.AllPolicies.Where(p => p.LicenseRules.Any(r => r.License.Id == this.LicenseId)).ToList();
        // Single throws unless exactly one policy is global.
        var globalPolicy = PolicyMan.AllPolicies.Single(p => p.IsGlobal());

        // Lists every policy, not just those with a rule for this license, so the fallback in
        // FormatPolicy decides the rule for the rest.
        this.MainContent.Add(
            new SlimForm("License:", license.ToString()),
            new SlimForm("Policy rules:", PolicyMan.AllPolicies.OrderBy(p => p.GetEvaluationPriority()).ThenBy(p => p.Name).Select(p => this.FormatPolicy(p))),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(EditLicenseDefinitionPage.BuildUrl(this.LicenseId), "Edit License Definition")
                    {
                        Color = ButtonColor.Purple
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
    internal static object FormatRule(PolicyRule rule, bool isDefault = false)
    {
        // Compliant maps to Success, Warn to Warning, Noncompliant to Error, and any other rule to
        // Plain.
        var tag = new Web.Controls.InfoBlock(PolicyRules.GetName(rule))
        {
            BlockType = rule switch
            {
                PolicyRule.Compliant => Web.Controls.InfoBlockType.Success,
                PolicyRule.Warn => Web.Controls.InfoBlockType.Warning,
                PolicyRule.Noncompliant => Web.Controls.InfoBlockType.Error,
                _ => Web.Controls.InfoBlockType.Plain
            },
            Solid = false
        };

        // When isDefault is true, ' (default)' is appended after the tag; otherwise an empty
        // string is.
        return new Span(tag, isDefault ? " (default)" : "");
    }
}

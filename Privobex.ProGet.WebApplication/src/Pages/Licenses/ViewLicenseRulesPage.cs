/*
 * Modal page that shows, for one license, the rule each policy applies to it, ordered by
 * evaluation priority and then by name. Each policy name opens its edit page in a new tab. A
 * button leads to editing the license definition. RenderRule is internal and static so it can draw
 * a rule badge outside this page too.
 */
using Privobex.Internals;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Policies;
using Privobex.ProGet.Web;
using Privobex.ProGet.WebApplication.Pages.Policies;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("View License Rules")]
[CanonicalUrl("/licenses/view-licenses-rule")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManageLicensing)]
internal sealed class ViewLicenseRulesPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int LicenseId { get; set; }

    public static string BuildUrl(int licenseId) => HttpArgumentProvider.BuildUrl<ViewLicenseRulesPage>(Arg(nameof(LicenseId), licenseId));

    protected override void CreateChildControls()
    {
        var definition = LicenseMan.GetLicenseDefinition(LicenseId);
        var allPolicies = PolicyMan.AllPolicies.Where(p => p.LicenseRules.Any(r => r.License.Id == LicenseId)).ToList();
        var globalPolicy = PolicyMan.AllPolicies.Single(p => p.IsGlobal());

        // For each policy, the rule comes from its own rule for this license. Without one it falls
        // back to the policy's unspecified-license default, or to the enum's default value when
        // that is unset. Only the global policy gets the "(default)" suffix.
        this.MainContent.Add(
            new SlimFormField("License:", definition.ToString()),
            new SlimFormField("Policy rules:",
                PolicyMan.AllPolicies
                    .OrderBy(p => p.GetEvaluationPriority())
                    .ThenBy(p => p.Name)
                    .Select(p => 
                        new Div(
                            new A(EditPolicyPage.BuildUrl(p.Id), $"[{p.Name}]") { Target = "_blank" }, 
                            " - ",
                            RenderRule(p.LicenseRules.FirstOrDefault(l => l.License.Id == LicenseId)?.Rule ?? p.OtherRules.UnspecifiedLicense.GetValueOrDefault(), p.IsGlobal())
                        )
                    )
            ),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(EditLicenseDefinitionPage.BuildUrl(LicenseId), "Edit License Definition") { Color = ButtonColor.Yellow }
                ),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Maps a rule to a non-solid badge named by PolicyRules.GetName. Allow maps to success,
    /// RequireApproval to warning and Block to error; any other value maps to information.
    /// </summary>
    internal static object RenderRule(PolicyRule rule, bool isDefault = false)
    {
        var widget = new InfoBlock(PolicyRules.GetName(rule))
        {
            BlockType = rule switch
            {
                PolicyRule.Allow => InfoBlockType.Success,
                PolicyRule.RequireApproval => InfoBlockType.Warning,
                PolicyRule.Block => InfoBlockType.Error,
                _ => InfoBlockType.Information
            },
            Solid = false
        };

        return new Span(widget, isDefault ? " (default)" : "");
    }
}

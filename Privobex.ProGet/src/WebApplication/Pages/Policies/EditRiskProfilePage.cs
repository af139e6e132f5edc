/*
 * Shows a modal form for the five risk-profile fields of a policy: network exposure, access
 * interface, and the impact of an outage, breach or tampering. Each dropdown starts from the
 * policy's current value, and an empty-string option stands for "unset". On Save, each selection
 * is parsed back into a nullable enum and compared with the old value. The new values are then
 * written onto the policy, the whole policy is persisted and the policy cache is cleared. If
 * anything changed, the user is sent to the reassessment page; otherwise the modal just closes.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Administration.Assessments;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Security.Scoring.RiskProfiling;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Policies;

/// <summary>
/// Only users allowed the ManagePolicies task can open this page; the size attributes set the
/// modal's minimum dimensions.
/// </summary>
[ModalPage(MinimumHeight = 450, MinimumWidth = 750)]
[CanonicalUrl("/policies/edit-policy/risk")]
[SecuredTaskRequired(ProGetSecuredTask.ManagePolicies)]
internal sealed class EditRiskProfilePage : EditPolicyPageBase, IScopedByFeed
{
    /// <summary>
    /// Optional; when a feed id is present, the form adds a "Scope" row that links to the
    /// rule-scope page and checks global-policy permission.
    /// </summary>
    [IdQueryStringArgument(IsOptional = true)]
    public FeedId? FeedId { get; set; }
    /// <summary>
    /// Exposes the same feed id through the interface's int? property.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Argument names use nameof so they match the PolicyId and FeedId properties that the
    /// query-string binding fills.
    /// </summary>
    public static string BuildUrl(int policyId, FeedId? feedId = null) => HttpArgumentProvider.BuildUrl<EditRiskProfilePage>(
        Arg(nameof(PolicyId), policyId),
        Arg(nameof(FeedId), feedId)
    );

    protected override void CreateChildControls()
    {
        // The first option's value is an empty string, which Save turns into null. A global policy
        // labels it with the default that applies, and any other policy labels it "Do not
        // specify".
        var ddlNetwork = new Select(
            new Option(this.Policy.IsGlobal() ? "Use default (Internal)" : "Do not specify", string.Empty),
            new Option(NetworkExposure.External.ToString()),
            new Option(NetworkExposure.Internal.ToString())
        )
        {
            // An unset field gives null here instead of an enum name.
            SelectedValue = this.Policy.RiskProfile.Network?.ToString()
        };
        // The "Web Browser" option keeps the enum name "WebBrowser" as its value, so Enum.TryParse
        // can read it back; the other options use their text as the value.
        var ddlAccess = new Select(
            new Option(this.Policy.IsGlobal() ? "Use default (Web Browser)" : "Do not specify", string.Empty),
            new Option("Web Browser", AccessInterface.WebBrowser.ToString()),
            new Option(AccessInterface.Unspecified.ToString())
        )
        {
            SelectedValue = this.Policy.RiskProfile.Access?.ToString()
        };
        // All three impact dropdowns list the same RiskLevel options in the same order:
        // Unacceptable, Disruptive, Tolerable.
        var ddlOutage = new Select(
            new Option(this.Policy.IsGlobal() ? "Use default (Disruptive)" : "Do not specify", string.Empty),
            new Option(RiskLevel.Unacceptable.ToString()),
            new Option(RiskLevel.Disruptive.ToString()),
            new Option(RiskLevel.Tolerable.ToString())
        )
        {
            SelectedValue = this.Policy.RiskProfile.Outage?.ToString()
        };
        var ddlBreach = new Select(
            new Option(this.Policy.IsGlobal() ? "Use default (Disruptive)" : "Do not specify", string.Empty),
            new Option(RiskLevel.Unacceptable.ToString()),
            new Option(RiskLevel.Disruptive.ToString()),
            new Option(RiskLevel.Tolerable.ToString())
        )
        {
            SelectedValue = this.Policy.RiskProfile.Breach?.ToString()
        };
        var ddlTamper = new Select(
            new Option(this.Policy.IsGlobal() ? "Use default (Disruptive)" : "Do not specify", string.Empty),
            new Option(RiskLevel.Unacceptable.ToString()),
            new Option(RiskLevel.Disruptive.ToString()),
            new Option(RiskLevel.Tolerable.ToString())
        )
        {
            SelectedValue = this.Policy.RiskProfile.Tamper?.ToString()
        };
        var save = new PostBackButtonLink("Save",
            () =>
            {
                // NullIf maps the empty "default" choice to null, and TryParse then fails, so the
                // field becomes null. For example, "" gives null, while "External" gives
                // NetworkExposure.External.
                NetworkExposure? network = Enum.TryParse(ddlNetwork.SelectedValue.NullIf(string.Empty), out NetworkExposure n) ? n : null;
                AccessInterface? access = Enum.TryParse(ddlAccess.SelectedValue.NullIf(string.Empty), out AccessInterface a) ? a : null;
                RiskLevel? outage = Enum.TryParse(ddlOutage.SelectedValue.NullIf(string.Empty), out RiskLevel o) ? o : null;
                RiskLevel? breach = Enum.TryParse(ddlBreach.SelectedValue.NullIf(string.Empty), out RiskLevel b) ? b : null;
                RiskLevel? tamper = Enum.TryParse(ddlTamper.SelectedValue.NullIf(string.Empty), out RiskLevel t) ? t : null;

                // This must run before the assignments below. Afterwards every comparison would be
                // equal and changed would always be false. With lifted nullable comparison, going
                // from null to a value or back also counts as a change.
                bool changed = (this.Policy.RiskProfile.Network != network) ||
                               (this.Policy.RiskProfile.Access != access) ||
                               (this.Policy.RiskProfile.Outage != outage) ||
                               (this.Policy.RiskProfile.Breach != breach) ||
                               (this.Policy.RiskProfile.Tamper != tamper);

                // The loaded Policy object is changed in place, so the serialization below uses
                // the new values.
                this.Policy.RiskProfile.Network = network;
                this.Policy.RiskProfile.Access = access;
                this.Policy.RiskProfile.Outage = outage;
                this.Policy.RiskProfile.Breach = breach;
                this.Policy.RiskProfile.Tamper = tamper;

                // A section with every field null is stored as null instead of XML. The other
                // rules are saved again unchanged, alongside the updated risk profile.
                DB.Policies_CreateOrUpdatePolicy(
                    this.Policy.Name,
                    this.Policy.PriorityOverrideCode,
                    this.Policy.OtherRules.AllNull ? null : this.Policy.OtherRules.SerializeToPersistedObjectXml(),
                    this.Policy.RiskProfile.AllNull ? null : this.Policy.RiskProfile.SerializeToPersistedObjectXml(),
                    this.Policy.Id
                );

                // Cleared after the database write, so later policy lookups read the saved
                // profile.
                PolicyMan.InvalidateCache();

                // Only a real change sends the user to the reassessment page; saving identical
                // values just closes the modal.
                if (changed)
                {
                    this.Context.Response.Redirect(ReassessVulnerabilitiesPage.BuildUrl(true));
                }
                else
                {
                    this.CloseModalWindow(true);
                }
            }
        );

        // The licensing notes show up according to edition: one for Free, edge-node or invalid
        // licenses, and another for editions that are neither Enterprise nor in that Free group.
        // The Scope row is added only when FeedId is set and is null otherwise.
        this.MainContent.Add(
            new CuteInfoBox(
                new H2("Edit Risk Profile"),
                new SimplePageControl
                {
                    new P("ProGet will apply the following risk profile to tailor Package Vulnerability Remediation Scale (PVRS) categorization."),
                    new P(new I("Note that ProGet Free edition will not consider a tailored risk profile when evaluating vulnerabilities. You may change the values, but they will have no effect and the default values will always be used.")) { Class = "note", Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid },
                    new P(new I("Note that ProGet Basic edition will only consider the global risk profile when evaluating vulnerabilities. You may change the values, but they will have no effect and the global values will always be used.")) { Class = "note", Visible = !LicensingInformation.IsEnterpriseEdition && !LicensingInformation.IsFreeEditionEdgeNodeOrInvalid }
                },
                "stop.svg"
            ),

            this.FeedId != null ?
                new SlimFormField(
                    "Scope:",
                    $"{Policy.Name} [",
                    new A(SetRuleScopePage.BuildUrl("EditRiskProfilePage", this.FeedId.Value), "change"),
                    "]",
                    new Div(
                        new SimpleServerValidator(() =>
                        {
                            // Validation fails for a global policy when the user lacks the
                            // global-scope management task. The message names the user, or
                            // "Anonymous" when no user info is available.
                            if (Policy.IsGlobal() && !UserContext.Current.CanPerformTask(ProGetSecuredTask.ManagePoliciesAtGlobalScope))
                            {
                                return (false, $"{UserContext.Current?.UserInfo?.Name ?? "Anonymous"} is not permitted to update Global policies.");
                            }
                            return true;
                        })
                        { Solid = false }
                    )
                ) : null,
            new SlimFormField("Network Exposure", ddlNetwork)
            {
                HelpText = NetworkExposureHelp("How are users acessing this application?")
            },
            new SlimFormField("Access Interface", ddlAccess)
            {
                HelpText = AccessInterfaceHelp("What is the primary type of application?")
            },
            new SlimFormField("Service Outage", ddlOutage)
            {
                Category = "Impact",
                HelpText = ImpactHelp("What would be the impact of a Service Outage?")
            },
            new SlimFormField("Data Breach", ddlBreach)
            {
                Category = "Impact",
                HelpText = ImpactHelp("What would be the impact of a Data Breach?")
            },
            new SlimFormField("Data Tampering", ddlTamper)
            {
                Category = "Impact",
                HelpText = ImpactHelp("What would be the impact of a Data Tampering?")
            },
            new ActionButtonContainer(
                save,
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// The dark-mode stylesheet is included after the base one, and only when dark mode is enabled.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/policies/editriskprofilepage.cs.css"));
        if (IsDarkModeEnabled)
        {
            this.IncludeClientResource(new StylesheetResource("/pages/policies/editriskprofilepage.cs.darkmode.css"));
        }
    }

    /// <summary>
    /// Each help builder renders its Div to an HTML string and wraps it in a LiteralHtml. The
    /// description is typed as object, so it can be plain text or a control.
    /// </summary>
    internal static LiteralHtml NetworkExposureHelp(object description) => new(new Div(
        description,
        new Ul(
            new Li(new B("External"), " - accessable from the public internet"),
            new Li(new B("Internal"), " - inaccessable from the public internet")
        )
    ).ToString(), false);

    /// <summary>
    /// The list items match the two access-interface options in the dropdown.
    /// </summary>
    internal static LiteralHtml AccessInterfaceHelp(object description) => new(new Div(
        description,
        new Ul(
            new Li(new B("Web Browser"), " - primarily web-based applications"),
            new Li(new B("Unspecified"), " - CLI, desktop, etc... applications")
        )
    ).ToString(), false);

    /// <summary>
    /// This one help block is shared by the outage, breach and tampering fields.
    /// </summary>
    internal static LiteralHtml ImpactHelp(object description) => new(new Div(
        description,
        new Ul(
            new Li(new B("Disruptive"), " - operations would be impacted"),
            new Li(new B("Unacceptable"), " - regulatory concerns"),
            new Li(new B("Tolerable"), " - no real impact")
        )
    ).ToString(), false);
}

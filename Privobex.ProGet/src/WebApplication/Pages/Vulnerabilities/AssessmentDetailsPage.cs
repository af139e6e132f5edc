/*
 * Shows a modal dialog with the assessment details of the vulnerability named by the PgvdId query
 * argument. CreateChildControls loads that vulnerability, picks a risk profile based on licensing,
 * and adds a details box with an Override button and a close button. BuildUrl uses the same
 * argument names as the query-string properties, so a URL it builds fills those properties when
 * the page loads.
 */
using Privobex.ProGet.Policies;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Security;
using Privobex.Diagnostics;
#nullable disable

namespace Privobex.ProGet.WebApplication.Pages.Vulnerabilities;

[ModalPage(MinimumWidth = 640, MinimumHeight = 400)]
[PageTitle("Vulnerability Assessment")]
[CanonicalUrl("/vulnerabilities/assessment")]
internal sealed class AssessmentDetailsPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Required argument; the other three may be left out of the URL and stay null.
    /// </summary>
    [QueryStringArgument]
    [System.Diagnostics.CodeAnalysis.NotNull]
    public string PgvdId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public int? AssessmentId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public int? PolicyId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public int? ProjectId { get; set; }

    /// <summary>
    /// The nameof calls keep the URL argument names in step with the properties, so renaming a
    /// property also changes the URLs.
    /// </summary>
    public static string BuildUrl(string pgvdId, int? assessmentId = null, int? policyId = null, int? projectId = null)
    {
        return HttpArgumentProvider.BuildUrl<AssessmentDetailsPage>(
            Arg(nameof(PgvdId), pgvdId),
            Arg(nameof(AssessmentId), assessmentId),
            Arg(nameof(PolicyId), policyId),
            Arg(nameof(ProjectId), projectId)
        );
    }

    protected override void CreateChildControls()
    {
        // Anonymous users get an empty dialog when the home page is hidden from them.
        if (ProGetConfig.Web.HideHomePageFromAnonymousUser && WebUserContext.IsAnonymous)
            return;

        // PgvdId is a required query argument, so it is not null here.
        var vuln = VulnerabilityMan.GetVulnerability(this.PgvdId);

        // Free, edge-node or invalid licenses get a default RiskProfile instead of one read from
        // policies.
        var riskProfile = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
            ? new RiskProfile()
            : !LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
            ? PolicyMan.GetRiskProfile()
            : (this.PolicyId is not null
                ? PolicyMan.AllPolicies.First(p => p.Id == this.PolicyId).RiskProfile
                : PolicyMan.GetRiskProfile(projectId: this.ProjectId));

        // The title uses the PgvdId stored on the loaded vulnerability, not the raw query value.
        this.Title = "Vulnerability Assessment for " + vuln.PgvdId;

        // The Override button passes all four arguments on to AssessmentVulnerabilityPage, so that
        // page gets the same assessment, policy and project context.
        this.MainContent.Add(
            new VulnerabilityAssessmentDetailsBox(vuln, riskProfile),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(AssessmentVulnerabilityPage.BuildUrl(this.PgvdId, this.AssessmentId, this.PolicyId, this.ProjectId), "Override...")
                ),
                new CloseModalButtonLink()
            )
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}

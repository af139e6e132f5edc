/*
 * Lets a user choose whether an assessment of one vulnerability applies globally, to a policy, or
 * to a project, then sends them on to the assessment editor. The page reads the vulnerability and
 * its assessments from the query string ids. It preselects three dropdowns from the assessment
 * being edited, and shows the policy or project dropdown only for the matching scope. On postback
 * it looks for an existing assessment with the chosen scope and redirects with that assessment's
 * id, or with none.
 */
using Privobex.ProGet.Data;
using Privobex.Web.PageFree;
using Privobex.ProGet.Web;
using Privobex.ProGet.Licensing;
using Privobex.Security;
using Privobex.Web.HttpArgs;
using Privobex.ProGet.Data.Tables;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls;
using Privobex.ProGet.Policies;

namespace Privobex.ProGet.WebApplication.Pages.Vulnerabilities;

[ModalPage(MinimumHeight = 400, MinimumWidth = 640)]
[PageTitle("Select Assessment Scope")]
[CanonicalUrl("/vulnerabilities/assess-pgvd/edit-scope")]
[SecuredTaskRequired(ProGetSecuredTask.AssessVulnerabilitys)]
internal sealed class SetAssessmentScopePage : ProGetSimplePage
{
    /// <summary>
    /// Required query-string value that keys both database lookups.
    /// </summary>
    [QueryStringArgument]
    public int PgvdVulnerabilityId { get; set; }
    /// <summary>
    /// Optional; when it matches no assessment of this vulnerability, the form starts on Global
    /// with empty policy and project choices.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? AssessmentId { get; set; }

    /// <summary>
    /// Produces the URL that fills both query-string properties; pass null for assessmentId to open
    /// the form without a current assessment.
    /// </summary>
    public static string BuildUrl(int pgvdVulnerabilityId, int? assessmentId = null)
    {
        return HttpArgumentProvider.BuildUrl<SetAssessmentScopePage>(Arg(nameof(PgvdVulnerabilityId), pgvdVulnerabilityId), Arg(nameof(AssessmentId), assessmentId));
    }

    protected override void CreateChildControls()
    {
        var vulnerability = DB.PgvdVulnerabilities_GetVulnerability(this.PgvdVulnerabilityId);
        var assessments = DB.PgvdAssessments_GetAssessments(this.PgvdVulnerabilityId);
        var assessment = assessments.FirstOrDefault(ass => ass.Assessment_Id == this.AssessmentId);

        var ddlScope = new Select2(new Option("Global", "G"), new Option("Policy", "R"), new Option("Project", "P"))
        {
            PlaceHolder = "select scope...",
            SelectedValue = (assessment is not null && assessment.Project_Id is null && assessment.Policy_Id is not null) ? "R" : (assessment?.Project_Id is not null) ? "P" : "G"
        };

        // The blank first entry lets the list start empty, which the validator below reports as
        // Required when scope is R.
        List<Option> policyOptions = [new Option(string.Empty, string.Empty)];
        policyOptions.AddRange(
            from p in PolicyMan.AllPolicies
            where !p.IsGlobal()
            select new Option(p.Name, p.Id.ToString())
        );

        var ddlPolicy = new Select2(policyOptions.ToArray())
        {
            PlaceHolder = "enter policy...",
            SelectedValue = assessment?.Policy_Id.ToString()
        };

        List<Option> projectOptions = [new Option(string.Empty, string.Empty)];
        projectOptions.AddRange(
            from p in DB.Projects_GetProjects()
            select new Option(p.Project_Name, p.Project_Id.ToString())
        );

        var ddlProject = new Select2(projectOptions.ToArray())
        {
            PlaceHolder = "enter project...",
            SelectedValue = assessment?.Project_Id.ToString()
        };

        // Only a warning; the form and its redirect still work the same in every edition.
        if (!LicensingInformation.IsEnterpriseEdition)
        {
            this.MainContent.Add(InfoBox.Warning("ProGet Basic Edition does not support scoped vulnerability assessments, which means the scope will always be Global, regardless of what you select here."));
        }

        this.MainContent.Add(
            InfoBox.Info(
                new P("This assessment can be overridden at the policy or project level."),
                new P("Choose global or the policy or project you'd like to assess this vulnerability for.")
            ),
            new SlimFormField("Scope", ddlScope),
            new Hideable(
                new SlimFormField("Policy:", 
                    ddlPolicy, 
                    new SimpleServerValidator(()=> ddlScope.SelectedValue == "R" && string.IsNullOrWhiteSpace(ddlPolicy.SelectedValue) ? new ValidationResults(false, "Required") : true) 
                    { 
                        Solid = false 
                    }
                )
            )
            {
                // The policy field is visible only while scope is R. Its validator fails only when
                // scope is R and no policy is picked, so a hidden blank field never blocks the
                // postback.
                Hideable.ShowIf(ddlScope, "R")
            },
            new Hideable(
                new SlimFormField("Project:", 
                    ddlProject, 
                    new SimpleServerValidator(() => ddlScope.SelectedValue == "P" && string.IsNullOrWhiteSpace(ddlProject.SelectedValue) ? new ValidationResults(false, "Required") : true) 
                    { 
                        Solid = false 
                    }
                )
            )
            {
                // Same pattern as the policy field, keyed on scope P.
                Hideable.ShowIf(ddlScope, "P")
            },
            new ActionButtonContainer(
                new PostBackButtonLink("Change Scope", () =>
                {
                    // Only the id for the chosen scope is kept, so a leftover value in the other
                    // hidden dropdown is ignored.
                    int? policyId = ddlScope.SelectedValue == "R" ? AH.ParseInt(ddlPolicy.SelectedValue) : null;
                    int? projectId = ddlScope.SelectedValue == "P" ? AH.ParseInt(ddlProject.SelectedValue) : null;
                    // The first match wins. For G that is an assessment with neither id. For R or
                    // P it is any assessment with that policy or project id.
                    var intentAssessment = assessments.FirstOrDefault(a =>
                        (ddlScope.SelectedValue == "G" && a.Policy_Id == null && a.Project_Id == null)
                        || (policyId != null && a.Policy_Id == policyId)
                        || (projectId != null && a.Project_Id == projectId)
                    );

                    // Passes the matched id, or null if there is none, together with the scope ids
                    // to the assessment page.
                    this.Context.Response.Redirect(AssessmentVulnerabilityPage.BuildUrl(vulnerability.PgvdId_Text, intentAssessment?.Assessment_Id, policyId, projectId));
                }),
                new CloseModalButtonLink()
            )
        );
    }
}

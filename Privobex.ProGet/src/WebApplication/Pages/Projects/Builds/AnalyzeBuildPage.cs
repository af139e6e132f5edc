/*
 * Reanalyzes one project build against policies on demand, in a modal. It resolves the build, its
 * project and its current pipeline stage, and uses that stage's configuration to preset the
 * issue-creation checkbox. Pressing Analyze either redirects to a detailed-log page with the
 * chosen options or runs the analyzer inline and then closes the modal.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Projects;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds;

[ModalPage]
[PageTitle("On-demand Analysis")]
[CanonicalUrl("/projects/builds/analyze")]
[SecuredTaskRequired(ProGetSecuredTask.ManageBuilds)]
internal sealed class AnalyzeBuildPage : ProjectBuildPageBase
{
    /// <summary>
    /// The value is sent as the page's ProjectBuildId argument.
    /// </summary>
    public static string BuildUrl(int projectReleaseId) => HttpArgumentProvider.BuildUrl<AnalyzeBuildPage>(Arg(nameof(ProjectBuildId), projectReleaseId));

    protected override void CreateChildControls()
    {
        // Fails the request with an exception instead of rendering a form for a build that does
        // not exist.
        if (this.Build.Value is null)
            throw new InvalidOperationException("Build not found");

        var project = DB.Projects_GetProject(this.Build.Value.Project_Id) ?? throw new InvalidOperationException("Project not found");

        // The stage match ignores case. If no stage matches, currentStage is null, so the issue
        // checkbox starts unchecked.
        var currentStage = BuildMan.GetStages().FirstOrDefault(s => s.ProjectBuildStage_Name.Equals(this.Build.Value.ProjectBuildStage_Name, StringComparison.OrdinalIgnoreCase));

        var chkCreateIssues = new AhCheckboxInput("Create/Update Issues for Packages") { Checked = currentStage?.Configuration?.CreateIssues == true };
        var chkDispatchNotifications = new AhCheckboxInput("Dispatch notifications when issues are detected");
        var chkDetailedLogs = new AhCheckboxInput("Display detail analysis logs");

        this.MainContent.Add(
            InfoBox.Info("Non-archived Builds in certain pipeline stages will be routinely analyzed for compliance against policies, but this page will reanalyze a single build while providing detailed logs about which rules are applied."),
            new SlimFormField(
                (LiteralHtml)"Debug options :",
                new Div(chkCreateIssues),
                new Hideable(new Div(chkDispatchNotifications)) { Hideable.ShowIfChecked(chkCreateIssues) },
                new Div(chkDetailedLogs)            
            ),
            new ActionButtonContainer(
                new PostBackButtonLink("Analyze", async () => {
                    // With detailed logs, this page does no analysis itself; the options travel in
                    // the URL to PerformBuildAnalysisPage.
                    if (chkDetailedLogs.Checked)
                    {
                        this.Context.Response.Redirect(PerformBuildAnalysisPage.BuildUrl(this.ProjectBuildId, chkDispatchNotifications.Checked, chkCreateIssues.Checked));
                    }
                    else
                    {
                        // The analyzer is disposed when the else block ends, after the awaited
                        // analysis finishes.
                        using var analyzer = new ProjectBuildAnalyzer();

                        await analyzer.AnalyzeAsync(this.ProjectBuildId, chkDispatchNotifications.Checked, chkCreateIssues.Checked, this.Context.CancellationToken);
                        // Reached only if the analysis completes; an exception or a cancelled
                        // request leaves the modal open.
                        this.CloseModalWindow(true);
                    }
                }),
                new CloseModalButtonLink()
            )
        );
    }
}

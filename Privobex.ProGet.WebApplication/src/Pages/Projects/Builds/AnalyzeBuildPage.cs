/*
 * Shows a modal form that reanalyzes one build, identified by the ProjectBuildId query argument,
 * against policies. When the form is built, the build and its project are loaded and the build's
 * pipeline stage is looked up to preset the issue-creation checkbox. On the Analyze postback, the
 * three checkbox values choose between two paths. With detailed logs ticked, the user is
 * redirected to PerformBuildAnalysisPage with the flags. Otherwise the analysis runs in this
 * request and the modal closes.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Projects;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Builds
{
    [ModalPage]
    [PageTitle("On-demand Analysis")]
    [CanonicalUrl("/projects/builds/analyze")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageBuilds)]
    internal sealed class AnalyzeBuildPage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int ProjectBuildId { get; set; }

        /// <summary>
        /// Puts the given value into the URL as the ProjectBuildId query argument that this page
        /// reads back.
        /// </summary>
        public static string BuildUrl(int projectReleaseId) => HttpArgumentProvider.BuildUrl<AnalyzeBuildPage>(Arg("ProjectBuildId", projectReleaseId));

        protected override void CreateChildControls()
        {
            // A missing build or project stops rendering with an exception rather than showing an
            // empty form.
            var build = DB.Projects_GetBuild(this.ProjectBuildId) ?? throw new InvalidOperationException("Build not found");
            var project = DB.Projects_GetProject(build.Project_Id) ?? throw new InvalidOperationException("Project not found");

            // Stage names are matched ignoring case; if no stage matches, stage is null and the
            // checkbox below starts unchecked.
            var stage = BuildMan.GetStages().FirstOrDefault(s => s.ProjectBuildStage_Name.Equals(build.ProjectBuildStage_Name, StringComparison.OrdinalIgnoreCase));

            var chkCreateIssues = new AhCheckboxInput("Create/Update Issues for Packages")
            {
                Checked = stage?.Configuration?.CreateIssues ?? false
            };
            var chkDispatchNotifications = new AhCheckboxInput("Dispatch notifications when issues are detected");
            var chkDetailedLogs = new AhCheckboxInput("Display detail analysis logs");

            var dispatchNotificationsHideable = new Hideable(
                new Div(
                    chkDispatchNotifications
                )
            );
            // The notifications option is only visible while issue creation is ticked. Its Checked
            // value is still passed on both paths below.
            dispatchNotificationsHideable.Add(
                Hideable.ShowIfChecked(chkCreateIssues)
            );

            this.MainContent.AhAdd(
                InfoBox.Info("Non-archived Builds in certain pipeline stages will be routinely analyzed for compliance against policies, but this page will reanalyze a single build while providing detailed logs about which rules are applied."),
                new SlimFormField(
                    (LiteralHtml)"Debug options :",
                    new Div(
                        chkCreateIssues
                    ),
                    dispatchNotificationsHideable,
                    new Div(
                        chkDetailedLogs
                    )
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Analyze",
                        async () =>
                        {
                            // Detailed logs are shown by a separate page, so this branch only
                            // redirects and does no analysis itself.
                            if (chkDetailedLogs.Checked)
                            {
                                this.Context.Response.Redirect(PerformBuildAnalysisPage.BuildUrl(this.ProjectBuildId, chkDispatchNotifications.Checked, chkCreateIssues.Checked));
                            }
                            else
                            {
                                // The analyzer is disposed when this else block ends, after the
                                // awaited analysis completes.
                                using var analyzer = new ProjectBuildAnalyzer();
                                // Uses the request's cancellation token, so an aborted request can
                                // cancel the analysis.
                                await analyzer.AnalyzeBuildAsync(this.ProjectBuildId, chkDispatchNotifications.Checked, chkCreateIssues.Checked, this.Context.CancellationToken);
                                this.CloseModalWindow();
                            }
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

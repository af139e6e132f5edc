/*
 * Offers a modal that runs an on-demand analysis of one release, named by the ProjectReleaseId
 * query-string argument. The Analyze button creates a ProjectReleaseAnalyzer and awaits
 * AnalyzeReleaseAsync with the release id and the state of the email checkbox. It then closes the
 * modal.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.ProGet.Projects;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases
{
    [ModalPage]
    [PageTitle("On-demand Analysis")]
    [CanonicalUrl("/projects/releases/analyze")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedPackages)]
    internal sealed class AnalyzeReleasePage : ProGetSimplePage
    {
        [QueryStringArgument]
        public int ProjectReleaseId { get; set; }

        public static string BuildUrl(int projectReleaseId) => HttpArgumentProvider.BuildUrl<AnalyzeReleasePage>(Arg(nameof(ProjectReleaseId), projectReleaseId));
        protected override void CreateChildControls()
        {
            // Its Checked state is read only when Analyze is clicked, and it is passed straight to
            // the analyzer as the notification flag.
            var chkSendEmail = new AhCheckboxInput("Send email notifications to project owner");

            AhControls.Add(MainContent,

                InfoBox.Info(
                    new P("This will scan all packages in the release for licenses, vulnerabilities, automatically update issues.")
                ),

                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Analyze",
                        async () =>
                        {
                            // Declared with using var, so the analyzer is disposed when the lambda
                            // ends, after the modal-close call has run.
                            using var analyzer = new ProjectReleaseAnalyzer();

                            await analyzer.AnalyzeReleaseAsync(ProjectReleaseId, chkSendEmail.Checked);
                            CloseModalWindow(true);
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

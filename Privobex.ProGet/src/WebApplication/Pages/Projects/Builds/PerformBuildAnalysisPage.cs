/*
 * Runs an on-demand analysis of one project build in a modal page and shows each logged message as
 * a colored line as it is raised. The page's two query-string flags and the build id are passed
 * straight to the analyzer. The nested control does the work inside an AjaxContentRenderer, whose
 * loading content is a progress block. Any exception ends up as a single red failure line after
 * the messages already shown.
 */
using Privobex.Diagnostics;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Policies;
using Privobex.ProGet.Projects;
using Privobex.ProGet.WebApplication.Pages.Projects;
using Privobex.ProGet.WebApplication.Security;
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
[CanonicalUrl("/projects/builds/analyze/work")]
[SecuredTaskRequired(ProGetSecuredTask.BuildEdit)]
internal sealed class PerformBuildAnalysisPage : ProjectBuildPageBase
{
    /// <summary>
    /// Bound from the query string and passed unchanged as an AnalyzeAsync argument, as is
    /// CreateIssues.
    /// </summary>
    [QueryStringArgument]
    public bool DispatchNotifications { get; set; }
    [QueryStringArgument]
    public bool CreateIssues { get; set; }

    /// <summary>
    /// Each argument name comes from nameof, so the URL keys stay the same as the query-string
    /// property names that bind them.
    /// </summary>
    public static string BuildUrl(int projectBuildId, bool dispatchNotifications, bool createIssues) => HttpArgumentProvider.BuildUrl<PerformBuildAnalysisPage>(
        Arg(nameof(ProjectBuildId), projectBuildId),
        Arg(nameof(DispatchNotifications), dispatchNotifications),
        Arg(nameof(CreateIssues), createIssues)
    );

    protected override void CreateChildControls()
    {
        // The monospace wrapper holds the log lines, and the only action offered is closing the
        // modal.
        this.MainContent.AhAdd(
            new Div(new AjaxContentRenderer(new DetailedBuildAnal(this))
            {
                LoadingContent = new InfoBlock("Analyzing Package...") { BlockType = InfoBlockType.Progress, Solid = false },
            })
            {
                Style = "font-family: Menlo, Monaco, Consolas, \"Liberation Mono\", \"Courier New\", monospace; font-size:12px;"
            },
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Holds the owning page only to read its build id, flags and request cancellation token.
    /// </summary>
    private sealed class DetailedBuildAnal(PerformBuildAnalysisPage page) : SimplePageControl
    {
        private PerformBuildAnalysisPage Page { get; } = page;

        protected override async Task InitializeAsync()
        {
            // Both caches are cleared on every run, before the analyzer is constructed.
            LicenseMan.InvalidateCache();
            PolicyMan.InvalidateCache();

            // The analyzer is disposed when the method returns, which happens only after the
            // try/catch has finished.
            using var analyzer = new ProjectBuildAnalyzer(false);
            // Attached before AnalyzeAsync so every message is captured; each one appends a Div to
            // this control, in logged order.
            analyzer.MessageLogged += (_, message) =>
            {
                // Debug is grey, Warning orange and Error red; any other level falls through to
                // black.
                var color = message.Level switch
                {
                    MessageLevel.Debug => Color.LightGrey,
                    MessageLevel.Warning => Color.LightOrange,
                    MessageLevel.Error => Color.LightRed,
                    _ => Color.Black
                };

                this.Controls.Add(new Div(message.Message) { Style = $"color:{color}" });
            };

            // If the analysis throws, including a throw caused by the request's cancellation
            // token, the earlier lines stay and a red "Failure:" line is added after them.
            try
            {
                await analyzer.AnalyzeAsync(this.Page.ProjectBuildId, this.Page.DispatchNotifications, this.Page.CreateIssues, this.Page.Context.CancellationToken);
            }
            catch (Exception ex)
            {
                this.Controls.Add(new Div("Failure: " + ex.Message) { Style = $"color:{Color.LightRed}" });
            }
        }
    }
}

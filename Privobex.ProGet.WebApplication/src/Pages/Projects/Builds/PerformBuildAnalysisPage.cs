/*
 * Runs an on-demand analysis of one project build inside a modal and streams the analyzer's log
 * into the page as colored lines. The page reads the build ID and two flags from the query string.
 * The nested control passes them, with the request's cancellation token, to ProjectBuildAnalyzer
 * during its asynchronous initialization. Each logged message becomes its own Div, in the order
 * the analyzer raises them. Any exception ends the list with a red failure line rather than
 * escaping the page.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Policies;
using Privobex.ProGet.Projects;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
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
[SecuredTaskRequired(ProGetSecuredTask.ProjectsBuildsWrite)]
internal sealed class PerformBuildAnalysisPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int ProjectBuildId { get; set; }

    [QueryStringArgument]
    public bool DispatchNotifications { get; set; }

    [QueryStringArgument]
    public bool CreateIssues { get; set; }

    /// <summary>
    /// Produces the link that opens this page; the argument names match the query-string
    /// properties, so both flags round-trip exactly as given.
    /// </summary>
    public static string BuildUrl(int projectBuildId, bool dispatchNotifications, bool createIssues) => HttpArgumentProvider.BuildUrl<PerformBuildAnalysisPage>(
        Arg(nameof(ProjectBuildId), projectBuildId),
        Arg(nameof(DispatchNotifications), dispatchNotifications),
        Arg(nameof(CreateIssues), createIssues)
    );

    protected override void CreateChildControls()
    {
        this.MainContent
            .AhAdd(
                new Div(
                    new AjaxContentRenderer(new DetailedBuildAnal(this))
                    {
                        LoadingContent = new InfoBlock("Analyzing Package...")
                        {
                            BlockType = InfoBlockType.Working,
                            Solid = false
                        }
                    }
                )
                {
                    // logging font
                    Style = "font-family: Menlo, Monaco, Consolas, \"Liberation Mono\", \"Courier New\", monospace; font-size:12px;"
                },
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
    }

    private sealed class DetailedBuildAnal(PerformBuildAnalysisPage page) : SimplePageControl
    {
        private PerformBuildAnalysisPage Page { get; } = page;

        protected override async Task InitializeAsync()
        {
            // Both caches are invalidated before the analyzer is created, so the invalidation is
            // finished before any analysis step starts.
            LicenseMan.InvalidateCache();
            PolicyMan.InvalidateCache();

            using var analyzer = new ProjectBuildAnalyzer();
            // The handler must be attached before AnalyzeBuildAsync is awaited, or messages logged
            // during the run would not reach the page.
            analyzer.MessageLogged += (_, message) =>
            {
                // Debug maps to light grey, Warning to light orange and Error to light red; every
                // other level, for example an informational message, stays black.
                var color = message.Level switch
                {
                    MessageLevel.Debug => Color.LightGrey,
                    MessageLevel.Warning => Color.LightOrange,
                    MessageLevel.Error => Color.LightRed,
                    _ => Color.Black
                };

                this.Controls.Add(
                    new Div(message.Message)
                    {
                        Style = $"color:{color}"
                    }
                );
            };

            try
            {
                await analyzer.AnalyzeBuildAsync(
                    this.Page.ProjectBuildId,
                    this.Page.DispatchNotifications,
                    this.Page.CreateIssues,
                    this.Page.Context.CancellationToken
                );
            }
            catch (Exception ex)
            {
                // Messages logged before the failure are already in Controls, so this line appears
                // after them; the using declaration still disposes the analyzer when the method
                // exits.
                this.Controls.Add(
                    new Div($"Failure: {ex.Message}")
                    {
                        Style = $"color:{Color.LightRed}"
                    }
                );
            }
        }
    }
}

/*
 * Renders a live progress view for one execution and serves the two AJAX endpoints its client
 * script uses. CreateChildControlsAsync first checks the execution and sends pending executions
 * that start well in the future to the details page. Otherwise it gives a Knockout container the
 * execution ID plus URLs for polling, details, cancelling and redirecting. The script then polls
 * GetProgress, passing back the entry sequence it last received, and LogEntryJsonObject turns each
 * log entry into a text and CSS class pair. CancelExecution marks the execution cancelled and
 * redirects back to this page.
 */
using System.Collections.Immutable;
using System.Runtime.Caching;
using Privobex.ProGet.Executions;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Executions;

[CanonicalUrl("/executions/execution-in-progress")]
internal sealed class ExecutionInProgressPage : ExecutionPageBase
{
    [QueryStringArgument(IsOptional = true)]
    public string RedirectUrl { get; set; }
    /// <summary>
    /// Builds this page's URL with ExecutionId and, when given, RedirectUrl as query-string
    /// arguments; RedirectUrl is later passed unchanged to the client script.
    /// </summary>
    public static string BuildUrl(int executionId, string redirectUrl = null) => HttpArgumentProvider.BuildUrl<ExecutionInProgressPage>(Arg(nameof(ExecutionId), executionId), Arg(nameof(RedirectUrl), redirectUrl));

    protected override async Task CreateChildControlsAsync()
    {
        this.Title = "Execution #" + this.ExecutionId;

        // ExecutionInfo comes from the base class's lazy lookup, and a null result means no row
        // matched the ID, so a 404 is raised before any controls are built.
        if (this.ExecutionInfo is null)
            throw new HttpException(404, $"Execution ID #{this.ExecutionId} was not found.");

        bool showDebug = this.Context.Request.Cookies["ShowLiveDebug"] is null or { Value: "Y" };

        // A pending execution that starts more than ten seconds from now has no progress to show,
        // so the user is sent to the details page; e.g. a start 30 seconds ahead gives 30s > 10s
        // and redirects, while one 5 seconds ahead stays here.
        if (this.ExecutionInfo.ExecutionRunState_Code == "P" && (this.ExecutionInfo.Start_Date - DateTime.UtcNow) > TimeSpan.FromSeconds(10))
        {
            this.Context.Response.Redirect(ExecutionDetailsPage.BuildUrl(this.ExecutionInfo.Execution_Id));
            return;
        }

        // The error box is only visible when the service messenger reports Stopped, and a null
        // status leaves it hidden. Only users allowed to manage administration get a real link.
        // CancelUrl is empty once the execution has a cancel date, so the client gets no cancel
        // target for an already cancelled execution.
        this.MainContent.Add(
            new Banner(
                new BannerSection(
                    new Breadcrumb
                    {
                        { "Executions", ExecutionsListPage.BuildUrl() }
                    },
                    new H1(this.Title)
                )
            ),
            new ContentContainer(
                new InfoBox(InfoBoxType.Error, new Div("No executions can occur when the ProGet service is not running. Visit the ", UserContext.Current.CanPerformTask(new ScopedTask(ProGetSecuredTask.ManageAdministration, null, null)) ? new A(AdministrationOverviewPage.BuildUrl(), "administration section") : new Span("administration section"), " to start the service.", new P("Refresh this page to hide this message once the service is started."))) { Visible = (await ProGetServiceMessenger.GetStatusAsync())?.Status == ExtendedServiceStatus.Stopped },
                new KnockoutContainer(this)
                {
                    EntryPoint = "ExecutionInProgressPage.Init",
                    InputArguments = new KnockoutContainerInput
                    {
                        ExecutionId = this.ExecutionId,
                        UpdateUrl = Ajax.GetUrl(new Func<int, int, bool, Task<object>>(GetProgress)),
                        DetailsUrl = ExecutionDetailsPage.BuildUrl(this.ExecutionId),
                        CancelUrl = this.ExecutionInfo.CanceledOn_Date == null ? Ajax.GetUrl(CancelExecution) + "?executionId=" + this.ExecutionId : string.Empty,
                        RedirectUrl = this.RedirectUrl,
                    }
                }
            )
        );
    }

    [AjaxMethod]
    [ForceManualTaskValidation]
    internal static async Task CancelExecution(AhHttpContext context)
    {
        // int.Parse throws when the executionId query value is missing or not a number, so nothing
        // is cancelled in that case.
        int executionId = int.Parse(context.Request.QueryString["executionId"]);
        await DB.Executions_CancelExecutionAsync(executionId);

        // Redirects to this page for the same execution so it reloads with the cancel date set.
        context.Response.Redirect(BuildUrl(executionId));
    }

    [AjaxMethod]
    [WriteExceptionsAsText]
    [ForceManualTaskValidation]
    private static async Task<object> GetProgress(int executionId, int minimumEntrySeq, bool showDebug)
    {
        var execution = await DB.Executions_GetExecutionAsync(executionId);

        // minimumEntrySeq is the cursor from the previous poll; the status's NextMinimumEntrySeq
        // is returned below as nextMinimumEntrySeq for the client to send on its next call.
        var status = await ExecutionStatus.GetStatusAsync(executionId, minimumEntrySeq, showDebug).ConfigureAwait(false);

        // A running execution has no End_Date, so the current time is used; e.g. a start at
        // 10:00:00 with the time now 10:01:30 gives runTime 00:01:30.
        var end = execution.End_Date ?? DateTime.UtcNow;
        var time = end - execution.Start_Date;

        return new
        {
            operation = status.CurrentOperation,
            executionStatus = execution.ExecutionStatus_Code,
            executionRun = execution.ExecutionRunState_Code,
            canCancel = execution.CanceledOn_Date == null,
            started = WUtil.FormatUtcDateTime(execution.Start_Date, DateTimeFormat.Full),
            runTime = time.ToString("hh\\:mm\\:ss"),
            runTimeRelative = (string)null,
            percentComplete = status.PercentComplete,
            newEntries = status.Log.Select(e => new LogEntryJsonObject(e)),
            serviceError = status.ServiceError,
            nextMinimumEntrySeq = status.NextMinimumEntrySeq,
            siteName = PrivobexLib.ApplicationName
        };
    }

    private sealed class LogEntryJsonObject(ExecutionLogEntry entry)
    {
        public string text { get; } = entry.Message;
        /// <summary>
        /// Buckets by the ordering of MessageLevel values: below Information is debug, below
        /// Warning is info, below Error is warning, and Error or higher is error.
        /// </summary>
        public string @class { get; } = entry.Level switch {
            < MessageLevel.Information => "debug",
            < MessageLevel.Warning => "info",
            < MessageLevel.Error => "warning",
            _ => "error"
        };
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/executions/executioninprogresspage.cs.css"));
        this.IncludeClientResource(new JavascriptResource("/pages/executions/executioninprogresspage.cs.js"));
        // The dark mode stylesheet is included after the base stylesheet, so its rules come later.
        if (this.IsDarkModeEnabled)
        {
            this.IncludeClientResource(new StylesheetResource("/pages/executions/executioninprogresspage.cs.darkmode.css"));
        }
    }

    /// <summary>
    /// Holds the values handed to the client entry point ExecutionInProgressPage.Init.
    /// </summary>
    public sealed class KnockoutContainerInput
    {
        public int ExecutionId { get; set; }
        public string UpdateUrl { get; set; }
        public string DetailsUrl { get; set; }
        public string CancelUrl { get; set; }
        public string RedirectUrl { get; set; }
    }
}

/*
 * Renders a live progress page for one execution and serves the two Ajax endpoints its client
 * script is given. CreateChildControlsAsync answers 404 for an unknown execution and sends a
 * pending execution whose start is more than 10 seconds off to the details page. Otherwise it
 * builds a banner, a service-stopped warning and a Knockout container whose input carries the URLs
 * of GetProgress and CancelExecution. GetProgress returns a status snapshot plus
 * nextMinimumEntrySeq for the next request, and CancelExecution checks privileges itself, cancels,
 * then redirects back here.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Executions;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.ProGet.WebApplication;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Executions;

[CanonicalUrl("/executions/execution-in-progress")]
internal sealed class ExecutionInProgressPage : ExecutionPageBase
{
    [QueryStringArgument(IsOptional = true)]
    public string? RedirectUrl { get; set; }

    /// <summary>
    /// A null redirectUrl is allowed because the argument is optional; it ends up in the client
    /// input as RedirectUrl.
    /// </summary>
    public static string BuildUrl(int executionId, string? redirectUrl = null)
    {
        return HttpArgumentProvider.BuildUrl<ExecutionInProgressPage>(
            Arg("ExecutionId", executionId),
            Arg("RedirectUrl", redirectUrl)
        );
    }

    protected override async Task CreateChildControlsAsync()
    {
        this.Title = "Execution #" + this.ExecutionId;

        // ExecutionInfo is loaded lazily by the base class from ExecutionId, so null here means no
        // execution has that id.
        if (this.ExecutionInfo == null)
            throw new HttpException(404, $"Execution ID #{this.ExecutionId} was not found.");

        bool showDebug = this.Context.Request.Cookies["ShowLiveDebug"] == null || this.Context.Request.Cookies["ShowLiveDebug"].Value == "Y";

        if (this.ExecutionInfo.ExecutionRunState_Code == "P")
        {
            // if an execution's start is more than 10 seconds from now, redirect to the details page
            var timeToStart = this.ExecutionInfo.Start_Date.Subtract(DateTime.UtcNow);
            // Duration() is the absolute value, so a pending start far in the past also redirects:
            // a start 30 seconds ago gives timeToStart of -30s, Duration 30s, which is over 10s.
            if (timeToStart.Duration() > TimeSpan.FromSeconds(10))
            {
                this.Context.Response.Redirect(ExecutionDetailsPage.BuildUrl(this.ExecutionInfo.Execution_Id));
                // Returning stops the controls from being built after the redirect is issued.
                return;
            }
        }

        var container = MainContent;
        var breadcrumb = new Breadcrumb();
        breadcrumb.Add("Executions", ExecutionsListPage.BuildUrl());
        var banner = new Banner(new BannerSection(breadcrumb, new H1(this.Title)));

        var viewAdministration = new ScopedTask(ProGetSecuredTask.ViewAdministration, null, null);
        // This check only decides whether the warning's "administration section" text is a link or
        // a plain span.
        bool canViewAdministration = UserContext.Current.CanPerformTask(ref viewAdministration);

        var serviceWarning = new InfoBox(InfoBoxType.Warning, new Div("No executions can occur when the ProGet service is not running. Visit the ", !canViewAdministration ? new Span("administration section") : (object)new A(AdministrationOverviewPage.BuildUrl(), "administration section"), " to start the service.", new P("Refresh this page to hide this message once the service is started.")));

        var serviceInfo = await ProGetServiceMessenger.GetStatusAsync();
        // A null status reply compares unequal to Stopped, so the warning stays hidden when no
        // status comes back.
        serviceWarning.Visible = serviceInfo?.Status == ExtendedServiceStatus.Stopped;

        // CancelUrl is empty once the execution has a cancel date; otherwise it is the
        // CancelExecution endpoint with executionId appended as a query string.
        AhControls.Add(
            container,
            banner,
            new ContentContainer(
                serviceWarning,
                new KnockoutContainer(this)
                {
                    EntryPoint = "ExecutionInProgressPage.Init",
                    InputArguments = new KnockoutContainerInput
                    {
                        ExecutionId = this.ExecutionId,
                        UpdateUrl = Ajax.GetUrl(GetProgress),
                        DetailsUrl = ExecutionDetailsPage.BuildUrl(this.ExecutionId),
                        CancelUrl = this.ExecutionInfo.CanceledOn_Date != null
                            ? string.Empty
                            : Ajax.GetUrl(CancelExecution) + "?executionId=" + this.ExecutionId,
                        RedirectUrl = this.RedirectUrl
                    }
                }
            )
        );
    }

    /// <summary>
    /// Privileges are checked inside the method, using the same rule as ValidatePrivileges in the
    /// base class.
    /// </summary>
    [AjaxMethod]
    [ForceManualTaskValidation]
    internal static async Task CancelExecution(AhHttpContext context)
    {
        // int.Parse throws when executionId is missing or not numeric, before any database call.
        var executionId = int.Parse(context.Request.QueryString["executionId"]);
        // An unknown execution yields a null feed id, so ViewAdministration is required.
        var feedId = (await DB.Executions_GetExecutionAsync(executionId))?.Feed_Id;
        WebUserContext.ValidatePrivileges(feedId is not null ? ProGetSecuredTask.DeployPackage_UserFeed : ProGetSecuredTask.ViewAdministration, feedId);
        await DB.Executions_CancelExecutionAsync(executionId);
        // The redirect goes back to this page for the same execution without any RedirectUrl.
        context.Response.Redirect(ExecutionInProgressPage.BuildUrl(executionId));
    }

    [AjaxMethod]
    [ForceManualTaskValidation]
    [WriteExceptionsAsText]
    private static async Task<object> GetProgress(int executionId, int minimumEntrySeq, bool showDebug)
    {
        var execution = await DB.Executions_GetExecutionAsync(executionId);
        var status = await ExecutionStatus.GetStatusAsync(executionId, minimumEntrySeq, showDebug).ConfigureAwait(false);
        // With no End_Date the run time counts up to now: a start at 12:00:00 polled at 12:01:05
        // gives "00:01:05".
        var endTime = execution.End_Date ?? DateTime.UtcNow;
        var runTime = endTime - execution.Start_Date;

        return new
        {
            currentoperation = status.CurrentOperation,
            executionStatus = execution.ExecutionStatus_Code,
            executionRunState = execution.ExecutionRunState_Code,
            canceled = execution.CanceledOn_Date != null,
            startTime = WUtil.FormatUtcDateTime(execution.Start_Date, DateTimeFormat.Full),
            runTime = runTime.ToString(@"hh\:mm\:ss"),
            endTime = (string?)null,
            percentComplete = status.PercentComplete,
            log = status.Log.Select(e => new LogEntryJsonObject(e)),
            serviceError = status.ServiceError,
            nextMinimumEntrySeq = status.NextMinimumEntrySeq,
            appName = PrivobexLib.ApplicationName
        };
    }

    /// <summary>
    /// The lowercase property names become the JSON keys text and class.
    /// </summary>
    private sealed class LogEntryJsonObject
    {
        public LogEntryJsonObject(ExecutionLogEntry entry)
        {
            this.text = entry.Message;
            // Levels map by thresholds: below Information is debug, below Warning is info, below
            // Error is warning, and the rest is error.
            this.@class = entry.Level < MessageLevel.Information ? "debug" : entry.Level < MessageLevel.Warning ? "info" : entry.Level < MessageLevel.Error ? "warning" : "error";
        }

        public string text { get; }
        public string @class { get; }
    }

    /// <summary>
    /// These values are handed to the client entry point ExecutionInProgressPage.Init.
    /// </summary>
    public sealed class KnockoutContainerInput
    {
        public int ExecutionId { get; set; }
        public string? UpdateUrl { get; set; }
        public string? DetailsUrl { get; set; }
        public string? CancelUrl { get; set; }
        public string? RedirectUrl { get; set; }
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/executions/executioninprogresspage.cs.css"));
        this.IncludeClientResource(new JavascriptResource("/pages/executions/executioninprogresspage.cs.js"));
        // The dark-mode stylesheet is added only when dark mode is on, after the base stylesheet
        // and script.
        if (IsDarkModeEnabled)
        {
            this.IncludeClientResource(new StylesheetResource("/pages/executions/executioninprogresspage.cs.darkmode.css"));
        }
    }
}

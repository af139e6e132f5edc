/*
 * Builds an administration page that shows the background service's state, its live output and its
 * task runners, and lets an administrator restart the service or start a task runner at once. On
 * render, CreateChildControls opens a message subscription and passes its id, inside the status
 * URL, to the client script entry point along with the restart URL, service name and startup time.
 * The script then calls GetServiceStatus, which reads that subscription's messages and merges them
 * with the service status and each runner's schedule and subtasks into one anonymous object.
 * RestartWebApp and RunExecuter are the other Ajax endpoints, and all three require the same
 * instance-management task as the page.
 */
using System.Collections.Concurrent;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Diagnostics;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs;
using Privobex.ProGet.WebApplication.Resources;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration;

[PageTitle("Service Status")]
[AlternateUrl("/administration/service", RedirectType = RedirectType.Permanent)]
[CanonicalUrl("/administration/service-status")]
[SecuredTaskRequired(ProGetSecuredTask.ManageInstance)]
internal sealed class ServiceMonitorPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgs.HttpArgumentProvider.BuildUrl<ServiceMonitorPage>();

    protected override void CreateChildControls()
    {
        // A new subscription is made on each render; its id reaches the client only through the
        // status URL built below, and GetServiceStatus parses it back, so the client must send it
        // unchanged.
        var sessionId = SubscriptionMessenger.CreateSubscription();



        // Starts empty on the server and sits in the single row of the Local Service Output table.
        var divLiveOutput = new Div { Class = "live-output" };

        ClusterNodes2? primaryNode = null;
        // Outside high-availability mode, or when no node is both live and primary, primaryNode
        // stays null and the cluster info box below is hidden.
        if (ProGetConfig.Service.HighAvailabilityMode)
        {
            primaryNode = DB.ClusterNodes_GetNodes("S").FirstOrDefault(n => (bool)n.Live_Indicator && n.Primary_Indicator);
        }


        // The knockout container's InputArguments tuple order (status URL with session id, restart
        // URL, service name, startup time) is what the BmServiceMonitorPage entry point receives.
        this.MainContent.Add(
            new SimpleAdministrationBanner(
                this.Title
            ),
            new ContentContainer(
                InfoBox.Info(
                    new P(
                        "The ProGet service performs a variety of background tasks such as health checks, replication, vulnerability scanning, and package cleanup. ",
                        "This page shows the service status, service output, and lists the task runners that are currently defined in the system. See the ",
                        PrivobexDocsLink.ServiceAdministration("ProGet service documentation"),
                        " to learn more."
                    ),
                    new P(
                        "Some of these background tasks can be configured and monitored in more detail on the ",
                        new A(ScheduledJobsOverviewPage.BuildUrl(), "scheduled jobs"),
                        " page."
                    )
                ),
                new InfoBox(
                        InfoBoxType.Info,
                        new P("ProGet is running as a cluster. Most of these tasks will be run by the primary node, which is currently " + primaryNode?.Node_Name + ".")
                    )
                {
                    Visible = primaryNode != null,
                },
                new KnockoutContainer(this)
                {
                    EntryPoint = "BmServiceMonitorPage",
                    AdditionalDependencies = { ClientResources.RestartMan_js },
                    InputArguments = (Ajax.GetUrl(GetServiceStatus) + "?sessionId=" + sessionId, Ajax.GetUrl(RestartWebApp), ProGetServiceMessenger.ServiceName, HealthHandler.StartupTime)
                },
                new TitledContainer(
                    new TitledContainerHeading(
                        "Local Service Output",
                        new ActionHyperLink(
                            ActionHandlerDirective.Create(RestartWebApp),
                            "Restart Service"
                        )
                    ),
                    new StyledTable(
                        new StyledTableRow(divLiveOutput)
                    )
                )
            )
        );
    }

    /// <summary>
    /// Serves both the Restart Service link in the output heading and the restart URL handed to the
    /// client script.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ManageInstance)]
    private static void RestartWebApp() => RestartMan.RestartProcess();

    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ManageInstance)]
    private static async Task<object> GetServiceStatus(string sessionId)
    {
        // Guid.Parse throws FormatException on a malformed sessionId; a null message list is
        // turned into an empty one further down.
        var messages = SubscriptionMessenger.GetMessages(Guid.Parse(sessionId));
        var info = await ProGetServiceMessenger.GetStatusAsync();
        var exec = await ProGetServiceMessenger.GetExecuterStatusAsync();

        // restarting and restartPending are always false here.
        return new
        {
            processState = info.Status.ToString(),
            processError = info.ErrorText,
            restarting = false,
            restartPending = false,
            executers = exec.Select(
                e => new
                {
                    name = e.TaskRunnerName,
                    lastStartTime = WUtil.FormatUtcDateTime(e.LastRunTime?.UtcDateTime) ?? "never",
                    nextStartTime = WUtil.FormatUtcDateTime(e.NextRunTime?.UtcDateTime) ?? "never",
                    runExecuterNowLink = Ajax.GetUrl(RunExecuter) + "?name=" + Uri.EscapeDataString(e.TaskRunnerName),
                    subtasks = e.Subtasks.Select(
                        t => new
                        {
                            id = t.Id,
                            started = WUtil.FormatUtcDateTime(t.StartTime.UtcDateTime),
                            elapsedText = GetTimeSpanText(DateTimeOffset.Now - t.StartTime),
                            description = t.Description
                        }
                    )
                }
            ),
            logMessages = (messages ?? []).Select(
                m => new
                {
                    level = m.Level switch
                    {
                        MessageLevel.Debug => "debug",
                        MessageLevel.Information => "info",
                        MessageLevel.Warning => "warning",
                        MessageLevel.Error => "error",
                        _ => string.Empty
                    },
                    message = m.Message
                }
            )
        };
    }
    
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ManageInstance)]
    private static void RunExecuter(AhHttpContext context)
    {
        // A missing or empty name does nothing, so no runner is started.
        var name = context.Request.QueryString["name"];
        if (!string.IsNullOrEmpty(name))
        {
            ProGetServiceMessenger.RunExecuter(name);
        }
    }

    /// <summary>
    /// For 125.5 seconds: Floor(125.5 / 60) = 2 and 125.5 % 60 = 5.5, giving "2min 5.50s".
    /// </summary>
    private static string GetTimeSpanText(TimeSpan timeSpan)
    {
        var totalSeconds = timeSpan.TotalSeconds;
        return $"{Math.Floor(totalSeconds / 60):0}min {totalSeconds % 60:0.00}s";
    }
    /// <summary>
    /// Loads the page's own script, which supplies the client-side entry point named above.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new JavascriptResource("/pages/administration/servicemonitorpage.cs.js"));
    }
}

/*
 * Builds an administration page that shows the background service's state, its log output and its
 * task runners, and it serves the Ajax calls that the page's script makes. When the page is built,
 * it subscribes to the service log and writes the returned id into the status URL. Each later
 * GetServiceStatus call then reads the messages for that subscription. The start, stop, restart
 * and run-now endpoints each forward a single call to ProGetServiceMessenger or RestartMan and
 * return nothing. The status call returns one anonymous object with status, permissions, runners
 * and messages.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Messaging;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs;
using Privobex.ProGet.WebApplication.Resources;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration;

[Privobex.Web.PageFree.PageTitle("Service Status")]
[Privobex.Web.PageFree.AlternateUrl("/administration/service", RedirectType = RedirectType.Permanent)]
[Privobex.Web.PageFree.CanonicalUrl("/administration/service-status")]
[Privobex.Security.SecuredTaskRequired(ProGetSecuredTask.ManageSystemSettings)]
internal sealed class ServiceMonitorPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ServiceMonitorPage>();

    protected override void CreateChildControls()
    {
        // The subscription id is turned into a string and escaped into StatusUrl. GetServiceStatus
        // parses it back with Guid.Parse, so the messages it returns belong to this page's
        // subscription.
        var id = ProGetServiceMessenger.SubscribeToServiceLogs();
        // ctlLog starts empty here and sits alone in the table under the Service Output heading at
        // the end of the layout.
        var ctlLog = new Div { Class = "live-output" };

        // The KnockoutContainer passes the client script four endpoint URLs, the service name and
        // the startup time. The restart paragraph is rendered only when RestartMan.IISHosted is
        // true, and its link returns the user to this page when its dialog closes.
        AhControls.Add(this.MainContent,
            new SimpleAdministrationBanner(this.Title),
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
                new KnockoutContainer(this)
                {
                    EntryPoint = "BmServiceMonitorPage",
                    AdditionalDependencies = { ClientResources.RestartMan_js  },
                    InputArguments = new {
                        StatusUrl = Ajax.GetUrl(GetServiceStatus) + "?sessionId=" + Uri.EscapeDataString(id.ToString()),
                        StartUrl = Ajax.GetUrl(StartService),
                        StopUrl = Ajax.GetUrl(StopService),
                        RestartUrl = Ajax.GetUrl(RestartWebApp),
                        ServiceName = ProGetServiceMessenger.ServiceName,
                        StartupTime = HealthHandler.StartupTime
                    }
                },
                new P{
                    Visible = RestartMan.IISHosted,
                    Children = {
                        "To restart the web application, ",
                        new ActionHyperLink(ActionHandlerDirective.Create(RestartWebApp), "click here") {
                            RedirectToOnClose = ServiceMonitorPage.BuildUrl()
                        },
                        "."
                    }
                },
                new TitledContainer("Service Output", new StyledTable(new StyledTableRow(ctlLog)))
            )
        );
    }

    /// <summary>
    /// Both the Ajax RestartUrl and the IIS restart link call this method. It carries the same
    /// ManageSystemSettings requirement as the page itself.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSystemSettings)]
    private static void RestartWebApp() => RestartMan.RestartProcess();

    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSystemSettings)]
    private static async Task<object> GetServiceStatus(string sessionId)
    {
        // Guid.Parse throws when sessionId is not a GUID. A null message list is treated as empty
        // further down.
        var messages = ProGetServiceMessenger.GetServiceLogMessages(Guid.Parse(sessionId));
        var info = await ProGetServiceMessenger.GetStatusAsync();

        // CanStart and CanStop are true only when no supervisor is available, the service is in
        // the matching state (Stopped or Running), and the messenger allows the action. When a
        // supervisor is available, both stay false.
        return new {
            ServiceStatus = info.Status.ToString(),
            ErrorText = info.ErrorText,
            CanStart = !RestartMan.IsSupervisorAvailable && info.Status == ExtendedServiceStatus.Stopped && ProGetServiceMessenger.CanStart,
            CanStop = !RestartMan.IsSupervisorAvailable && info.Status == ExtendedServiceStatus.Running && ProGetServiceMessenger.CanStop,
            TaskRunners = (await ProGetServiceMessenger.GetExecuterStatusAsync())
                .Select(e => new {
                    Name = e.TaskRunnerName,
                    LastRunTime = WUtil.FormatUtcDateTime(e.LastRunTime?.UtcDateTime, DateTimeFormat.Full) ?? "never",
                    NextRunTime = WUtil.FormatUtcDateTime(e.NextRunTime?.UtcDateTime, DateTimeFormat.Full) ?? "never",
                    RunNowUrl = Ajax.GetUrl(RunExecuter) + "?name=" + Uri.EscapeDataString(e.TaskRunnerName),
                    Subtasks = e.Subtasks.Select(t => new {
                        Id = t.Id,
                        StartTime = WUtil.FormatUtcDateTime(t.StartTime.UtcDateTime, DateTimeFormat.Full),
                        Elapsed = GetTimeSpanText(DateTimeOffset.Now - t.StartTime),
                        Description = t.Description
                    })
                }),
            Messages = (messages ?? []).Select(m => new {
                Level = AH.Switch<MessageLevel, string>(m.Level).Case(MessageLevel.Debug, "debug").Case(MessageLevel.Information, "info").Case(MessageLevel.Warning, "warning").Case(MessageLevel.Error, "error").Default(string.Empty).End(),
                Text = m.Message
            })
        };
    }

    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSystemSettings)]
    private static void StartService(AhHttpContext context)
    {
        ProGetServiceMessenger.Start();
    }

    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSystemSettings)]
    private static void StopService(AhHttpContext context)
    {
        ProGetServiceMessenger.Stop();
    }

    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSystemSettings)]
    private static void RunExecuter(AhHttpContext context)
    {
        // The name is the runner name that GetServiceStatus escaped into RunNowUrl.
        var name = context.Request.QueryString["name"];
        ProGetServiceMessenger.RunExecuter(name);
    }

    private static string GetTimeSpanText(TimeSpan timeSpan)
    {
        // Rounds minutes to a whole number and keeps the remainder seconds to two places. For
        // example, 125 seconds gives 125/60 ≈ 2.08, shown as 2, and 125 % 60 = 5, giving "2min
        // 5.00s".
        var t = timeSpan.TotalSeconds;
        return $"{t / 60:0}min {t % 60:0.00}s";
    }

    protected override void AddSideBySideResources()
    {
        // Loads the page's companion script file next to the page.
        this.IncludeClientResource(new JavascriptResource("/pages/administration/servicemonitorpage.cs.js"));
    }
}

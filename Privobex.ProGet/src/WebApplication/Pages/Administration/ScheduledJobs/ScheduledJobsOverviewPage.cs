/*
 * Builds the administration table of scheduled jobs, one row per stored task whose type code is a
 * known scheduled task type. Each row pairs a link to the job's edit dialog with a readable
 * schedule and the start of its last execution. Active tasks that have run can have that last-run
 * cell wrapped in a running, warning or error block. Rows that get a warning or error block add to
 * a shared warnings count, and once the table is built that count decides between a warning box
 * and an info box above it. The row actions open a dialog to start the job and link to its
 * execution history.
 */
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Quartz;
using Quartz.Spi;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs;

[PageTitle("Scheduled Jobs")]
[CanonicalUrl("/administration/scheduled-tasks")]
[SecuredTaskRequired(ProGetSecuredTask.ManageServerConfiguration)]
internal sealed class ScheduledJobsOverviewPage : ProGetSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public string Scope { get; set; }

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ScheduledJobsOverviewPage>();

    protected override void CreateChildControls()
    {
        // Only rows whose ScheduledTaskType_Code is in the known type set, compared
        // case-insensitively, are kept. The rest are sorted by feed name, then connector URL, then
        // type code, and the default string comparer puts null names first.
        var tasks = DB.ScheduledTasks_GetScheduledTasks(null)
            .Select(t => new
            {
                t,
                taskTypes = ScheduledTaskTypes.GetValues().ToHashSet(StringComparer.OrdinalIgnoreCase)
            })
            .Where(a => a.taskTypes.Contains(a.t.ScheduledTaskType_Code))
            .Select(a => a.t)
            .OrderBy(t => t.Feed_Name)
            .ThenBy(t => t.Connector_Url)
            .ThenBy(t => t.ScheduledTaskType_Code)
            .ToList();

        // Counts rows whose last-run cell gets a warning or error block, and decides which info
        // box is shown.
        int warnings = 0;

        AhTable table = new AhTable(
            new AhTableHeaderRow("Job", "Schedule", "Last Run", ""),
            Array.Empty<AhTableRow>()
        );

        foreach (var task in tasks)
        {
            // Starts as the plain type name; a feed takes precedence over a connector when both
            // ids are set, and the icon comes from the matching feed type.
            object jobName = ScheduledTaskTypes.GetName(task.ScheduledTaskType_Code);
            if (task.Feed_Id != null)
                jobName = new SimplePageControl(new FeedIcon(task.FeedType_Name), $"{task.Feed_Name} {jobName}");
            else if (task.Connector_Id != null)
                jobName = new SimplePageControl(new FeedIcon(task.Connector_FeedType_Name), $"{task.Connector_Name} {jobName}");

            var href = new A(jobName) { Href = UpdateScheduledJobPage.BuildUrl(task.ScheduledTask_Id) }.ToModalLink();


            var jobLink = href.ToSecuredLink(ProGetSecuredTask.ManageScheduledJobs, null, true);

            // GetDescription returns text with a leading space for every valid schedule, so it is
            // trimmed here; inactive tasks show "inactive" instead of a schedule.
            object scheduleText = !task.Active_Indicator
                ? new I("inactive")
                : new SimpleCronExpression(task.CronExpression_Text).GetDescription()?.TrimStart();

            // When a start date is present, the code assumes LastExecution_Id has a value too,
            // because .Value would throw otherwise.
            object lastExecution = task.LastExecution_Start_Date == null
                ? new I("never")
                : new A(ExecutionDetailsPage.BuildUrl(task.LastExecution_Id.Value), WUtil.FormatUtcDateTime(task.LastExecution_Start_Date, DateTimeFormat.Full));


            // Inactive tasks and tasks that never ran are never flagged, so they never raise the
            // warnings count.
            if (task.LastExecution_Start_Date != null && task.Active_Indicator)
            {
                if (task.LastExecution_RunState_Code == "X")
                {
                    // job is currently executing
                    var timeRunning = (DateTime.UtcNow - task.LastExecution_Start_Date.Value);
                    // For example, a run that started 90 minutes ago gives 90 > 60, so it is
                    // flagged and counted; one started 20 minutes ago is only shown as running.
                    if (timeRunning.TotalMinutes > 60d)
                    {
                        // long running
                        warnings++;
                        lastExecution = new InfoBlock(InfoBlockType.Warning, lastExecution) { Title = "Running for an excessive time" };
                    }
                    else
                    {
                        lastExecution = new InfoBlock(InfoBlockType.Running, lastExecution) { Title = "Currently executing" };
                    }
                }
                else if (task.LastExecution_RunState_Code == "C" && task.LastExecution_Status_Code is not "S")
                {
                    // Any finished status other than "S" is a warning; only "E" is shown as an
                    // error block. A queued (pending) run has no result yet.
                    warnings++;
                    lastExecution = new InfoBlock(lastExecution) { Title = $"Execution resulted in {Data.Domains.ExecutionStatus.GetName(task.LastExecution_Status_Code)}", BlockType = task.LastExecution_Status_Code == "E" ? InfoBlockType.Error : InfoBlockType.Warning };
                }
                else
                {
                    // Any failure while building the cron trigger, such as an expression Quartz
                    // rejects, is swallowed so the row still renders with no warning.
                    try
                    {
                        // job has completed, check to see if it should have ran another time
                        var cron = TriggerBuilder.Create().WithCronSchedule(task.CronExpression_Text.Trim()).Build();
                        // Counts the cron fire times between the last start and now. For an hourly
                        // schedule that last started at 10:05 and a current time of 13:30, the
                        // times are 11:00, 12:00 and 13:00, a count of 3, which exceeds 2 and
                        // triggers the warning.
                        var times = TriggerUtils.ComputeFireTimesBetween((IOperableTrigger)cron, null, task.LastExecution_Start_Date.Value, DateTimeOffset.UtcNow);
                        var count = times.Count;

                        if (count > 2)
                        {
                            warnings++;
                            lastExecution = new InfoBlock(InfoBlockType.Warning, lastExecution) { Title = $"Should have run at least {count} times by now" };
                        }
                    }
                    catch { }
                }

            }

            // The run link is hidden while the last run state is "X" or "P" and is secured against
            // the task's feed id. The history link filters executions by this task id.
            table.AddRow(
                jobLink,
                scheduleText,
                lastExecution,
                new AhTableCell(
                    new A(StartScheduledJobPage.BuildUrl(task.ScheduledTask_Id, null), "run") { Visible = task.LastExecution_RunState_Code is not ("X" or "P") }.ToModalLink().ToSecuredLink(ProGetSecuredTask.ManageScheduledJobs, task.Feed_Id, false),
                    " | ",
                    new A(ExecutionsListPage.BuildUrl(null, null, null, task.ScheduledTask_Id.ToString(), null), "history")
                )
                {
                    Style = "text-align: right;"
                }
            );
        }

        InfoBox infoBox;
        // Any warning adds a heading and switches to a warning box; both branches show the same
        // two explanatory paragraphs.
        if (warnings != 0)
        {
            infoBox = InfoBox.Warning(
                new H2("Scheduled Jobs Are Not Running as Expected"),
                new P($"Scheduled jobs are background tasks that do integrity checks, synchronize external data, clean-up packages, etc. You can customize the schedule or disable them. See the ", PrivobexDocsLink.ScheduledJobs("scheduled jobs documentation"), " to learn more."),
                new P($"You can see live output of schedule jobs and other background tasks on the  ", new A(ServiceMonitorPage.BuildUrl(), "service overview"), $" page.")
            );
        }
        else
        {
            infoBox = InfoBox.Info(
                new P($"Scheduled jobs are background tasks that do integrity checks, synchronize external data, clean-up packages, etc. You can customize the schedule or disable them. See the ", PrivobexDocsLink.ScheduledJobs("scheduled jobs documentation"), " to learn more."),
                new P($"You can see live output of schedule jobs and other background tasks on the  ", new A(ServiceMonitorPage.BuildUrl(), "service overview"), $" page.")
            );
        }


        // The banner uses the page title from the PageTitle attribute; the info box sits above the
        // table in one container.
        this.MainContent.Add(
            new SimpleAdministrationBanner(this.Title),
            new ContentContainer(
                infoBox,
                table
            )
        );


    }
}

/*
 * Renders the administration list of scheduled jobs, with a scope drop-down that narrows it to
 * system jobs, one feed or one connector. CreateChildControls loads tasks of known types, builds
 * the scope options from those tasks, skips rows outside the selected scope, and adds one row per
 * remaining task. GetNextDate and GetLastStatus fill the Next Run and Last Run cells, and the row
 * links open StartScheduledJobPage and UpdateScheduledJobPage as modals.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Quartz;
using Quartz.Spi;
using System;
using System.Linq;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs
{
    [PageTitle("Scheduled Jobs")]
    [CanonicalUrl("/administration/scheduled-tasks")]
    [SecuredTaskRequired(ProGetSecuredTask.BrowseGlobalAdminSettings)]
    internal sealed class ScheduledJobsOverviewPage : ProGetSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public string Scope { get; set; }

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ScheduledJobsOverviewPage>();

        protected override void CreateChildControls()
        {
            // The set is case-insensitive, so a stored type code that differs only in letter case
            // still passes the filter below; tasks with any other code are left off the page.
            var scheduledTaskTypeCodes = ScheduledTaskTypes.GetValues().ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Jobs are sorted by type code, then feed name, then connector URL, so jobs of the
            // same type sit together, and the later filter keeps that order.
            var tasks = DB.ScheduledTasks_GetScheduledTasks()
                .OrderBy(t => t.ScheduledTaskType_Code)
                .ThenBy(t => t.Feed_Name)
                .ThenBy(t => t.Connector_Url)
                .Where(t => scheduledTaskTypeCodes.Contains(t.ScheduledTaskType_Code))
                .ToList();

            // This is checked once for the whole page, and both row links need it, although
            // viewing the page only needs browse permission.
            bool canTrigger = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.EditGlobalAdminSettings, null);

            // The options come from the full task list rather than the scope-filtered rows, so
            // every feed and connector that owns a task stays selectable. Grouping by id lists
            // each one once, labelled from the first task in its group. Values are "F" or "C"
            // followed by the id, so feed 12 becomes "F12".
            var scopeSelect = new Select(
                new Option("any", string.Empty),
                new Option("system", "system"),
                tasks.Where(t => t.Feed_Id != null).GroupBy(t => t.Feed_Id.Value).Select(g => (g, f: g.First())).OrderBy(a => a.f.Feed_Name).Select(a => new Option(a.f.Feed_Name + " Feed", "F" + a.f.Feed_Id)),
                tasks.Where(t => t.Connector_Id != null).GroupBy(t => t.Connector_Id.Value).Select(g => (g, c: g.First())).OrderBy(a => AH.CoalesceString(a.c.Connector_Name, a.c.Connector_Url)).Select(a => new Option(AH.CoalesceString(a.c.Connector_Name, a.c.Connector_Url) + " Connector", "C" + a.c.Connector_Id))
            )
            {
                // The Scope query value preselects the option, and the row filter below reads it
                // back from the control.
                SelectedValue = this.Scope
            };

            var table = new AhTable(
                new AhTableHeaderRow(
                    "Job",
                    "Scope",
                    "Next Run",
                    new AhTableHeaderCell("Last Run") { Style = "text-align: right;" },
                    ""
                )
            );

            foreach (var task in tasks)
            {
                // An empty value is the "any" option and keeps every row.
                if (!string.IsNullOrEmpty(scopeSelect.SelectedValue))
                {
                    // The text after the prefix is parsed as the id, so "F12" keeps only tasks
                    // whose Feed_Id is 12. The prefix check is case-sensitive, and "system" starts
                    // with neither letter.
                    if (scopeSelect.SelectedValue.StartsWith('F') && task.Feed_Id != int.Parse(scopeSelect.SelectedValue[1..]))
                        continue;
                    if (scopeSelect.SelectedValue.StartsWith('C') && task.Connector_Id != int.Parse(scopeSelect.SelectedValue[1..]))
                        continue;
                    if (scopeSelect.SelectedValue == "system" && (task.Feed_Id != null || task.Connector_Id != null))
                        continue;
                }

                // A feed takes precedence over a connector, and a task with neither shows the
                // plain text "system".
                object scope = task.Feed_Id == null 
                    ? task.Connector_Id == null ? "system" : new Span(new FeedIcon(task.Connector_FeedType_Name), AH.CoalesceString(task.Connector_Name, task.Connector_Url))
                    : new FeedLink(task, ManageFeedPropertiesPage.BuildUrl(task.Feed_Id.Value));

                // The run link is hidden while the last execution's run state code is "X", and
                // both links also need the edit permission checked above.
                table.AddRow(
                    ScheduledTaskTypes.GetName(task.ScheduledTaskType_Code),
                    scope,
                    GetNextDate(task),
                    GetLastStatus(task),
                    new AhTableCell(
                        new A
                        {
                            Classes = { "icon", "run" },
                            Href = StartScheduledJobPage.BuildUrl(task.ScheduledTask_Id),
                            Visible = task.LastExecution_RunState_Code != "X" && canTrigger
                        }.ToModalLink(),
                        new A
                        {
                            Classes = { "icon", "edit" },
                            Href = UpdateScheduledJobPage.BuildUrl(task.ScheduledTask_Id),
                            Visible = canTrigger
                        }.ToModalLink()
                    ) { Style = "text-align: right;" }
                );
            }

            // The message spans all five header columns.
            if (table.Body.Rows.Count == 0)
                table.AddRow(new AhTableCell("There are no scheduled jobs to display.") { ColumnSpan = 5 });

            this.HeadContent.Add(
                new SimpleFilter(table)
                {
                    { "Scope", scopeSelect }
                }
            );

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb
                        {
                            { "Administration", AdministrationOverviewPage.BuildUrl() }
                        },
                        new H1(this.Title)
                    ),
                    new BannerSection(
                        "Scope:",
                        scopeSelect
                    )
                ),
                new ContentContainer(
                    InfoBox.Info(
                        new P("Scheduled jobs are background tasks that do integrity checks, synchronize external data, clean-up packages, etc. You can customize the schedule or disable them. See the ", PrivobexDocsLink.ScheduledJobs("scheduled jobs documentation"), " to learn more."),
                        new P("You can see live output of schedule jobs and other background tasks on the  ", new A(ServiceMonitorPage.BuildUrl(), "service overview"), " page.")
                    ),
                    
                    table
                )
            );
        }

        /// <summary>
        /// Disabled tasks return italic "inactive" without their cron text being parsed. Otherwise
        /// a Quartz trigger is built from the trimmed expression, and its first fire time is
        /// formatted as UTC. An expression that is unparsable or null throws and is shown as an
        /// "invalid" error block.
        /// </summary>
        private static object GetNextDate(ScheduledTasks_Extended task)
        {
            try
            {
                if (task.Active_Indicator != YNIndicator.Yes)
                    return new I("inactive");

                var trigger = TriggerBuilder.Create()
                    .WithCronSchedule(task.CronExpression_Text.Trim())
                    .Build();

                // This asks for at most one fire time with no calendar, and an empty result means
                // the schedule has no future occurrence.
                var fireTimes = TriggerUtils.ComputeFireTimes((IOperableTrigger)trigger, null, 1);
                if (fireTimes.Count == 0)
                    return "never";

                return WUtil.FormatUtcDateTime(fireTimes[0].UtcDateTime, DateTimeFormat.Short);
            }
            catch
            {
                return InfoBlock.Error("invalid");
            }
        }
        /// <summary>
        /// Builds the right-aligned Last Run cell. When a start date exists, the cell links to that
        /// execution's details and expects the execution id to be set as well; otherwise it shows
        /// "never". The error marker shows only for run state "X", and the history link, filtered
        /// by this task's id, shows only once the task has run.
        /// </summary>
        private static object GetLastStatus(ScheduledTasks_Extended task) => new AhTableCell(
            task.LastExecution_Start_Date.HasValue 
                ? new A(ExecutionDetailsPage.BuildUrl(task.LastExecution_Id!.Value), WUtil.FormatUtcDateTime(task.LastExecution_Start_Date, DateTimeFormat.Full))
                : new LiteralHtml("never"),
            " ",
            new InfoBlock() { BlockType = InfoBlockType.Error, Visible = task.LastExecution_RunState_Code == "X", Solid = false },
            new Div(new A("[view history]") { Href = ExecutionsListPage.BuildUrl(null, null, null, task.ScheduledTask_Id.ToString()), Style = "font-size: 8px;" }) { Visible = task.LastExecution_Start_Date != null }
        ) { Style = "text-align: right;" };
    }
}

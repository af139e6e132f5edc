/*
 * Renders the administration list of scheduled tasks as a table sorted by task type code, then
 * feed name, then connector URL, with a Scope dropdown that narrows the rows to one feed, one
 * connector, or tasks tied to neither. The Scope query argument seeds the dropdown, and its
 * encoded value decides which filter the row loop applies. Each row shows the task's scope, its
 * next cron fire time computed with Quartz, and its last run linked to execution details. Each row
 * also has run and edit links that open StartScheduledTaskPage and UpdateScheduledTaskPage, and
 * these links show only for users who may manage schedules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.ScheduledTasks
{
    [PageTitle("Scheduled Jobs")]
    [CanonicalUrl(Url)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageAdministration)]
    internal sealed class ScheduledTasksOverviewPage : ProGetSimplePageBase
    {
        private const string Url = "/administration/scheduled-tasks";

        /// <summary>
        /// Gets or sets the scheduled scope.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Scope { get; set; }

        /// <summary>
        /// A null or empty scope leaves the dropdown on "any", so every task is listed.
        /// </summary>
        public static string BuildUrl(string scope = null)
        {
            return HttpArgumentProvider.BuildUrl<ScheduledTasksOverviewPage>(Arg("Scope", scope));
        }

        protected override void CreateChildControls()
        {
            var table = new StyledTable(
                new StyledTableHeaderRow("Task", "Scope", "Next Run", new StyledTableHeaderCell("Last Run") { Style = "text-align: right;" }, new StyledTableHeaderCell())
            );

            // The list is built once, so the dropdown options and the table rows both come from
            // the same tasks.
            var tasks = DB.ScheduledTasks_GetScheduledTasks().OrderBy(t => t.ScheduledTaskType_Code).ThenBy(t => t.Feed_Name).ThenBy(t => t.Connector_Url).ToList();

            // Evaluated once and applied to every row's action links, because opening this page
            // needs only ManageAdministration while running or editing a task needs
            // ManageSchedules.
            var isAuthorizedToManageTasks = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageSchedules);
            
            // Option values define the Scope encoding: empty string for any, "system", "F" plus a
            // feed id, or "C" plus a connector id.
            var scopeFilter = new Select(
                new Option("any", string.Empty),
                new Option("system", "system")
            );
            // Groups the tasks by feed id and adds one option per feed, taking the name from the
            // first task of each group and ordering by it. For example, feed 7 named "npm" becomes
            // label "npm Feed" with value "F7". A feed with no tasks gets no option.
            scopeFilter.Items.AddRange(
                from g in (from t in tasks where t.Feed_Id != null select t).GroupBy(t => t.Feed_Id.Value)
                let first = g.First()
                orderby first.Feed_Name
                select new Option(first.Feed_Name + " Feed", "F" + first.Feed_Id)
            );

            // Adds the connector options the same way, with value "C" plus the id. The label and
            // sort key are AH.CoalesceString of the connector name and URL, followed by "
            // Connector".
            scopeFilter.Items.AddRange(
                from g in (from t in tasks where t.Connector_Id != null select t).GroupBy(t => t.Connector_Id.Value)
                let first = g.First()
                orderby AH.CoalesceString(first.Connector_Name, first.Connector_Url)
                select new Option(AH.CoalesceString(first.Connector_Name, first.Connector_Url) + " Connector", "C" + first.Connector_Id)
            );

            // Assigned only after every option exists, so a Scope value such as "F7" can match its
            // feed option.
            scopeFilter.SelectedValue = this.Scope;

            int? selectedFeedId = null, selectedConnectorId = null;
            bool selectSystem = false;

            // Decodes the selection. "F12" sets selectedFeedId to 12, "C3" sets
            // selectedConnectorId to 3, and "system" sets selectSystem. Only one of the three can
            // be set, and an empty value leaves all unset, so every task passes.
            if (!string.IsNullOrEmpty(scopeFilter.SelectedValue))
            {
                if (scopeFilter.SelectedValue.StartsWith("F"))
                    selectedFeedId = int.Parse(scopeFilter.SelectedValue.Substring(1));
                else if (scopeFilter.SelectedValue.StartsWith("C"))
                    selectedConnectorId = int.Parse(scopeFilter.SelectedValue.Substring(1));
                else if (scopeFilter.SelectedValue == "system")
                    selectSystem = true;
            }

            // A lifted nullable comparison treats a task with no feed as unequal to a selected
            // feed id, so it is skipped, and the same holds for connectors.
            foreach (var t in tasks)
            {
                if (selectedFeedId != null && t.Feed_Id != selectedFeedId)
                    continue;

                if (selectedConnectorId != null && t.Connector_Id != selectedConnectorId)
                    continue;

                // The system scope keeps only tasks that have neither a feed nor a connector,
                // which matches the "system" label in FormatTaskScope.
                if (selectSystem)
                {
                    if (t.Feed_Id != null)
                        continue;

                    if (t.Connector_Id != null)
                        continue;
                }

                // The cells follow the five header columns in order. The run link is hidden when
                // the last execution's run state code is "X", the same code that shows the error
                // marker in FormatLastRun.
                table.Rows.Add(
                    new StyledTableRow(
                        t.ScheduledTaskType_Code,
                        FormatTaskScope(t),
                        FormatTaskSchedule(t),
                        FormatLastRun(t),
                        new StyledTableCell(
                            new ModalHyperLink
                            {
                                Classes = { "icon", "run" },
                                Href = StartScheduledTaskPage.BuildUrl(t.ScheduledTask_Id),
                                Visible = t.LastExecution_RunState_Code != "X" && isAuthorizedToManageTasks
                            },
                            new ModalHyperLink
                            {
                                Classes = { "icon", "edit" },
                                Href = UpdateScheduledTaskPage.BuildUrl(t.ScheduledTask_Id),
                                Visible = isAuthorizedToManageTasks
                            }
                        )
                        {
                            Style = "text-align: right;"
                        }
                    )
                );
            }

            // Rows already holds the header row, so a count of one means no task passed the
            // filters. The placeholder cell spans all five columns.
            if (table.Rows.Count == 1)
            {
                table.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("There are no scheduled jobs to display.") { ColumnSpan = 5 }
                    )
                );
            }

            // The same scopeFilter instance goes both to the table filter here and into the banner
            // below.
            this.HeadContent.Add(
                new SimpleFilter(table)
                {
                    { "Scope", scopeFilter }
                }
            );

            this.MainContent.Add(
                new Banner(
                    new BannerSection(new Breadcrumb { { "Administration", AdministrationOverviewPage.BuildUrl() } }, new H1(this.Title)),
                    new BannerSection("Scope:", scopeFilter)
                ),
                new ContentContainer(
                    InfoBox.Info(
                        new P(
                            "Scheduled jobs are background tasks that do integrity checks, synchronize external data, clean-up packages, etc. You can customize the schedule or disable them. See the ",
                            PrivobexDocsLink.ScheduledJobs("scheduled jobs documentation"),
                            " to learn more."
                        ),
                        new P("You can see live output of schedule jobs and other background tasks on the  ", new A(ServiceMonitorPage.BuildUrl(), "service overview"), " page.")
                    ),
                    table
                )
            );
        }

        /// <summary>
        /// A feed takes precedence over a connector. A connector shows its feed-type icon and
        /// AH.CoalesceString of its name and the host parsed from its URL. A task with neither
        /// shows "system".
        /// </summary>
        private static ISimpleControl FormatTaskScope(ScheduledTasks_Extended task)
        {
            if (task.Feed_Id != null)
                return new FeedLink(task, ManageFeedPropertiesPage.BuildUrl(task.Feed_Id.Value));
            else if (task.Connector_Id != null)
                return new Span(new FeedIcon(task.Connector_FeedType_Name), AH.CoalesceString(task.Connector_Name, new Uri(task.Connector_Url).Host));
            else
                return new LiteralHtml("system");
        }

        /// <summary>
        /// Returns object because the result may be a plain string or a control. A disabled task
        /// shows "inactive" without its cron text being parsed. Any exception, such as an
        /// unparsable expression, shows an "invalid" error block instead of breaking the page.
        /// </summary>
        private static object FormatTaskSchedule(ScheduledTasks_Extended task)
        {
            try
            {
                if (!task.Active_Indicator)
                    return new I("inactive");

                // The text is trimmed here, just as UpdateScheduledTaskPage trims it before
                // validating and saving it.
                var tb = TriggerBuilder.Create().WithCronSchedule(task.CronExpression_Text.Trim());
                var trigger = tb.Build();
                // ComputeFireTimes requires the IOperableTrigger cast. The null means no exclusion
                // calendar, and the count of 1 asks only for the next fire time, so an expression
                // with no future fire returns an empty list and displays "never".
                var nextRuns = TriggerUtils.ComputeFireTimes((IOperableTrigger)trigger, null, 1);
                if (nextRuns.Count == 0)
                    return "never";

                return WUtil.FormatUtcDateTime(nextRuns[0].UtcDateTime, DateTimeFormat.Short);
            }
            catch
            {
                return InfoBlock.Error("invalid");
            }
        }

        /// <summary>
        /// Links the last start time, in full format, to its execution details, and relies on
        /// LastExecution_Id having a value whenever LastExecution_Start_Date does. A task that has
        /// never run shows "never" and no history link. The error marker appears only when the run
        /// state code is "X".
        /// </summary>
        private static StyledTableCell FormatLastRun(ScheduledTasks_Extended task)
        {
            ISimpleControl startTimeHtml;
            if (task.LastExecution_Start_Date != null)
                startTimeHtml = new A(WUtil.FormatUtcDateTime(task.LastExecution_Start_Date, DateTimeFormat.Full)) { Href = ExecutionDetailsPage.BuildUrl(task.LastExecution_Id.Value) };
            else
                startTimeHtml = new LiteralHtml("never");

            return new StyledTableCell(
                    startTimeHtml,
                    " ",
                    new InfoBlock
                    {
                        BlockType = InfoBlockType.Error,
                        Visible = task.LastExecution_RunState_Code == "X"
                    },
                    new Div (new A("[view history]") { Href = ExecutionsListPage.BuildUrl(scheduledTaskId: task.ScheduledTask_Id.ToString()), Style = "font-size: 8px;" })
                    {
                        Visible = task.LastExecution_Start_Date != null,
                    }
            )
            {
                // Right-aligned to match the "Last Run" header cell.
                Style = "text-align: right;"
            };
        }
    }
}

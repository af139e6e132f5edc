/*
 * Renders the details page for one scheduled-task execution and serves the two handlers it links
 * to. CreateChildControls reads the execution once to get its start time, builds an empty log area
 * with a loading marker, and hands the client entry point a data URL for GetData plus the client
 * IDs of both elements. GetData returns status fields and only the log entries newer than a given
 * sequence number; its nextPollIndex is the number to pass on the next call. GetRawLog writes the
 * whole log as plain text for the "View Raw Log" link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Resources;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ScheduledTasks
{
    [SecuredTaskRequired(SecuredTask.ManageExecutionJobs)]
    [PageTitle("Execution Details")]
    [CanonicalUrl("/administration/executions/execution-details")]
    internal sealed class ExecutionDetailsPage : ProGetSimplePageBase
    {
        [QueryStringArgument]
        public int ExecutionId { get; set; }

        /// <summary>
        /// ExecutionId is the only argument, so the URL carries the execution id as its query
        /// value.
        /// </summary>
        public static string BuildUrl(int executionId) => HttpArgumentProvider.BuildUrl<ExecutionDetailsPage>(Arg(nameof(ExecutionId), executionId));

        protected override void CreateChildControls()
        {
            // The ID is fixed so that its ClientID can be passed to the client entry point as
            // LogsContainer.
            var ctlLogContainer = new Div
            {
                ID = nameof(ctlLogContainer),
                Class = "live-output"
            };
            var ctlLogsLoading = new Span(" ", new InfoBlock { BlockType = InfoBlockType.Loading, Style = "margin-left: 10px;" })
            {
                ID = nameof(ctlLogsLoading)
            };
            // The raw log link appends executionId to the handler URL by hand, because GetRawLog
            // reads that exact query key and parses it as an int.
            var detailsTable = new StyledTable(
                new StyledTableHeaderRow(new StyledTableHeaderCell("Log", ctlLogsLoading)),
                new StyledTableRow(ctlLogContainer),
                new StyledTableRow(
                    new StyledTableCell(
                        new ActionButtonContainer(
                            new ButtonLink
                            {
                                InnerText = "View Raw Log",
                                Href = DynamicHttpHandling.GetProcessRequestDelegateUrl(GetRawLog) + "?executionId=" + this.ExecutionId,
                                Target = "_blank"
                            }
                        )

                    )
                )
            );

            // This synchronous read only supplies the start time for the heading and the client
            // arguments; First throws if the id matches no execution.
            var data = DB.Executions_GetExecution(this.ExecutionId);

            var exec = data.Executions.First();

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb(
                            new Li(new A(AdministrationOverviewPage.BuildUrl(), "Administration")),
                            new Li(new A(ScheduledTasksOverviewPage.BuildUrl(), "Scheduled Tasks"))
                        ),
                        new H1(exec.StartedOn_Date.ToLocalTime().ToString())
                    )
                ),
                new ContentContainer(
                    new KnockoutContainer(this)
                    {
                        EntryPoint = "ExecutionDetailsPage.Init",
                        GetInputArguments = c => new
                        {
                            GetDataUrl = DynamicHttpHandling.GetJavascriptDataUrl((Func<int, int, Task<object>>)GetData),
                            ExecutionId = this.ExecutionId,
                            StartedOn = exec.StartedOn_Date.ToLocalTime().ToString(),
                            LogsContainer = ctlLogContainer.ClientID,
                            LoadingContainer = ctlLogsLoading.ClientID
                        },
                        AdditionalDependencies =
                        {
                            ClientResources.dp_progressbar.dp_progressbar_js
                        }
                    },
                    detailsTable
                )
            );
        }

        /// <summary>
        /// Returns the log entries after lastLogSequence as HTML spans, along with timing and
        /// outcome fields. It rereads the whole execution from the database and filters in memory,
        /// so calling it again with the same number gives the same lines.
        /// </summary>
        [AjaxMethod]
        private static async Task<object> GetData(int executionId, int lastLogSequence)
        {
            // The same task the page requires is checked again here, and a SecurityException is
            // thrown before any database read when the user lacks it.
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.ManageExecutionJobs))
                throw new SecurityException();

            Executions execData;
            IList<ExecutionLogEntries> allLogData;
            using (var db = new DB.Context())
            {
                var execResult = await db.Executions_GetExecutionAsync(executionId);
                execData = execResult.Executions.First();
                allLogData = execResult.ExecutionLogEntries;
            }

            // Example: lastLogSequence 5 with stored sequences 3, 7 and 6 keeps 6 and 7 in that
            // order. nextPollIndex then becomes 7. If nothing is newer, it stays 5.
            var logData = allLogData.Where(l => l.LogMessage_Sequence > lastLogSequence).OrderBy(l => l.LogMessage_Sequence).ToList();

            // While EndedOn_Date is null, endTime is null and the duration is measured up to now.
            // The "hh" format drops whole days, so 1 day 2 h 3 min 4 s shows as "02:03:04".
            // resultHtml uses the highest level recorded: below Warning means success, below Error
            // means warnings, and Error or above means failure. It is null only when none of the
            // three comparisons holds.
            return new
            {
                endTime = execData.EndedOn_Date?.ToLocalTime().ToString(),
                duration = ((execData.EndedOn_Date ?? DateTime.UtcNow) - execData.StartedOn_Date).ToString("hh':'mm':'ss"),
                logLevel = (int?)null,
                result = (string)null,
                nextPollIndex = logData.Count > 0 ? logData[logData.Count - 1].LogMessage_Sequence : lastLogSequence,
                newLogLine = logData.Select(l => $"<span class=\"{GetLogLevelClass((MessageLevel)l.LogMessage_Level)}\">{HttpUtility.HtmlEncode(Encoding.UTF8.GetString(l.LogMessage_Text))}</span>"),
                startedBy = execData.InitiatedBy_User,
                resultHtml = execData.HighestLogMessage_Level < (int)MessageLevel.Warning
                    ? InfoBlock.Success("Succeeded").ToString()
                    : (execData.HighestLogMessage_Level < (int)MessageLevel.Error
                    ? InfoBlock.Warning("Succeeded with warnings").ToString()
                    : (execData.HighestLogMessage_Level >= (int)MessageLevel.Error
                    ? InfoBlock.Error("Failed").ToString()
                    : null))
            };
        }
        /// <summary>
        /// Writes one "PREFIX text" line per entry in the order the query returns them, without the
        /// sort GetData applies. int.Parse throws if executionId is missing or not numeric.
        /// </summary>
        [AjaxMethod]
        private static void GetRawLog(HttpContext context)
        {
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.ManageExecutionJobs))
                throw new SecurityException();

            var logData = DB.Executions_GetExecution(int.Parse(context.Request.QueryString["executionId"])).ExecutionLogEntries;

            context.Response.ContentType = "text/plain";
            foreach (var entry in logData)
                context.Response.Output.WriteLine(GetLogLevelName((MessageLevel)entry.LogMessage_Level) + " " + Encoding.UTF8.GetString(entry.LogMessage_Text));
        }

        /// <summary>
        /// Each prefix is six characters wide, which is why " INFO:" and " WARN:" have a leading
        /// space: the message text lines up in the raw log.
        /// </summary>
        private static string GetLogLevelName(MessageLevel level)
        {
            if (level < MessageLevel.Information)
                return "DEBUG:";
            else if (level < MessageLevel.Warning)
                return " INFO:";
            else if (level < MessageLevel.Error)
                return " WARN:";
            else
                return "ERROR:";
        }
        /// <summary>
        /// Uses the same thresholds as GetLogLevelName. Anything below Information is "debug", and
        /// Error or above is "error".
        /// </summary>
        private static string GetLogLevelClass(MessageLevel level)
        {
            if (level < MessageLevel.Information)
                return "debug";
            else if (level < MessageLevel.Warning)
                return "info";
            else if (level < MessageLevel.Error)
                return "warning";
            else
                return "error";
        }
    }
}

/*
 * Lists executions for administrators who can manage global configuration, filtered by count, run
 * state, status, type and feed taken from the query string. CreateChildControlsAsync builds a
 * drop-down for each filter, and BuildTableAsync queries executions using the current property
 * values. Both the filter controls and the banner receive the same Select instances, and
 * SimpleFilter is bound to the table. Each row links to the execution's details page and shows a
 * type name, start date, duration, and status and run-state badges, all derived from the
 * single-letter codes stored on the row.
 */
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Executions;

[PageTitle("Executions")]
[CanonicalUrl("/executions")]
[SecuredTaskRequired(ProGetSecuredTask.ManageGlobalConfiguration)]
internal sealed class ExecutionsListPage : ProGetSimplePage
{
    /// <summary>
    /// Defaults to 25 when the argument is absent.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int Count { get; set; } = 25;
    [QueryStringArgument(IsOptional = true)]
    public string RunState { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Status { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Type { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? FeedId { get; set; }

    /// <summary>
    /// Uses the same argument names that the query-string properties bind to, so a built URL
    /// reproduces the filter.
    /// </summary>
    public static string BuildUrl(int? count = null, string runState = null, string status = null, string type = null, int? feedId = null)
    {
        return HttpArgumentProvider.BuildUrl<ExecutionsListPage>(
            Arg("Count", count),
            Arg("RunState", runState),
            Arg("Status", status),
            Arg("Type", type),
            Arg("FeedId", feedId)
        );
    }

    protected override async Task CreateChildControlsAsync()
    {
        // The "25" entry has an empty value, so choosing it sends no Count and the property
        // default of 25 applies.
        var ctlCount = new Select(
            new Option("25", string.Empty),
            from i in new int[] { 100, 250, 500, 1000 }
            select new Option(i.ToString())
        );
        var ctlRunStates = new Select(
            new Option("any run state", string.Empty),
            from v in ExecutionRunState.GetValues()
            select new Option(ExecutionRunState.GetName(v), v)
        );
        var ctlStatus = new Select(
            new Option("any status", string.Empty),
            from v in Data.Domains.ExecutionStatus.GetValues()
            select new Option(Data.Domains.ExecutionStatus.GetName(v), v)
        );
        // Mixes two kinds of values: the mode codes S and V, and numeric scheduled task ids;
        // BuildTableAsync uses whether the value parses as an integer to tell them apart.
        var ctlType = new Select(
            new Option("any mode", string.Empty),
            new Option("Feed Replication", "S"),
            new Option("System Replication", "V"),
            from t in await DB.ScheduledTasks_GetScheduledTasksAsync()
            select new Option(GetScheduledTaskName(t), t.ScheduledTask_Id.ToString())
        );
        var ctlFeed = new Select(
            new Option("any feed", string.Empty),
            from f in (await DB.Feeds_GetFeedsAsync()).OrderBy(f => f.Feed_Name)
            select new Option(f.Feed_Name, f.Feed_Id.ToString())
        );


        var ctlTable = await BuildTableAsync();
        this.HeadContent.Add(
            new SimpleFilter(ctlTable)
            {
                { "Count", ctlCount },
                { "RunState", ctlRunStates },
                { "Status", ctlStatus },
                { "Type", ctlType },
                { "FeedId", ctlFeed }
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
                new BannerSection("Count:", ctlCount),
                new BannerSection("Run state:", ctlRunStates),
                new BannerSection("Status:", ctlStatus),
                new BannerSection("Type:", ctlType),
                new BannerSection("Feed:", ctlFeed)
            ),
            new ContentContainer(ctlTable)
        );
    }

    private async Task<Element> BuildTableAsync()
    {
        // A numeric Type selects the scheduled-task branch: it becomes scheduledTaskType_Id with
        // mode "T". Otherwise the text is the mode code, with an empty string turned into null so
        // there is no mode filter. For example, "7" gives id 7 and mode T, while "S" gives no id
        // and mode S.
        int? parsedType = AH.ParseInt(this.Type);
        string parsedMode = parsedType != null
            ? "T"
            : AH.NullIf(this.Type, string.Empty);
        var executions = await DB.Executions_GetExecutionsAsync(
            topRows: this.Count,
            scheduledTaskType_Id: parsedType,
            executionRunState_Code: this.RunState,
            executionStatus_Code: this.Status,
            executionMode_Code: parsedMode,
            feedId: this.FeedId
        );

        // Materialized with ToList so the empty check below does not run the query over the rows
        // twice.
        var tbody = (
            from e in executions
            select new StyledTableRow(
                new A(
                    ExecutionDetailsPage.BuildUrl(e.Execution_Id),
                    GetExecutionModeName(e)
                ),
                WUtil.FormatUtcDateTime(e.Start_Date, DateTimeFormat.Short),
                FormatDuration(e.Start_Date, e.End_Date),
                GetStatusBlock(e),
                GetRunStateBlock(e),
                new StyledTableCell()
            )
        ).ToList();
        return new StyledTable(
            new StyledTableHeaderRow("Type", "Start Date", "Duration", "Status", "Run State", new StyledTableHeaderCell()),
            tbody,
            new StyledTableRow("There are no executions that match the specified criteria.")
            {
                Visible = !tbody.Any()
            }
        )
        {
            ID = "jobs-history"
        };
    }

    /// <summary>
    /// Picks a label by mode code: O uses the execution type name; T prefixes the task type code
    /// with the feed name, or otherwise the connector name, and uses the bare code when the
    /// execution has neither; S and V get replication labels. Any other code falls back to the
    /// mode's registered name.
    /// </summary>
    private string GetExecutionModeName(Data.Tables.Executions_Extended e)
    {
        if (e.ExecutionMode_Code == "O")
            return e.ExecutionType_Name;

        if (e.ExecutionMode_Code == "T")
        {
            return (e.Feed_Name != null)
                ? e.Feed_Name + " " + e.ScheduledTaskType_Code
                : e.Connector_Id != null
                    ? e.Connector_Name + " " + e.ScheduledTaskType_Code
                    : e.ScheduledTaskType_Code;
        }

        if (e.ExecutionMode_Code == "S")
        {
            return e.Feed_Name + " Replication";
        }

        if (e.ExecutionMode_Code == "V")
        {
            return "System Replication";
        }

        return ExecutionMode.GetName(e.ExecutionMode_Code);
    }
    /// <summary>
    /// Maps S, W and E to Normal, Warning and Error badges, and only errors are drawn solid; any
    /// other code shows a muted Unknown.
    /// </summary>
    private static InfoBlock GetStatusBlock(Data.Tables.Executions_Extended e)
    {
        if (e.ExecutionStatus_Code == "S")
            return new InfoBlock("Normal") { BlockType = InfoBlockType.Inverse, Solid = false };
        if (e.ExecutionStatus_Code == "W")
            return new InfoBlock("Warning") { BlockType = InfoBlockType.Warning, Solid = false };
        if (e.ExecutionStatus_Code == "E")
            return new InfoBlock("Error") { BlockType = InfoBlockType.Error, Solid = true };

        return new InfoBlock("Unknown") { BlockType = InfoBlockType.Muted, Solid = false };
    }
    /// <summary>
    /// Maps C, X and P to Completed, Executing and Pending; an unrecognised code gets a plain info
    /// badge reading Unknown.
    /// </summary>
    private static InfoBlock GetRunStateBlock(Data.Tables.Executions_Extended e)
    {
        if (e.ExecutionRunState_Code == "C")
            return new InfoBlock("Completed") { BlockType = InfoBlockType.Inverse, Solid = false };
        if (e.ExecutionRunState_Code == "X")
            return new InfoBlock("Executing") { BlockType = InfoBlockType.Information, Solid = false };
        if (e.ExecutionRunState_Code == "P")
            return new InfoBlock("Pending") { BlockType = InfoBlockType.Custom, Solid = false };

        return InfoBlock.Info("Unknown");
    }
    /// <summary>
    /// A null end means the execution has not finished, shown as a dash.
    /// </summary>
    private static string FormatDuration(DateTime start, DateTime? end)
    {
        if (end == null)
            return "-";

        var duration = end.Value.Subtract(start);

        var totalSeconds = duration.TotalSeconds;
        // G2 keeps two significant digits, so 45.3 seconds shows as "45s" and 59.7 seconds rounds
        // to "60s".
        if (totalSeconds < 60)
            return $"{totalSeconds:G2}s";

        var totalMinutes = duration.TotalMinutes;
        // Whole minutes plus the seconds component: 150 seconds gives 2.5 minutes and shows as
        // "2min 30s".
        if (totalMinutes < 60)
            return $"{(int)totalMinutes}min {duration.Seconds}s";

        // Truncated hours plus the minutes component: 3700 seconds gives "1h 1min".
        return $"{(int)duration.TotalHours}h {duration.Minutes}min";
    }
    /// <summary>
    /// Same labelling as the T branch of GetExecutionModeName, except that the feed branch is
    /// chosen by FeedType_Name rather than Feed_Name.
    /// </summary>
    private static string GetScheduledTaskName(Data.Tables.ScheduledTasks_Extended t)
    {
        return (t.FeedType_Name != null)
            ? t.Feed_Name + " " + t.ScheduledTaskType_Code
            : t.Connector_Id != null
                ? t.Connector_Name + " " + t.ScheduledTaskType_Code
                : t.ScheduledTaskType_Code;
    }
}

/*
 * Lists executions on an administration page, filtered by optional query-string arguments for row
 * count, run state, status, type and feed. Each select control goes into the banner and is also
 * registered with a SimpleFilter in the head content, under the matching argument name and
 * together with the table it filters. BuildTableAsync turns the arguments into one query and
 * renders a row per execution through the formatting helpers below.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.ProGet.WebApplication.Pages.Executions;

[PageTitle("Executions"), CanonicalUrl("/executions")]
[SecuredTaskRequired(ProGetSecuredTask.Executions_Health)]
internal sealed class ExecutionsListPage : ProGetSimplePage
{
    /// <summary>
    /// Defaults to 25 when the argument is absent. The "25" option in the count select has an empty
    /// value, so choosing it leaves the argument out and this default applies.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int Count { get; set; } = 25;

    [QueryStringArgument(IsOptional = true)]
    public string? RunState { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Status { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Type { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public int? FeedId { get; set; }

    public static string BuildUrl(int? count = null, string? runState = null, string? status = null, string? type = null, int? feedId = null) => HttpArgumentProvider.BuildUrl<ExecutionsListPage>(
        Arg(nameof(Count), count),
        Arg(nameof(RunState), runState),
        Arg(nameof(Status), status),
        Arg(nameof(Type), type),
        Arg(nameof(FeedId), feedId)
    );

    protected override async Task CreateChildControlsAsync()
    {
        var ctlCount = new Select(new Option("25", ""), from i in new[] { 100, 250, 500, 1000 } select new Option(i.ToString()));

        var ctlRunStates = new Select(
            new Option("any run state", string.Empty),
            from v in Domains.ExecutionRunState.GetValues() select new Option(Domains.ExecutionRunState.GetName(v), v)
        );

        var ctlStatus = new Select(
            new Option("any status", string.Empty),
            from v in Domains.ExecutionStatus.GetValues() select new Option(Domains.ExecutionStatus.GetName(v), v)
        );

        // Type values come in three forms: empty for no filter, "S" for feed replication, or a
        // scheduled task id; BuildTableAsync tells them apart.
        var ctlType = new Select(
            new Option("any mode", string.Empty),
            new Option("Feed Replication", "S"),
            from t in await DB.ScheduledTasks_GetScheduledTasksAsync()
            select new Option(GetScheduledTaskName(t)!, t.ScheduledTask_Id.ToString())
        );

        var ctlFeed = new Select(
            new Option("any feed", string.Empty),
            from f in (await DB.Feeds_GetFeedsAsync(false)).OrderBy(f => f.Feed_Name)
            select new Option(f.Feed_Name, f.Feed_Id.ToString())
        );

        // The table is built before the filter because SimpleFilter is constructed around it.
        var content = await this.BuildTableAsync();

        this.HeadContent.Add(
            new SimpleFilter(content)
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
            new ContentContainer(content)
        );
    }

    private async Task<Element> BuildTableAsync()
    {
        // When this.Type yields a scheduled task id, the mode passed to the query is "T" together
        // with that id. Otherwise the Type text goes through AH.NullIf and is passed as the mode,
        // with no id.
        var scheduledTaskId = AH.ParseInt(this.Type);

        string? type;
        if (scheduledTaskId.HasValue)
        {
            type = "T";
        }
        else
        {
            type = AH.NullIf(this.Type, string.Empty);
        }

        var executions = await DB.Executions_GetExecutionsAsync(
            this.Count,
            scheduledTaskId,
            this.RunState,
            this.Status,
            type,
            null,
            this.FeedId
        );

        // Columns follow the header row below, and the trailing empty cell fills the header's
        // unlabeled last column.
        var rows = executions.Select(
                e => new StyledTableRow(
                        new A(ExecutionDetailsPage.BuildUrl(e.Execution_Id), GetExecutionModeName(e)),
                        WUtil.FormatUtcDateTime(e.Start_Date, DateTimeFormat.Short),
                        FormatDuration(e.Start_Date, e.End_Date),
                        GetStatusBlock(e),
                        GetRunStateBlock(e),
                        new StyledTableCell()
                    )
            )
            .ToList();

        // The no-results row is always added but is visible only when there are no execution rows.
        return new StyledTable(
                new StyledTableHeaderRow("Type", "Start Date", "Duration", "Status", "Run State", new StyledTableHeaderCell()),
                rows,
                new StyledTableRow("There are no executions that match the specified criteria.")
                {
                    Visible = !rows.Any()
                }
            )
            { ID = "jobs-history" };
    }

    /// <summary>
    /// Chooses the label by mode code. "O" uses the execution type name. "T" prefixes the task type
    /// code with the feed name, or with the connector name when a connector id exists. "S" appends
    /// " Replication" to the feed name. Any other code uses the domain's display name. Example:
    /// mode "T", feed "internal" and task code "X" give "internal X".
    /// </summary>
    private string? GetExecutionModeName(Executions_Extended e)
    {
        if (e.ExecutionMode_Code == "O")
        {
            return e.ExecutionType_Name!;
        }
        else if (e.ExecutionMode_Code == "T")
        {
            if (e.Feed_Name != null)
            {
                return e.Feed_Name + " " + e.ScheduledTaskType_Code;
            }
            else if (e.Connector_Id != null)
            {
                return e.Connector_Name + " " + e.ScheduledTaskType_Code;
            }
            else
            {
                return e.ScheduledTaskType_Code;
            }
        }
        else if (e.ExecutionMode_Code == "S")
        {
            return e.Feed_Name + " Replication";
        }
        else
        {
            return Domains.ExecutionMode.GetName(e.ExecutionMode_Code);
        }
    }

    /// <summary>
    /// Only "S", "W" and "E" get their own blocks, and only the error block is solid; any other
    /// code, including null, shows "Unknown".
    /// </summary>
    private static InfoBlock GetStatusBlock(Executions_Extended e)
    {
        if (e.ExecutionStatus_Code == "S")
        {
            return new InfoBlock("Normal") { BlockType = InfoBlockType.Completed, Solid = false };
        }
        else if (e.ExecutionStatus_Code == "W")
        {
            return new InfoBlock("Warning") { BlockType = InfoBlockType.Warning, Solid = false };
        }
        else if (e.ExecutionStatus_Code == "E")
        {
            return new InfoBlock("Error") { BlockType = InfoBlockType.Error, Solid = true };
        }
        else
        {
            return new InfoBlock("Unknown") { BlockType = InfoBlockType.Other, Solid = false };
        }
    }

    /// <summary>
    /// Maps "C", "X" and "P" to labelled blocks; anything else falls back to the InfoBlock.Info
    /// factory labelled "Unknown".
    /// </summary>
    private static InfoBlock GetRunStateBlock(Executions_Extended e)
    {
        if (e.ExecutionRunState_Code == "C")
        {
            return new InfoBlock("Completed") { BlockType = InfoBlockType.Completed, Solid = false };
        }
        else if (e.ExecutionRunState_Code == "X")
        {
            return new InfoBlock("Executing") { BlockType = InfoBlockType.Info, Solid = false };
        }
        else if (e.ExecutionRunState_Code == "P")
        {
            return new InfoBlock("Pending") { BlockType = InfoBlockType.Annotation, Solid = false };
        }
        else
        {
            return InfoBlock.Info("Unknown");
        }
    }

    /// <summary>
    /// A null end date shows "-". Under a minute, it prints total seconds to two significant
    /// digits, e.g. 42.3 gives "42s". Under an hour, it prints whole minutes plus the seconds
    /// component, e.g. 125 s gives "2min 5s". Longer runs give whole hours plus the minutes
    /// component, e.g. 3725 s gives "1h 2min".
    /// </summary>
    private static string FormatDuration(DateTime start, DateTime? end)
    {
        if (end == null)
            return "-";

        var diff = end.Value.Subtract(start);
        var totalSeconds = diff.TotalSeconds;
        if (totalSeconds < 60)
            return totalSeconds.ToString("G2") + "s";

        var totalMinutes = diff.TotalMinutes;
        if (totalMinutes < 60)
            return $"{(int)totalMinutes}min {diff.Seconds}s";

        return $"{(int)diff.TotalHours}h {diff.Minutes}min";
    }

    /// <summary>
    /// Follows the naming of the "T" branch in GetExecutionModeName, except that the feed branch is
    /// chosen by FeedType_Name being set; the result becomes the option text in the type select.
    /// </summary>
    private static string GetScheduledTaskName(ScheduledTasks_Extended t)
    {
        if (t.FeedType_Name != null)
        {
            return t.Feed_Name + " " + t.ScheduledTaskType_Code;
        }
        else if (t.Connector_Id != null)
        {
            return t.Connector_Name + " " + t.ScheduledTaskType_Code;
        }
        else
        {
            return t.ScheduledTaskType_Code;
        }
    }
}

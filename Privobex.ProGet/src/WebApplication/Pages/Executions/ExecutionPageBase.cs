/*
 * Base for execution pages: it binds ExecutionId from the query string and loads the matching
 * execution row lazily, on first access to ExecutionInfo, so each page instance looks it up at
 * most once. ValidatePrivileges uses that row to choose the required privilege. ExecutionData
 * flattens a row into display strings and flags, with FormatTimeSpan producing the run time.
 */
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Data;
using Privobex.Web.HttpArgs;
using Privobex.ProGet.Data.Domains;

namespace Privobex.ProGet.WebApplication.Pages.Executions;

internal abstract class ExecutionPageBase : ProGetSimplePage, IPrivilegesValidator
{
    private readonly Lazy<Executions_Extended> getExecution;

    protected ExecutionPageBase()
    {
        // The lambda reads ExecutionId only when Value is first accessed, so query-string binding
        // must have set it before then; Lazy also keeps a null result, so a missing row is not
        // queried again.
        this.getExecution = new Lazy<Executions_Extended>(() => DB.Executions_GetExecution(this.ExecutionId));
    }

    [QueryStringArgument]
    public int ExecutionId { get; set; }

    public Executions_Extended ExecutionInfo => this.getExecution.Value;

    public void ValidatePrivileges()
    {
        // With no execution row there is no feed to scope the check to, so administration rights
        // are required instead.
        if (this.ExecutionInfo is null)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageAdministration);
            return;
        }

        // handle a weird case where when this is a feed-level execution but somehow the Feed_Id isn't populated
        int? feedId = this.ExecutionInfo.Feed_Id;
        if (feedId is null && this.ExecutionInfo.Execution_Configuration != null && Persistence.TryDeserializeFromPersistedObjectXml<ProGet.Executions.DeleteFeedExecution>(this.ExecutionInfo.Execution_Configuration, out var config))
            feedId = config.FeedId;

        // feedId can still be null here when neither the row nor the configuration supplies one.
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeeds, feedId);
    }

    public sealed class ExecutionData
    {
        public string startTime { get; }
        public string endTime { get; }
        public string runTime { get; }
        public string relativeRunTime { get; }
        public string status { get; }
        public bool futureExecution { get; }
        public bool possiblyFrozenExecution { get; }
        public bool pendingCancellation { get; }
        public string createdBy { get; }

        private static string GetConflatedStatus(string runState, string status)
        {
            // Run state code "C" shows the more specific execution status name; any other run
            // state shows its own name.
            if (runState == "C")
                return Data.Domains.ExecutionStatus.GetName(status);
            else
                return ExecutionRunState.GetName(runState);
        }

        public ExecutionData(Executions_Extended execution)
        {
            this.startTime = WUtil.FormatUtcDateTime(execution.Start_Date, DateTimeFormat.Full);
            this.endTime = WUtil.FormatUtcDateTime(execution.End_Date, DateTimeFormat.Full);
            this.runTime = FormatTimeSpan((execution.End_Date ?? DateTime.UtcNow) - execution.Start_Date);
            this.relativeRunTime = AH.RelativeDate(execution.Start_Date, DateTime.UtcNow);
            this.status = GetConflatedStatus(execution.ExecutionRunState_Code, execution.ExecutionStatus_Code);
            // Both flags need run state "P": futureExecution when the start is over 1 second
            // ahead, possiblyFrozenExecution when it was over 20 seconds ago; e.g. a start 25
            // seconds ago gives false and true.
            this.futureExecution = execution.ExecutionRunState_Code == "P" && (execution.Start_Date - DateTime.UtcNow) > TimeSpan.FromSeconds(1);
            this.possiblyFrozenExecution = execution.ExecutionRunState_Code == "P" && execution.Start_Date.AddSeconds(20) < DateTime.UtcNow;
            this.createdBy = string.IsNullOrEmpty(execution.CreatedBy_User_Name) ? null : WUtil.FormatFriendlyUserActionTime(execution.CreatedBy_User_Name, execution.CreatedOn_Date, DateTimeFormat.Full);
            // True when a cancel date is set but the run state has not yet reached "C".
            this.pendingCancellation = execution.ExecutionRunState_Code != "C" && execution.CanceledOn_Date != null;
        }
    }

    /// <summary>
    /// Picks units by size: 8.4 seconds gives "8.4s" (G2 keeps two significant digits), 150 seconds
    /// gives "2min 30s", and 3 hours 5 minutes gives "3h 5min", dropping the seconds.
    /// </summary>
    protected static string FormatTimeSpan(TimeSpan time)
    {
        double seconds = time.TotalSeconds;
        if (seconds < 60)
            return $"{seconds:G2}s";

        double minutes = time.TotalMinutes;
        if (minutes < 60)
            return $"{(int)minutes}min {time.Seconds}s";

        return $"{(int)time.TotalHours}h {time.Minutes}min";
    }
}

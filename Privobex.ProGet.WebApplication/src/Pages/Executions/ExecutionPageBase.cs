/*
 * Gives execution pages a common base: ExecutionId bound from the query string, the matching
 * execution loaded on first use, and a privilege check chosen by whether that execution belongs to
 * a feed. ExecutionData turns one execution into display strings and flags, all measured against
 * the current UTC time, and FormatTimeSpan shortens durations for it.
 */
using System;
using Privobex.Diagnostics;
using Privobex.Web.HttpArgs;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Security;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Executions
{
    internal abstract class ExecutionPageBase : ProGetSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Both loaders read ExecutionId when they run, so ExecutionId must be set before
        /// ExecutionInfo is first read.
        /// </summary>
        private readonly LazyAsync<Executions_Extended> getExecution;

        protected ExecutionPageBase()
        {
            this.getExecution = new(
                () => DB.Executions_GetExecution(this.ExecutionId),
                () => DB.Executions_GetExecutionAsync(this.ExecutionId)
            );
        }

        [QueryStringArgument]
        public int ExecutionId { get; set; }

        public Executions_Extended? ExecutionInfo => this.getExecution.Value;

        /// <summary>
        /// A feed execution requires DeployPackage_UserFeed scoped to that feed; an execution with
        /// no feed, or no execution at all, requires ViewAdministration.
        /// </summary>
        public void ValidatePrivileges()
        {
            var feedId = this.ExecutionInfo?.Feed_Id;
            WebUserContext.ValidatePrivileges(
                feedId is not null ? ProGetSecuredTask.DeployPackage_UserFeed : ProGetSecuredTask.ViewAdministration,
                feedId
            );
        }

        /// <summary>
        /// G2 keeps two significant digits: 9.87s gives "9.9s" and 45.3s gives "45s"; 125s gives
        /// "2min 5s"; 3h 7min gives "3h 7min".
        /// </summary>
        protected static string FormatTimeSpan(TimeSpan time)
        {
            var seconds = time.TotalSeconds;
            if (seconds < 60)
                return $"{seconds:G2}s";
            else
            {
                var minutes = time.TotalMinutes;
                if (minutes < 60)
                    return $"{(int)minutes}min {time.Seconds}s";
                else
                    return $"{(int)time.TotalHours}h {time.Minutes}min";
            }
        }

        public sealed class ExecutionData
        {
            public ExecutionData(Executions_Extended execution)
            {

                this.startTime = WUtil.FormatUtcDateTime(execution.Start_Date, DateTimeFormat.Full);
                this.endTime = WUtil.FormatUtcDateTime(execution.End_Date, DateTimeFormat.Full);
                var endTime = execution.End_Date ?? DateTime.UtcNow;
                this.runTime = FormatTimeSpan(endTime - execution.Start_Date);
                this.relativeRunTime = AH.RelativeDate(execution.Start_Date, DateTime.UtcNow);
                this.status = GetConflatedStatus(execution.ExecutionRunState_Code, execution.ExecutionStatus_Code);
                // Duration is absolute, so this is true for a pending execution whose start is
                // more than one second away in either direction.
                this.futureExecution = execution.ExecutionRunState_Code == "P" && execution.Start_Date.Subtract(DateTime.UtcNow).Duration() > TimeSpan.FromSeconds(1);
                // A pending execution whose start passed more than 20 seconds ago is flagged.
                this.possiblyFrozenExecution = execution.ExecutionRunState_Code == "P" && execution.Start_Date.AddSeconds(20) < DateTime.UtcNow;
                this.createdBy = string.IsNullOrEmpty(execution.CreatedBy_User_Name) ? null : WUtil.FormatFriendlyUserActionTime(execution.CreatedBy_User_Name, execution.CreatedOn_Date, DateTimeFormat.Full);
                // A cancel date with a status other than "C" means cancellation was requested but
                // has not finished.
                this.pendingCancellation = execution.ExecutionStatus_Code != "C" && execution.CanceledOn_Date != null;
            }

            public string startTime { get; }
            public string endTime { get; }
            public string runTime { get; }
            public string relativeRunTime { get; }
            public string? status { get; }
            public bool futureExecution { get; }
            public bool possiblyFrozenExecution { get; }
            public bool pendingCancellation { get; }
            public string? createdBy { get; }

            /// <summary>
            /// Once the run state is "C" the execution status name is shown; otherwise the run
            /// state name is shown.
            /// </summary>
            static string GetConflatedStatus(string runState, string status)
            {
                return runState == "C" ? Privobex.ProGet.Data.Domains.ExecutionStatus.GetName(status) : Privobex.ProGet.Data.Domains.ExecutionRunState.GetName(runState);
            }
        }
    }
}

/*
 * Gathers a snapshot of a running execution for polling callers: the live status reported by the
 * ProGet service plus the log entries stored from a given sequence number on. GetStatusAsync
 * starts the database read, then asks the service, then waits for the logs, so both lookups
 * overlap. A failed service call does not fail the snapshot; it is recorded in ServiceError and
 * the status fields stay null. NextMinimumEntrySeq is the sequence a caller passes as seq on its
 * next poll.
 */
using Privobex.Diagnostics;
using Privobex.ProGet.Executions;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.Pages.Executions;

internal sealed class ExecutionStatus
{
    private ExecutionStatus(ActiveExecutionStatus status, List<ExecutionLogEntry> log, int seq, bool serviceError)
    {
        // status is null when the service call threw, which leaves CurrentOperation and
        // PercentComplete null.
        this.CurrentOperation = status?.CurrentOperation;
        this.PercentComplete = status?.OverallPercentComplete;
        this.Log = log.AsReadOnly();
        this.NextMinimumEntrySeq = seq;
        this.ServiceError = serviceError;
    }

    public OperationStatus CurrentOperation { get; }
    public int? PercentComplete { get; }
    public int NextMinimumEntrySeq { get; }
    public IReadOnlyList<ExecutionLogEntry> Log { get; }
    public bool ServiceError { get; }

    public static async Task<ExecutionStatus> GetStatusAsync(int executionId, int seq, bool includeDebug)
    {
        ActiveExecutionStatus status = null;
        bool serviceError = false;

        // Started but not awaited yet, so the database query runs while the service call below is
        // awaited.
        var logsTask = GetLogsAsync(executionId, seq, includeDebug);
        try
        {
            status = await ProGetServiceMessenger.GetExecutionStatusAsync(executionId).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch
        {
            // Every exception from the service is swallowed here; an exception from the log query
            // still propagates at the await below.
            serviceError = true;
        }

        var (statusLog, lastSeq) = await logsTask.ConfigureAwait(continueOnCapturedContext: false);
        return new ExecutionStatus(status, statusLog, lastSeq, serviceError);
    }

    private static async Task<Tuple<List<ExecutionLogEntry>, int>> GetLogsAsync(int executionId, int seq, bool includeDebug)
    {
        using (var db = new Context())
        {
            var rawLogs = await db.Executions_GetPartialExecutionLogAsync(
                executionId: executionId,
                minEntrySeq: seq,
                includeDebug: includeDebug
            ).ConfigureAwait(continueOnCapturedContext: false);
            var statusLog = new List<ExecutionLogEntry>(rawLogs.Count);
            // Starts at the requested seq, so when no rows come back the caller's next minimum
            // stays unchanged.
            var lastId = seq;
            // Sorted so lastId ends as the highest sequence read; for rows 12 and 11 with seq 10,
            // entries come out as 11 then 12 and 12 is returned.
            foreach (var e in rawLogs.OrderBy(e => e.LogEntry_Sequence))
            {
                lastId = e.LogEntry_Sequence;
                // Stored log text is a byte array and is decoded as UTF-8.
                statusLog.Add(new ExecutionLogEntry((MessageLevel)e.LogEntry_Level, PrivobexLib.UTF8Encoding.GetString(e.LogEntry_Text)));
            }

            return Tuple.Create(statusLog, lastId);
        }
    }
}

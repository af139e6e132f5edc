/*
 * Builds one polling snapshot of an execution by combining live progress from the service
 * messenger with log entries read from the database for a starting sequence number.
 * NextMinimumEntrySeq carries the highest sequence read, or the input sequence when none was read.
 * A failed service call is reported through ServiceError instead of an exception, and the log is
 * still returned.
 */
using Privobex.Diagnostics;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Messaging;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.Pages.Executions;

internal sealed class ExecutionStatus
{
    private ExecutionStatus(ActiveExecutionStatus? status, List<ExecutionLogEntry> log, int seq, bool serviceError)
    {
        this.CurrentOperation = status?.CurrentOperation;
        this.PercentComplete = status?.OverallPercentComplete;
        this.Log = log.AsReadOnly();
        this.NextMinimumEntrySeq = seq;
        this.ServiceError = serviceError;
    }

    public OperationStatus? CurrentOperation { get; }
    public int? PercentComplete { get; }
    public int NextMinimumEntrySeq { get; }
    public IReadOnlyList<ExecutionLogEntry> Log { get; }
    public bool ServiceError { get; }

    public static async Task<ExecutionStatus> GetStatusAsync(int executionId, int seq, bool includeDebug)
    {
        ActiveExecutionStatus? status = null;
        bool serviceError = false;
        // Started before the service call is awaited, so the database read and the message
        // round-trip overlap.
        var logsTask = GetLogsAsync(executionId, seq, includeDebug);

        try
        {
            status = (ActiveExecutionStatus)await ProGetServiceMessenger.Messenger.SendMessageWithResponseAsync(new GetExecutionStatusMessage(executionId)).ConfigureAwait(false);
        }
        catch
        {
            // Any failure lands here, including a reply that is not an ActiveExecutionStatus;
            // status stays null, so CurrentOperation and PercentComplete come out null.
            serviceError = true;
        }

        var (log, endSeq) = await logsTask.ConfigureAwait(false);

        return new(status, log, endSeq, serviceError);
    }

    private static async Task<(List<ExecutionLogEntry> log, int endSeq)> GetLogsAsync(int executionId, int seq, bool includeDebug)
    {
        using var db = new Data.DB.Context();
        var dbEntries = await db.Executions_GetPartialExecutionLogAsync(executionId, seq, includeDebug).ConfigureAwait(false);
        var log = new List<ExecutionLogEntry>(dbEntries.Count);

        // Example: entries with sequences 7, 5 and 6 are sorted, so endSeq ends at 7; with no
        // entries it stays at the seq that was passed in.
        var endSeq = seq;
        foreach (var e in dbEntries.OrderBy(e => e.LogEntry_Sequence))
        {
            endSeq = e.LogEntry_Sequence;
            // Log text is stored as bytes and decoded as UTF-8, and the level code is cast
            // straight to MessageLevel.
            log.Add(new((MessageLevel)e.LogEntry_Level, PrivobexLib.UTF8Encoding.GetString(e.LogEntry_Text)));
        }

        return (log, endSeq);
    }
}

internal sealed class ExecutionLogEntry
{
    public ExecutionLogEntry(MessageLevel level, string message)
    {
        this.Level = level;
        this.Message = message;
    }

    public MessageLevel Level { get; }
    public string Message { get; }
}

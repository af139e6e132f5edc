/*
 * Turns a stored execution record into a runnable object and runs it, writing its log and
 * completion back to the database. CreateAsync picks the kind by execution mode: "O" becomes a
 * manual execution, "T" a scheduled task found by ID and type code, and a canceled, unknown or
 * unresolvable record becomes a CompletedExecution that only logs an error. Callers then run
 * ExecuteAsync, may call Cancel and GetStatus meanwhile, and dispose the object afterwards. Feed
 * replication has its own class with a watchdog that cancels a stalled transfer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Executions;
using Privobex.ProGet.ScheduledTasks;
using Privobex.Serialization;

namespace Privobex.ProGet.Service.Executions;

internal abstract class ActiveExecution : IDisposable
{
    protected ActiveExecution()
    {
    }

    public abstract string Description { get; }

    public event EventHandler? ExecutionCompleted;

    public static async Task<ActiveExecution> CreateAsync(Executions_Extended exec)
    {
        ArgumentNullException.ThrowIfNull(exec);
        // Builds an already-finished execution holding one error message; its status code "E" is
        // passed on completion, so a bad record still gets a log entry and is closed.
        ActiveExecution Empty(string message) => new CompletedExecution(exec.Execution_Id, "E", [new LogMessageEventArgs(MessageLevel.Error, message)]);

        // A cancellation date short-circuits to an error execution whatever the mode.
        if (exec.CanceledOn_Date != null)
            return Empty("Execution was canceled before it could be started.");

        if (exec.ExecutionMode_Code == "O")
        {
            return new ActiveManualExecution(exec);
        }
        else if (exec.ExecutionMode_Code == "T")
        {
            // Loads every scheduled task and filters in memory by ID; no match yields null and an
            // error execution.
            var dbTask = (await DB.ScheduledTasks_GetScheduledTasksAsync())
                .FirstOrDefault(t => t.ScheduledTask_Id == exec.ScheduledTask_Id);

            if (dbTask == null)
                return Empty($"Invalid scheduled job (ID={exec.ScheduledTask_Id}).");

            // The type code is matched, ignoring case, against the cached map built by
            // GetScheduledTasks.
            var taskType = ActiveScheduledTaskExecution.GetScheduledTaskType(dbTask.ScheduledTaskType_Code);
            if (taskType == null)
                return Empty("Invalid scheduled job type: " + dbTask.ScheduledTaskType_Code);

            // Needs a public parameterless constructor on the task type; the cast holds because
            // the map holds only subclasses of ScheduledTaskBase.
            var scheduledTask = (ScheduledTaskBase)Activator.CreateInstance(taskType)!;
            return new ActiveScheduledTaskExecution(exec, dbTask, scheduledTask);
        }
        else
        {
            return Empty("Execution type " + exec.ExecutionMode_Code + " is invalid.");
        }
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Handlers run synchronously on the calling thread.
    /// </summary>
    public void RaiseExecutionCompleted()
    {
        this.ExecutionCompleted?.Invoke(this, EventArgs.Empty);
    }
    protected virtual void Dispose(bool disposing)
    {
    }

    public abstract ActiveExecutionStatus GetStatus();
    public abstract void Cancel();
    public abstract Task ExecuteAsync();

    /// <summary>
    /// Collects messages under a lock on the list; GetMessages returns a copy so callers can
    /// enumerate while logging goes on.
    /// </summary>
    private sealed class MyMaybeLogger : ILogSink
    {
        private readonly List<IMessage> messages = [];

        public IMessage[] GetMessages()
        {
            lock (this.messages)
                return [.. this.messages];
        }

        public void Log(IMessage message)
        {
            lock (messages)
                this.messages.Add(message);
        }
    }

    /// <summary>
    /// Replays a fixed list of messages into a new root log scope, then completes the execution
    /// with the given status code; Cancel does nothing and status is always empty.
    /// </summary>
    private sealed class CompletedExecution(int executionId, string? statusCode, IEnumerable<IMessage> messages) : ActiveExecution
    {
        /// <summary>
        /// Copied up front so the later replay does not depend on the caller's enumerable.
        /// </summary>
        private readonly List<IMessage> messages = messages.ToList();

        public override string Description => $"Execution ({executionId})";
        public override void Cancel()
        {
        }
        public override async Task ExecuteAsync()
        {
            using var db = new DB.Context();
            try
            {
                // Every entry below is attached to this root scope's sequence number.
                var rootSequence = (await db.Executions_CreateLogScopeAsync(executionId, Array.Empty<byte>(), null, DateTime.UtcNow, null)).Value;
                foreach (var message in this.messages)
                {
                    await db.Executions_AddLogEntryAsync(
                        executionId,
                        rootSequence,
                        (int)message.Level,
                        PrivobexLib.UTF8Encoding.GetBytes(message.Message ?? string.Empty),
                        DateTime.UtcNow
                    );
                }
            }
            finally
            {
                // Runs even if logging throws, so the execution is still completed.
                await db.Executions_CompleteExecutionAsync(executionId, statusCode);
            }
        }
        public override ActiveExecutionStatus GetStatus() => new();
    }
}

/// <summary>
/// Runs one feed replication while a background watchdog compares the replicator's heartbeat with
/// the configured timeout and cancels through the shared token source.
/// </summary>
internal sealed class ActiveFeedSyncExecution(int executionId, int rootLogScope, Replication.FeedReplicator feedReplicator, DateTime startTime) : ActiveExecution
{
    private readonly CancellationTokenSource cancellationTokenSource = new();
    private volatile bool completed;

    public override string Description => "Replicating " + feedReplicator.FeedName + " feed...";

    public override async Task ExecuteAsync()
    {
        // Fire-and-forget; the watchdog loop ends once completed is set in the finally block
        // below.
        _ = Task.Run(this.CheckTimeoutAsync);

        try
        {
            await feedReplicator.ReplicateAsync(executionId, rootLogScope, this.cancellationTokenSource.Token);

            // Records the start time, not the finish, and only when replication returns without
            // throwing.
            await DB.Feeds_SetLastSyncDateAsync(feedReplicator.FeedId, startTime);
        }
        catch (Exception ex)
        {
            // Exceptions, cancellation included, are logged to the root scope rather than
            // rethrown, so the finally block still completes the execution.
            await DB.Executions_AddLogEntryAsync(executionId, rootLogScope, (int)MessageLevel.Error, PrivobexLib.UTF8Encoding.GetBytes("Unhandled exception: " + ex.ToString()), DateTime.UtcNow);
        }
        finally
        {
            // Volatile so the watchdog sees the change and stops polling.
            completed = true;
            await DB.Executions_CompleteExecutionAsync(executionId);
        }
    }
    public override void Cancel()
    {
        this.cancellationTokenSource.Cancel();
    }
    public override ActiveExecutionStatus GetStatus()
    {
        return feedReplicator?.GetStatus() ?? new ActiveExecutionStatus();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            feedReplicator?.Dispose();
            this.cancellationTokenSource.Dispose();
        }

        base.Dispose(disposing);
    }

    private async Task CheckTimeoutAsync()
    {
        // A timeout of zero or less disables the watchdog.
        if (ProGetConfig.Service.FeedReplicationTransferTimeout <= 0)
            return;

        while (!this.completed)
        {
            var lastAction = feedReplicator.LastHeartBeat;
            // Example: with a timeout of 10, a heartbeat 11 minutes old triggers one cancel; the
            // IsCancellationRequested check keeps an earlier manual cancel from being handled
            // again here.
            if (DateTime.UtcNow.Subtract(lastAction) > new TimeSpan(0, ProGetConfig.Service.FeedReplicationTransferTimeout, 0) && !this.cancellationTokenSource.IsCancellationRequested)
            {
                this.Cancel();
                if (ProGetConfig.Service.CrashServiceOnReplicationTimeout)
                {
                    // After cancelling, the job gets ten seconds to finish before the process is
                    // terminated.
                    await Task.Delay(10000);
                    if (!this.completed)
                        Environment.FailFast($"Feed replication job (ID={executionId}) was stuck and Service.CrashServiceOnReplicationTimeout was set to true.");
                }

                break;
            }

            // The heartbeat is polled every five seconds.
            await Task.Delay(5000);
        }
    }
}

internal sealed class ActiveManualExecution(Executions_Extended exec) : ActiveExecution
{
    private readonly CancellationTokenSource tokenSource = new();
    private ManualExecution? instance;

    public override string Description => exec.ExecutionType_Name;

    public override ActiveExecutionStatus GetStatus()
    {
        // instance stays null until the persisted configuration is deserialized, so status is
        // empty before then.
        return this.instance?.GetProgress() ?? new ActiveExecutionStatus();
    }
    public override void Cancel()
    {
        this.tokenSource?.Cancel();
    }
    public override async Task ExecuteAsync()
    {
        try
        {
            // The outer try ensures completion is recorded even if creating the log scope fails.
            var execLogScope = (await DB.Executions_CreateLogScopeAsync(exec.Execution_Id, Array.Empty<byte>(), null, DateTime.UtcNow, null)).Value;

            using var logger = new ManualExecutionLogScope(exec.Execution_Id, execLogScope);
            try
            {
                // Deserialization errors are caught below and logged like any run failure.
                var execution = (ManualExecution)Persistence.DeserializeFromPersistedObjectXml(exec.Execution_Configuration)!;
                this.instance = execution;

                await execution.ExecuteAsync(new Context(exec.Execution_Id, this.tokenSource.Token, logger));
            }
            catch (Exception ex)
            {
                logger.LogError("Unhandled exception: " + ex.ToString());
                // Also written to the service-wide log with the type name and full exception text.
                Logger.Log(MessageLevel.Error, $"Unhandled exception in execution #{exec.Execution_Id}: {ex.Message}", exec.ExecutionType_Name, ex.ToString(), ex);
            }
        }
        finally
        {
            await DB.Executions_CompleteExecutionAsync(exec.Execution_Id);
        }
    }

    protected override void Dispose(bool disposing)
    {
        this.tokenSource.Dispose();

        base.Dispose(disposing);
    }

    private sealed class Context(int executionId, CancellationToken cancellationToken, ManualExecutionLogScope log) : IManualExecutionContext
    {
        public int ExecutionId { get; } = executionId;
        public CancellationToken CancellationToken { get; } = cancellationToken;
        public ManualExecutionLogScope Log { get; } = log;
    }
}

internal sealed partial class ActiveScheduledTaskExecution(Executions_Extended exec, ScheduledTasks_Extended dbTask, ScheduledTaskBase scheduledTask) : ActiveExecution
{
    /// <summary>
    /// Built once on first lookup; Lazy's default mode makes that initialization thread-safe.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Type>> ScheduledTaskTypes = new(GetScheduledTasks);
    private readonly Executions_Extended exec = exec;
    private readonly ScheduledTasks_Extended dbTask = dbTask;
    private readonly ScheduledTaskBase scheduledTask = scheduledTask;
    private readonly CancellationTokenSource cancellationTokenSource = new();

    public override string Description => this.dbTask.ScheduledTaskType_Code;

    public static Type? GetScheduledTaskType(string typeCode) => ScheduledTaskTypes.Value.GetValueOrDefault(typeCode);
    public override void Cancel()
    {
        this.cancellationTokenSource.Cancel();
    }
    public override ActiveExecutionStatus GetStatus() => new();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            this.cancellationTokenSource.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Scans only the assembly holding ScheduledTaskBase for public concrete subclasses whose
    /// attribute gives a non-blank type code.
    /// </summary>
    private static Dictionary<string, Type> GetScheduledTasks()
    {
        var tasks = typeof(ScheduledTaskBase).Assembly.GetExportedTypes()
            .Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(ScheduledTaskBase)))
            .Select(t => new { t, a = t.GetCustomAttribute<ScheduledTaskPropertiesAttribute>() })
            .Where(a => a.a != null && !string.IsNullOrWhiteSpace(a.a.ScheduledTaskTypeCode))
            .Select(a => new KeyValuePair<string, Type>(a.a!.ScheduledTaskTypeCode, a.t))
            .ToList();

        var dictionary = new Dictionary<string, Type>(tasks.Count, StringComparer.OrdinalIgnoreCase);

        // The indexer means a duplicate code, compared ignoring case, keeps the last type instead
        // of throwing.
        foreach (var task in tasks)
            dictionary[task.Key] = task.Value;

        return dictionary;
    }
}

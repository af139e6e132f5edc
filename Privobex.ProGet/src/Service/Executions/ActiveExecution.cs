/*
 * Abstract base for executions the service runs. CreateAsync chooses the subclass from
 * ExecutionMode_Code: "O" gives a manual execution, and "T" looks up the scheduled task by ID and
 * creates an instance of its type by reflection. A canceled execution, an unknown task or an
 * unknown mode instead yields a CompletedExecution; when that is executed, it writes the error to
 * the log and closes the record with status "E". Subclasses implement ExecuteAsync, GetStatus and
 * Cancel, and report log activity through SetMessageTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions;
using Privobex.ProGet.ScheduledTasks;
#nullable enable
namespace Privobex.ProGet.Service.Executions
{
    internal abstract class ActiveExecution : IDisposable
    {
        /// <summary>
        /// Raised only through RaiseExecutionCompleted; nothing in this base class raises it on its
        /// own.
        /// </summary>
        public event EventHandler? ExecutionCompleted;

        /// <summary>
        /// Stays null until a subclass calls SetMessageTime.
        /// </summary>
        public DateTime? LastLogMessageTime { get; private set; }
        public abstract string Description { get; }

        /// <summary>
        /// Bad input other than a null record does not throw; it returns an execution that records
        /// the failure when run.
        /// </summary>
        public static async Task<ActiveExecution> CreateAsync(Data.Tables.Executions_Extended exec)
        {
            if (exec == null)
                throw new ArgumentNullException(nameof(exec));

            // A cancellation stamped before start turns into an error entry and status "E" rather
            // than a run.
            if (exec.CanceledOn_Date != null)
                return fail("Execution was canceled before it could be started.");

            if (exec.ExecutionMode_Code == "O")
            {
                return new ActiveManualExecution(exec);
            }
            else if (exec.ExecutionMode_Code == "T")
            {
                var dbTasks = await DB.ScheduledTasks_GetScheduledTasksAsync();
                // Loads every scheduled task and matches on ID; an ID that matches none leads to
                // the failure path.
                var dbTask = dbTasks.FirstOrDefault(t => t.ScheduledTask_Id == exec.ScheduledTask_Id);
                if (dbTask == null)
                    return fail($"Invalid scheduled job (ID={exec.ScheduledTask_Id}).");

                // A null result means the type code maps to no known task type.
                var taskType = ActiveScheduledTaskExecution.GetScheduledTaskType(dbTask.ScheduledTaskType_Code);
                if (taskType == null)
                    return fail("Invalid scheduled job type: " + dbTask.ScheduledTaskType_Code);

                // The type needs a public parameterless constructor for Activator; the cast throws
                // if the created object is not a ScheduledTaskBase.
                var task = (ScheduledTaskBase)Activator.CreateInstance(taskType)!;
                return new ActiveScheduledTaskExecution(exec, dbTask, task);
            }
            else
            {
                return fail("Execution type " + exec.ExecutionMode_Code + " is invalid.");
            }

            // Captures exec, so each failure execution carries the ID of the execution that was
            // requested.
            ActiveExecution fail(string message)
            {
                return new CompletedExecution(
                    executionId: exec.Execution_Id,
                    statusCode: "E",
                    messages: [new LogMessageEventArgs(MessageLevel.Error, message)]
                );
            }
        }

        /// <summary>
        /// Standard dispose pattern; subclasses release their resources by overriding
        /// Dispose(bool).
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Called after the task has completed.
        /// </summary>
        public void RaiseExecutionCompleted() => this.ExecutionCompleted?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// Returns status information.
        /// </summary>
        public abstract ActiveExecutionStatus GetStatus();
        /// <summary>
        /// Called when an execution has been requested to terminate.
        /// </summary>
        public abstract void Cancel();
        /// <summary>
        /// Called to run the task.
        /// </summary>
        public abstract Task ExecuteAsync();

        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Protected so that subclasses can pass it as a callback, as ActiveManualExecution does
        /// for its log scope.
        /// </summary>
        protected void SetMessageTime(DateTime time) => this.LastLogMessageTime = time;

        /// <summary>
        /// Logs any messages to the database, then marks the execution as completed using the specified status.
        /// </summary>
        private sealed class CompletedExecution : ActiveExecution
        {
            private readonly int executionId;
            private readonly List<IMessage> messages;
            /// <summary>
            /// Passed unchanged to Executions_CompleteExecutionAsync; the factory sets it to "E".
            /// </summary>
            private readonly string? statusCode;

            public CompletedExecution(int executionId, string? statusCode, IEnumerable<IMessage> messages)
            {
                this.executionId = executionId;
                this.statusCode = statusCode;
                this.messages = messages.ToList();
            }

            public override string Description => $"Execution ({this.executionId})";

            public override void Cancel()
            {
            }
            public override async Task ExecuteAsync()
            {
                using var db = new DB.Context();
                try
                {
                    // Creates the root log scope that the messages below are written into; .Value
                    // throws if no sequence comes back.
                    int rootSequence = (await db.Executions_CreateLogScopeAsync(this.executionId, Array.Empty<byte>(), null!, DateTime.UtcNow, null!))!.Value;
                    foreach (var message in this.messages)
                    {
                        // A null message text is stored as an empty UTF-8 byte array.
                        await db.Executions_AddLogEntryAsync(this.executionId, rootSequence, (int?)message.Level, Encoding.UTF8.GetBytes(message.Message ?? string.Empty), DateTime.UtcNow);
                    }
                }
                finally
                {
                    // In a finally block, so the execution is still marked complete with the
                    // stored status if logging throws.
                    await db.Executions_CompleteExecutionAsync(this.executionId, this.statusCode);
                }
            }

            public override ActiveExecutionStatus GetStatus() => new ActiveExecutionStatus();
        }

        /// <summary>
        /// Log and GetMessages lock the same list, so concurrent writers cannot corrupt it and
        /// GetMessages returns a snapshot copy.
        /// </summary>
        private sealed class MyMaybeLogger : ILogSink
        {
            private readonly List<IMessage> messages = new List<IMessage>();

            public IMessage[] GetMessages()
            {
                lock (this.messages)
                    return this.messages.ToArray();
            }

            public void Log(IMessage message)
            {
                lock (this.messages)
                    this.messages.Add(message);
            }
        }
    }
}

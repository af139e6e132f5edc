/*
 * Runs one scheduled task as an execution. ExecuteAsync opens a database log scope, routes the
 * task's MessageLogged output into it, and runs the task with a context holding the task row, the
 * execution row and a cancellation token. Cancel signals that token, and GetStatus reads the
 * task's StatusMessage and PercentComplete while it runs. The execution is marked complete in the
 * finally block whether the task succeeds, throws, or the log scope cannot be created.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Executions;
using Privobex.ProGet.ScheduledTasks;
#nullable enable
namespace Privobex.ProGet.Service.Executions
{
    /// <summary>
    /// Runs one scheduled task instance and forwards its messages to the execution's log scope.
    /// </summary>
    internal sealed class ActiveScheduledTaskExecution : ActiveExecution
    {
        private Executions_Extended execution;
        private ScheduledTasks_Extended dbTask;
        private ScheduledTaskBase scheduledTask;
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public ActiveScheduledTaskExecution(Executions_Extended exec, ScheduledTasks_Extended dbTask, ScheduledTaskBase scheduledTask)
        {
            this.execution = exec;
            this.dbTask = dbTask;
            this.scheduledTask = scheduledTask;
        }

        public override string Description => this.dbTask.ScheduledTaskType_Code;
        public string ScheduledTaskTypeCode => this.dbTask.ScheduledTaskType_Code;

        /// <summary>
        /// Returns null for a code with no registered task type instead of throwing.
        /// </summary>
        public static Type? GetScheduledTaskType(string typeCode) => ScheduledTaskBase.ScheduledTaskTypes.Value.GetValueOrDefault(typeCode);

        public override async Task ExecuteAsync()
        {
            try
            {
                // The new scope id becomes the parent of every message the task logs.
                var logScope = (await DB.Executions_CreateLogScopeAsync(this.execution.Execution_Id, Array.Empty<byte>(), null!, DateTime.UtcNow, null!))!.Value;
                // The log scope is disposed when the try block ends, before the finally block
                // completes the execution in the database.
                using var log = new ManualExecutionLogScope(this.execution.Execution_Id, logScope, this.SetMessageTime);
                // Hooked up before ExecuteAsync so messages from the start of the task reach the
                // database log.
                this.scheduledTask.MessageLogged = log.Log;
                try
                {
                    await this.scheduledTask.ExecuteAsync(new ScheduledTaskContext(this.dbTask, this.execution, this.cancellationTokenSource.Token));
                }
                catch (Exception ex)
                {
                    // Unlike manual executions, task failures are written only to the execution
                    // log.
                    log.LogError("Unhandled exception: " + ex);
                }
            }
            finally
            {
                await DB.Executions_CompleteExecutionAsync(this.execution.Execution_Id, null);
            }
        }
        public override void Cancel() => this.cancellationTokenSource.Cancel();
        /// <summary>
        /// A null StatusMessage gives a status with no operation, while PercentComplete is passed
        /// through as is.
        /// </summary>
        public override ActiveExecutionStatus GetStatus() => new ActiveExecutionStatus(this.scheduledTask.StatusMessage is { } message ? new OperationStatus(message) : null, this.scheduledTask.PercentComplete);

        protected override void Dispose(bool disposing)
        {
            // Only the token source is disposed here; the task and the rows passed to the
            // constructor are not.
            if (disposing)
                this.cancellationTokenSource.Dispose();
            base.Dispose(disposing);
        }
    }
}

/*
 * Runs a manual execution whose stored XML configuration is deserialized into a ManualExecution.
 * It is handed a context holding the execution ID, a cancellation token and a log scope that
 * reports message times back to LastLogMessageTime. Failures are written to both the execution log
 * and the general logger, and the record is completed in every case.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Executions;
using Privobex.Serialization;
#nullable enable
namespace Privobex.ProGet.Service.Executions
{
    internal sealed class ActiveManualExecution : ActiveExecution
    {
        private readonly Executions_Extended execution;
        private readonly CancellationTokenSource tokenSource;
        /// <summary>
        /// Null until deserialization succeeds; until then GetStatus returns an empty status.
        /// </summary>
        private ManualExecution? instance;

        public ActiveManualExecution(Executions_Extended exec)
        {
            this.execution = exec;
            this.tokenSource = new CancellationTokenSource();
        }

        public override string Description => this.execution.ExecutionType_Name!;

        public override ActiveExecutionStatus GetStatus() => this.instance?.GetProgress() ?? new ActiveExecutionStatus();

        public override void Cancel() => this.tokenSource.Cancel();

        public override async Task ExecuteAsync()
        {
            try
            {
                // Created outside the inner try, so a failure here is not logged, though the outer
                // finally still completes the record.
                var logScope = (await DB.Executions_CreateLogScopeAsync(this.execution.Execution_Id, Array.Empty<byte>(), null!, DateTime.UtcNow, null!))!.Value;
                // Disposed when the outer try block exits, before the finally completes the
                // record.
                using var log = new ManualExecutionLogScope(this.execution.Execution_Id, logScope, this.SetMessageTime);
                try
                {
                    // The cast throws if the configuration is not a ManualExecution; the catch
                    // below logs that like any other failure.
                    var instance = (ManualExecution)Persistence.DeserializeFromPersistedObjectXml(this.execution.Execution_Configuration);
                    this.instance = instance;
                    await instance.ExecuteAsync(new Context(this.execution.Execution_Id, this.tokenSource.Token, log));
                }
                catch (Exception ex)
                {
                    // Goes to this execution's own log scope.
                    log.LogError("Unhandled exception: " + ex);
                    // Also goes to the general logger, with the execution type name as the
                    // category.
                    Logger.Log(MessageLevel.Error, $"Unhandled exception in execution #{this.execution.Execution_Id}: " + ex.Message, this.execution.ExecutionType_Name, ex.ToString(), ex);
                }
            }
            finally
            {
                // Completes with a null status code in every case, failure included.
                await DB.Executions_CompleteExecutionAsync(this.execution.Execution_Id, null);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the token source whatever the disposing flag.
            this.tokenSource.Dispose();
            base.Dispose(disposing);
        }

        private sealed class Context : IManualExecutionContext
        {
            public Context(int executionId, CancellationToken cancellationToken, ManualExecutionLogScope log)
            {
                this.ExecutionId = executionId;
                this.CancellationToken = cancellationToken;
                this.Log = log;
            }

            public int ExecutionId { get; }
            public CancellationToken CancellationToken { get; }
            public ManualExecutionLogScope Log { get; }
        }
    }
}

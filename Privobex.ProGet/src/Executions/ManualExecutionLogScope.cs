/*
 * Writes execution log messages and nested log scopes to the database. Each scope holds the
 * execution id and its own sequence number. CreateChildScope registers a new scope in the database
 * under this scope's sequence and wraps it in a new instance. Disposing a scope records its
 * completion once. One static lock serializes these database writes across all instances. After
 * disposal, messages are dropped and CreateChildScope throws.
 */
using System;
using Privobex.Data;
using Privobex.Diagnostics;

namespace Privobex.ProGet.Executions;

public sealed class ManualExecutionLogScope : ILogSink, IDisposable
{
    /// <summary>
    /// Static, so every scope of every execution shares the one lock.
    /// </summary>
    private static readonly object LogLock = new();

    private readonly int executionId;
    private readonly int sequence;
    /// <summary>
    /// Called with the UTC time of each message that gets logged; child scopes share it.
    /// </summary>
    private readonly Action<DateTime> setMessageTime;

    private bool disposed;

    public int Sequence => this.sequence;

    public ManualExecutionLogScope(int executionId, int sequence, Action<DateTime> setMessageTime)
    {
        this.executionId = executionId;
        this.sequence = sequence;
        this.setMessageTime = setMessageTime;
    }

    public void Log(IMessage message)
    {
        // Null messages and blank text are ignored without touching the database.
        if (this.disposed || string.IsNullOrWhiteSpace(message?.Message))
            return;

        var now = DateTime.UtcNow;
        this.setMessageTime(now);
        lock (LogLock)
        {
            ProGet.Data.DB.Executions_AddLogEntry(this.executionId, this.sequence, (int)message.Level, (VarBinaryInput)PrivobexLib.UTF8Encoding.GetBytes(message.Message), now);
        }
    }

    public ManualExecutionLogScope CreateChildScope(string name)
    {
        if (this.disposed)
            throw new ObjectDisposedException(nameof(ManualExecutionLogScope));
        lock (LogLock)
        {
            // The database assigns the child's sequence and stores this scope's sequence as its
            // parent.
            int childSequence = ProGet.Data.DB.Executions_CreateLogScope(this.executionId, (VarBinaryInput)PrivobexLib.UTF8Encoding.GetBytes(name), this.sequence, DateTime.UtcNow, null).Value;
            return new ManualExecutionLogScope(this.executionId, childSequence, this.setMessageTime);
        }
    }

    void IDisposable.Dispose()
    {
        if (!this.disposed)
        {
            lock (LogLock)
            {
                // The disposed flag is set only after the completion write, so a later Dispose
                // call does nothing.
                ProGet.Data.DB.Executions_CompleteLogScope(this.executionId, this.sequence, DateTime.UtcNow);
            }
            this.disposed = true;
        }
    }
}

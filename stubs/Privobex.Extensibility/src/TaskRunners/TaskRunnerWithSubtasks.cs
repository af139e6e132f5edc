// Stand-in for the maker's task runner library: a task runner that hands pieces of its work to
// subtasks running in the background.
using System.Collections.Concurrent;
using Privobex.Diagnostics;
using Privobex.TaskRunners;

namespace Privobex;

/// <summary>
/// A task runner whose runs start subtasks, each keyed by an id. A subtask runs in the background
/// until it ends, after the run that started it has returned; while a subtask with an id is still
/// running, another with that id is not started.
/// </summary>
public abstract class TaskRunnerWithSubtasks<TId> : TaskRunner where TId : notnull
{
    private readonly ConcurrentDictionary<TId, SubtaskContext> subtasks = new();

    /// <param name="contextData">The object the subtask works on (a feed or connector, for
    /// example); it is given as context with every message the subtask logs.</param>
    protected void StartSubtask(TId id, Func<SubtaskContext, Task> run, string description, object? contextData = null)
    {
        var context = new SubtaskContext(this, id, description, contextData, this.StoppingToken);
        if (!this.subtasks.TryAdd(id, context))
        {
            this.LogDebug($"Subtask {id} is still running; not starting it again.");
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await run(context).ConfigureAwait(false);
            }
            catch (Exception ex) when (!context.CancellationToken.IsCancellationRequested)
            {
                context.LogError($"Unhandled exception in subtask {id}: {ex.Message}", ex);
            }
            finally
            {
                this.subtasks.TryRemove(id, out _);
            }
        });
    }

    private protected override IEnumerable<TaskRunnerSubtaskStatus> GetSubtasks()
    {
        return this.subtasks.Values
            .Select(s => new TaskRunnerSubtaskStatus(s.Id.ToString(), s.StartTime, s.Description))
            .ToList();
    }

    /// <summary>
    /// One running subtask: its id, and the log and cancellation it runs with.
    /// </summary>
    public sealed class SubtaskContext : ILogSink
    {
        private readonly TaskRunner runner;
        private readonly object? contextData;

        internal SubtaskContext(TaskRunner runner, TId id, string description, object? contextData, CancellationToken cancellationToken)
        {
            this.runner = runner;
            this.Id = id;
            this.Description = description;
            this.contextData = contextData;
            this.CancellationToken = cancellationToken;
        }

        public TId Id { get; }
        public string Description { get; }
        public DateTimeOffset StartTime { get; } = DateTimeOffset.UtcNow;
        public CancellationToken CancellationToken { get; }

        public void Log(IMessage message)
        {
            Logger.Log(new LogMessage(message.Level, message.Message, message.Category ?? this.runner.DisplayName, message.Details, message.ContextData ?? this.contextData, (message as IDetailedMessage)?.Exception));
        }
    }
}

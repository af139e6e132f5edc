// Stand-in for the maker's task runner library: a background task that the task runner manager
// runs on a fixed interval.
using System.ComponentModel;
using System.Reflection;
using System.Threading.Channels;
using Privobex.Diagnostics;
using Privobex.TaskRunners;

namespace Privobex;

/// <summary>
/// A background task run by a <see cref="TaskRunnerManager"/>: first after <see cref="StartupDelay"/>,
/// then every <see cref="TimedInterval"/>, or at once when asked to run now. Its name is its
/// [DisplayName], and everything it logs goes to the global log under that name.
/// </summary>
public abstract class TaskRunner : ILogSink
{
    private readonly IMessage logTemplate;
    private readonly Channel<object?> runRequests = Channel.CreateUnbounded<object?>();
    private readonly Lock statusLock = new();
    private DateTimeOffset? lastRunTime;
    private DateTimeOffset? nextRunTime;
    private bool initialized;

    protected TaskRunner()
    {
        this.DisplayName = this.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.GetType().Name;
        this.logTemplate = Logger.CreateTemplate(this.DisplayName, null);
    }

    internal string DisplayName { get; }
    public abstract TimeSpan TimedInterval { get; }
    /// <summary>
    /// The wait before the first run, so that runners do not all start while the service is still
    /// starting.
    /// </summary>
    public virtual TimeSpan StartupDelay => TimeSpan.FromSeconds(30);
    /// <summary>
    /// When true, the runner is skipped on nodes that are not the primary node.
    /// </summary>
    public virtual bool ExecuteOnlyWhenPrimary => true;
    public TaskRunnerManager? Manager { get; internal set; }

    /// <summary>
    /// Cancelled when the manager stops; subtasks run under it.
    /// </summary>
    private protected CancellationToken StoppingToken { get; private set; }

    public void Log(IMessage message) => Logger.Log(message, this.logTemplate);

    /// <summary>
    /// Runs before the first run on this node, and again before the next run until it succeeds.
    /// </summary>
    protected virtual Task InitializeAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    protected abstract Task RunAsync(object? arguments, CancellationToken cancellationToken);

    /// <summary>
    /// Asks for a run as soon as possible, with the given arguments, instead of waiting for the
    /// interval.
    /// </summary>
    internal void RunNow(object? arguments) => this.runRequests.Writer.TryWrite(arguments);

    internal TaskRunnerStatus GetStatus()
    {
        using (this.statusLock.EnterScope())
        {
            return new TaskRunnerStatus(this.DisplayName, this.lastRunTime, this.nextRunTime, this.GetSubtasks());
        }
    }

    private protected virtual IEnumerable<TaskRunnerSubtaskStatus> GetSubtasks() => [];

    internal async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        this.StoppingToken = cancellationToken;
        var wait = this.StartupDelay;
        try
        {
            while (true)
            {
                this.SetTimes(this.lastRunTime, DateTimeOffset.UtcNow + wait);
                var arguments = await this.WaitForRunAsync(wait, cancellationToken).ConfigureAwait(false);

                if (!this.ExecuteOnlyWhenPrimary || this.Manager?.IsPrimary != false)
                {
                    this.SetTimes(DateTimeOffset.UtcNow, null);
                    try
                    {
                        if (!this.initialized)
                        {
                            await this.InitializeAsync(cancellationToken).ConfigureAwait(false);
                            this.initialized = true;
                        }

                        await this.RunAsync(arguments, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                    {
                        this.LogError($"Unhandled exception in {this.DisplayName}: {ex.Message}", ex);
                    }
                }

                wait = this.TimedInterval;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Returns when the wait is over or a run was asked for, with that run's arguments (null for a
    /// timed run).
    /// </summary>
    private async Task<object?> WaitForRunAsync(TimeSpan wait, CancellationToken cancellationToken)
    {
        if (this.runRequests.Reader.TryRead(out var arguments))
            return arguments;

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var delay = Task.Delay(wait, cts.Token);
        var request = this.runRequests.Reader.WaitToReadAsync(cts.Token).AsTask();
        await Task.WhenAny(delay, request).ConfigureAwait(false);
        cts.Cancel();
        cancellationToken.ThrowIfCancellationRequested();

        return this.runRequests.Reader.TryRead(out arguments) ? arguments : null;
    }

    private void SetTimes(DateTimeOffset? lastRunTime, DateTimeOffset? nextRunTime)
    {
        using (this.statusLock.EnterScope())
        {
            this.lastRunTime = lastRunTime;
            this.nextRunTime = nextRunTime;
        }
    }
}

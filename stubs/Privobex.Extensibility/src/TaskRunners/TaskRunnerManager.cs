// Stand-in for the maker's task runner library: the manager that runs a fixed set of task runners
// until it is stopped.
using Privobex.TaskRunners;

namespace Privobex;

/// <summary>
/// Runs each of its task runners on the runner's own schedule until cancelled. A runner that fails
/// logs the failure and runs again at its next time; the other runners are not affected.
/// </summary>
public class TaskRunnerManager
{
    public TaskRunnerManager(params TaskRunner[] taskRunners)
    {
        this.TaskRunners = Array.AsReadOnly((TaskRunner[])taskRunners.Clone());
        foreach (var runner in this.TaskRunners)
            runner.Manager = this;
    }

    public IReadOnlyList<TaskRunner> TaskRunners { get; }
    /// <summary>
    /// Runners with ExecuteOnlyWhenPrimary set run only while this is true.
    /// </summary>
    public virtual bool IsPrimary => true;

    /// <summary>
    /// Completes when the token is cancelled and every runner loop has ended.
    /// </summary>
    public Task RunAsync(CancellationToken cancellationToken) => Task.WhenAll(this.TaskRunners.Select(r => Task.Run(() => r.RunLoopAsync(cancellationToken), CancellationToken.None)));

    public TaskRunnerStatus[] GetStatus() => [.. this.TaskRunners.Select(r => r.GetStatus())];

    /// <summary>
    /// Starts a run of the runner with this display name (any casing) now; an unknown name does
    /// nothing.
    /// </summary>
    public void RunNow(string name, object? arguments = null)
    {
        this.TaskRunners.FirstOrDefault(r => string.Equals(r.DisplayName, name, StringComparison.OrdinalIgnoreCase))?.RunNow(arguments);
    }
}

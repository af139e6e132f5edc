using System.Threading.Tasks;

namespace Privobex.ProGet.Executions;

/// <summary>
/// Base for background jobs that the engine runs once and can poll for progress.
/// </summary>
public abstract class ManualExecution
{
    /// <summary>
    /// Executes the manual execution.
    /// </summary>
    /// <param name="context">Information about the currently executing task.</param>
    /// <returns>Asynchronous task object that signals when the execution is complete.</returns>
    public abstract Task ExecuteAsync(IManualExecutionContext context);

    /// <summary>
    /// Gets progress information.
    /// </summary>
    /// <returns>Progress information or null if not supported.</returns>
    public virtual ActiveExecutionStatus GetProgress()
    {
        // Null tells the caller that this job reports no progress.
        return null;
    }
}

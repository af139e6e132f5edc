using System.Threading;

namespace Privobex.ProGet.Executions;

/// <summary>
/// What a manual execution runs with: its execution id, the log scope its messages go to and the
/// token that cancels it.
/// </summary>
public interface IManualExecutionContext
{
    int ExecutionId { get; }
    CancellationToken CancellationToken { get; }
    ManualExecutionLogScope Log { get; }
}

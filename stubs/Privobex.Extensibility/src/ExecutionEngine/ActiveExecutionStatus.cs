// Stand-in for the maker's execution engine: the progress an active execution reports while it runs.
namespace Privobex.ExecutionEngine;

/// <summary>
/// Progress of a running execution: the current operation and the overall percentage, both optional.
/// </summary>
public sealed class ActiveExecutionStatus
{
    public ActiveExecutionStatus()
    {
    }
    public ActiveExecutionStatus(string message, int? percentage = null)
        : this(new OperationStatus(message), percentage)
    {
    }
    public ActiveExecutionStatus(OperationStatus? status, int? percentage)
    {
        this.CurrentOperation = status;
        this.OverallPercentComplete = percentage;
    }

    public OperationStatus? CurrentOperation { get; }
    public int? OverallPercentComplete { get; }
}

/// <summary>
/// What an execution is doing now, with the progress of that step when it is known.
/// </summary>
public sealed class OperationStatus(string message, Executer.StatementProgress? progress = null)
{
    public string Message { get; } = message;
    public Executer.StatementProgress? Progress { get; } = progress;
}

using System.Threading;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.ScheduledTasks;

/// <summary>
/// What a scheduled job runs with: its database row, the execution it runs under and the token that
/// cancels it.
/// </summary>
public sealed class ScheduledTaskContext(ScheduledTasks_Extended data, Executions_Extended execution, CancellationToken cancellationToken)
{
    public ScheduledTasks_Extended Data { get; } = data;
    public int ExecutionId => execution.Execution_Id;
    public int? FeedId => this.Data.Feed_Id;
    public int? ConnectorId => this.Data.Connector_Id;
    public CancellationToken CancellationToken { get; } = cancellationToken;
}

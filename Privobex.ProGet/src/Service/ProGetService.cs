using Privobex.ProGet.ClusterManagement;
using Privobex.ProGet.Messaging;
using Privobex.ProGet.Service.TaskRunners;
using Microsoft.Extensions.Hosting;

#nullable enable

namespace Privobex.ProGet.Service;

/// <summary>
/// Runs the task runners and answers the messages the web application sends to the service.
/// </summary>
internal sealed class ProGetService : BackgroundService
{
    /// <summary>
    /// Windows service name under which the service is registered.
    /// </summary>
    private const string DefaultServiceName = "INEDOPROGETSVC";

    public static string Name => DefaultServiceName;

    public static string FriendlyName => "ProGet Service";

    public static string Description => "Runs ProGet's background tasks such as scheduled jobs, executions and replication.";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var manager = ProGetTaskRunnerManager.Create();
        ProGetServiceMessengerServer.Manager = manager;

        // A web application in this process sends its messages straight here; in high
        // availability mode the messages of other nodes arrive through the database queue.
        InternalMessageQueue.Instance.HandleServiceMessage = m => HandleMessageAsync(manager, m);
        DatabaseMessageQueue? queue = null;
        if (ProGetConfig.Service.HighAvailabilityMode && await ClusterNodeConfiguration.GetOrUpdateServiceId(true) is int nodeId)
        {
            queue = new DatabaseMessageQueue(nodeId, m => HandleMessageAsync(manager, m));
            queue.StartListening();
        }

        try
        {
            await manager.RunAsync(stoppingToken);
        }
        finally
        {
            InternalMessageQueue.Instance.HandleServiceMessage = null;
            ProGetServiceMessengerServer.Manager = null;
            queue?.Dispose();
        }
    }

    private static Task<object?> HandleMessageAsync(ProGetTaskRunnerManager manager, object message)
    {
        switch (message)
        {
            case GetExecutionStatusMessage m:
                return Task.FromResult<object?>(manager.TaskRunners.OfType<ExecutionDispatcherRunner>().FirstOrDefault()?.GetExecutionStatus(m.ExecutionId));

            case GetExecuterStatusMessage:
                return Task.FromResult<object?>(manager.GetStatus());

            case RunExecuterMessage m:
                // Runners are named by their display names, e.g. "Execution Dispatch".
                manager.RunNow(m.ExecuterName, m.Arguments);
                break;

            case RestartServiceMessage:
                RestartMan.RestartProcess();
                break;
        }

        return Task.FromResult<object?>(null);
    }
}

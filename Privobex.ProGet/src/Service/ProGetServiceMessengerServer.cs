using Privobex.ProGet.Service.TaskRunners;

#nullable enable

namespace Privobex.ProGet.Service;

/// <summary>
/// The service side of the service messenger: answers the health checks of a web application
/// running in the same process from the task runners of the running service.
/// </summary>
internal static class ProGetServiceMessengerServer
{
    /// <summary>
    /// Set while the service runs; null in a process without the service, where nothing counts as
    /// stuck.
    /// </summary>
    public static ProGetTaskRunnerManager? Manager { get; set; }

    public static bool HasStuckExecution() => Manager?.TaskRunners.OfType<ExecutionDispatcherRunner>().Any(r => r.HasStuckExecution()) == true;

    /// <summary>
    /// A task runner has stalled when its scheduled run is more than 30 minutes overdue, the same
    /// limit at which the JSON health report asks for a service restart.
    /// </summary>
    public static bool HasStuckTaskRunner() => Manager?.GetStatus().Any(s => s.NextRunTime <= DateTimeOffset.UtcNow.AddMinutes(-30)) == true;
}

using System.Reflection;
using Privobex.Diagnostics;

namespace Privobex.ProGet.ScheduledTasks;

/// <summary>
/// Base for the jobs that the scheduled job dispatcher queues by their cron expression and the
/// execution dispatcher then runs. Each job type carries a [ScheduledTaskProperties] attribute.
/// </summary>
public abstract class ScheduledTaskBase : ILogSink
{
    /// <summary>
    /// The non-abstract job types of this assembly keyed by their type code; the lookup ignores
    /// case.
    /// </summary>
    public static readonly Lazy<Dictionary<string, Type>> ScheduledTaskTypes = new(GetScheduledTaskTypes);

    /// <summary>
    /// Receives every message the job logs; set by the execution that runs it.
    /// </summary>
    public Action<IMessage>? MessageLogged { get; set; }

    /// <summary>
    /// What the task is doing now and how far along it is, shown while it runs.
    /// </summary>
    public string? StatusMessage { get; set; }
    public int? PercentComplete { get; set; }

    public abstract Task ExecuteAsync(ScheduledTaskContext context);

    public void Log(IMessage message) => this.MessageLogged?.Invoke(message);

    private static Dictionary<string, Type> GetScheduledTaskTypes()
    {
        var types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in typeof(ScheduledTaskBase).Assembly.GetTypes())
        {
            if (type.IsAbstract || !type.IsSubclassOf(typeof(ScheduledTaskBase)))
                continue;

            var code = type.GetCustomAttribute<ScheduledTaskPropertiesAttribute>()?.ScheduledTaskTypeCode;
            if (!string.IsNullOrWhiteSpace(code))
                types[code] = type;
        }

        return types;
    }
}

namespace Privobex.ProGet.ScheduledTasks;

/// <summary>
/// Declares a scheduled job type: its code, what it does, the cron expression a new job gets, and
/// whether one job exists for the whole system, per feed or per connector.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ScheduledTaskPropertiesAttribute(string scheduledTaskTypeCode, string description, string defaultCronExpression, ScheduledTaskScope scope) : Attribute
{
    public string ScheduledTaskTypeCode { get; } = scheduledTaskTypeCode;
    public string Description { get; } = description;
    public string DefaultCronExpression { get; } = defaultCronExpression;
    public ScheduledTaskScope Scope { get; } = scope;
    /// <summary>
    /// A job created for this type starts out inactive.
    /// </summary>
    public bool InactiveByDefault { get; set; }
    /// <summary>
    /// Per-feed and per-connector jobs are created only for feeds or connectors of this type.
    /// </summary>
    public string? RestrictToFeedType { get; set; }
}

/// <summary>
/// Global and System are two names for the one scope: a single job for the whole instance.
/// </summary>
public enum ScheduledTaskScope
{
    Global,
    System = Global,
    Feed,
    Connector
}

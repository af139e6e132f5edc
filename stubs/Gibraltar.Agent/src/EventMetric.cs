// Stand-in for the Loupe (Gibraltar) agent: event metrics, samples of a class marked
// [EventMetric] whose [EventMetricValue] properties are recorded each time one is written.
using System.Globalization;
using System.Reflection;

namespace Gibraltar.Agent.Metrics;

public enum SummaryFunction
{
    Count,
    Average,
    Sum,
    RunningAverage,
    RunningSum,
    Min,
    Max
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
public sealed class EventMetricAttribute(string namespaceName, string categoryName, string counterName) : Attribute
{
    public string NamespaceName { get; } = namespaceName;
    public string CategoryName { get; } = categoryName;
    public string CounterName { get; } = counterName;
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method)]
public sealed class EventMetricValueAttribute(string name, SummaryFunction summaryFunction, string? unitCaption) : Attribute
{
    public string Name { get; } = name;
    public SummaryFunction SummaryFunction { get; } = summaryFunction;
    public string? UnitCaption { get; } = unitCaption;
    public string? Caption { get; set; }
}

public static class EventMetric
{
    /// <summary>
    /// Records a sample of <paramref name="metricData"/> in the session: the metric's
    /// namespace, category and name, then each value as name=value (a TimeSpan in milliseconds).
    /// Nothing is recorded without a session.
    /// </summary>
    public static void Write(object metricData)
    {
        ArgumentNullException.ThrowIfNull(metricData);
        if (!Log.IsSessionStarted)
            return;

        var type = metricData.GetType();
        var metric = type.GetCustomAttribute<EventMetricAttribute>()
            ?? throw new ArgumentException($"{type.FullName} is not marked with [EventMetric].", nameof(metricData));

        var values = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Select(p => (Property: p, Attribute: p.GetCustomAttribute<EventMetricValueAttribute>()))
            .Where(v => v.Attribute != null)
            .Select(v => v.Attribute!.Name + "=" + Format(v.Property.GetValue(metricData)));

        Log.Write([metric.NamespaceName, metric.CategoryName, metric.CounterName, .. values]);
    }

    private static string? Format(object? value) => value switch
    {
        TimeSpan t => t.TotalMilliseconds.ToString(CultureInfo.InvariantCulture),
        Exception ex => ex.GetType().FullName + ": " + ex.Message,
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString()
    };
}

#nullable enable

namespace Privobex.ProGet.Notifiers;

/// <summary>
/// Outcome of sending one notification. ResultCode is what is recorded for the dispatch ("S" for
/// success, "F" for failure, "W" for a warning); results without a code are not recorded.
/// </summary>
public sealed class NotificationDispatchResults
{
    private NotificationDispatchResults(string? resultCode, string? detailsText)
    {
        this.ResultCode = resultCode;
        this.DetailsText = detailsText;
    }

    /// <summary>
    /// The notification was sent.
    /// </summary>
    public static NotificationDispatchResults Success { get; } = new("S", null);
    /// <summary>
    /// The notifier could not send anything (not configured, or not available in this edition).
    /// </summary>
    public static NotificationDispatchResults NotDispatched { get; } = new(null, null);
    /// <summary>
    /// E-mail notifications need the Enterprise edition.
    /// </summary>
    public static NotificationDispatchResults NotEnterprise { get; } = new("W", "Dispatching emails is only available in ProGet Enterprise.");
    /// <summary>
    /// The activity did not meet the notifier's condition, so nothing was sent.
    /// </summary>
    public static NotificationDispatchResults Skipped { get; } = new(null, null);

    public string? ResultCode { get; }
    public string? DetailsText { get; }

    public static NotificationDispatchResults Error(string? details) => new("F", details);
}

using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data.Tables;
using Privobex.Serialization;

namespace Privobex.ProGet.Notifiers;

/// <summary>
/// Notifies about API keys that expire within DaysBefore days, or expired within the last
/// DaysAfter days; an unset bound leaves that side open. Personal keys are included only once
/// expired, and only with IncludeExpiredPersonalKeys.
/// </summary>
public sealed class ApiKeyExpiringNotifier : Notifier<IApiKeyActivity>
{
    [Persistent]
    public int? DaysBefore { get; set; }
    [Persistent]
    public int? DaysAfter { get; set; }
    [Persistent]
    public bool IncludeExpiredPersonalKeys { get; set; }

    public override string Description => "API Key Expiring";
    protected override string DefaultWebhookContent => "$ToJson(%(apiKeys: @ApiKeys))";
    protected override string DefaultEmailSubject => "API keys expiring";
    protected override string DefaultEmailBody => "The following API keys are expiring: @ApiKeys";

    public override bool HandlesActivity(IActivity activity) => activity is IApiKeyActivity a && a.ApiKeys.Count > 0;

    public override IActivity PreProcessActivity(IActivity activity)
    {
        if (activity is not IApiKeyActivity keys)
            return activity;

        var now = DateTime.UtcNow;
        return new ExpiringKeysActivity(
            keys.FeedId,
            keys.ApiKeys.Where(k => k.Expiration_Date is DateTime expires
                && (this.DaysBefore == null || expires <= now.AddDays(this.DaysBefore.Value))
                && (this.DaysAfter == null || expires >= now.AddDays(-this.DaysAfter.Value))
                && (k.ApiKey?.ApiKeyType != ApiKeyType.Personal || (this.IncludeExpiredPersonalKeys && expires <= now))).ToList()
        );
    }

    private sealed record ExpiringKeysActivity(FeedId? FeedId, IList<Data.Tables.ApiKeys> ApiKeys) : IApiKeyActivity;
}

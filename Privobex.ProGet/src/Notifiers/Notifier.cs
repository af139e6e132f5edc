using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.ProGet.Policies;
using Privobex.Serialization;

#nullable enable

namespace Privobex.ProGet.Notifiers;

/// <summary>
/// A stored notifier: which activities it reacts to (set by the subclass), an optional condition,
/// and how it notifies (an e-mail, or a webhook: custom, Slack or Teams). Texts are templates
/// evaluated against the activity when the notification is sent.
/// </summary>
public abstract class Notifier : ILogSink
{
    [Persistent]
    public string? EmailTo { get; set; }
    [Persistent]
    public string? EmailSubject { get; set; }
    [Persistent]
    public string? EmailBody { get; set; }
    /// <summary>
    /// Also records the e-mail as an in-app notification.
    /// </summary>
    [Persistent]
    public bool DispatchNotification { get; set; }

    /// <summary>
    /// Null for a custom webhook; "slack", "teams-workflow", or the older "teams" build the request
    /// from the texts below.
    /// </summary>
    [Persistent]
    public string? WebhookTemplate { get; set; }
    [Persistent]
    public string? WebhookUrl { get; set; }
    [Persistent]
    public string? WebhookMethod { get; set; }
    [Persistent]
    public string? WebhookHeaders { get; set; }
    [Persistent]
    public string? WebhookContent { get; set; }
    [Persistent]
    public string? TeamsTitle { get; set; }
    [Persistent]
    public string? TeamsText { get; set; }
    [Persistent]
    public string? SlackText { get; set; }

    /// <summary>
    /// Package name pattern (* matches any text); with ConditionVersion, a version pattern too.
    /// </summary>
    [Persistent]
    public string? ConditionPackage { get; set; }
    [Persistent]
    public string? ConditionVersion { get; set; }
    /// <summary>
    /// Lowest CVSS base score of a vulnerability.
    /// </summary>
    [Persistent]
    public decimal? ConditionVulnScore { get; set; }
    /// <summary>
    /// Highest PVRS category (1 is the most severe) of a vulnerability.
    /// </summary>
    [Persistent]
    public int? ConditionVulnCategory { get; set; }
    /// <summary>
    /// A variable expression, e.g. "$FeedType == NuGet" or "$FeedType != npm"; without a
    /// comparison its value must be true.
    /// </summary>
    [Persistent]
    public string? ConditionAdvanced { get; set; }

    /// <summary>
    /// What the notifier reacts to, as shown in the notifier list.
    /// </summary>
    public abstract string Description { get; }

    protected abstract string DefaultWebhookContent { get; }
    protected abstract string DefaultEmailSubject { get; }
    protected abstract string DefaultEmailBody { get; }

    public abstract bool HandlesActivity(IActivity activity);

    /// <summary>
    /// Lets a notifier narrow an activity before HandlesActivity is asked.
    /// </summary>
    public virtual IActivity PreProcessActivity(IActivity activity) => activity;

    /// <summary>
    /// Sends the e-mail when EmailTo is set, otherwise the webhook; nothing is sent when the
    /// condition is not met.
    /// </summary>
    public async Task<NotificationDispatchResults> DispatchNotificationAsync(ActivityDispatchContext context)
    {
        if (!await this.MeetsConditionAsync(context).ConfigureAwait(false))
            return NotificationDispatchResults.Skipped;

        return !string.IsNullOrEmpty(this.EmailTo)
            ? await this.DispatchEmailAsync(context).ConfigureAwait(false)
            : await this.DispatchWebhookAsync(context).ConfigureAwait(false);
    }

    /// <summary>
    /// The URL, header and content templates of the webhook request, or null when no URL is set.
    /// </summary>
    public (string Url, string Headers, string Content)? CreateWebhook()
    {
        if (string.IsNullOrEmpty(this.WebhookUrl))
            return null;

        const string json = "Content-Type: application/json";
        return this.WebhookTemplate switch
        {
            "slack" => (this.WebhookUrl, json, ToJson(new Dictionary<string, object> { ["text"] = AH.CoalesceString(this.SlackText, this.DefaultEmailBody)! })),
            "teams" => (this.WebhookUrl, json, ToJson(new Dictionary<string, object>
            {
                ["@type"] = "MessageCard",
                ["@context"] = "https://schema.org/extensions",
                ["summary"] = AH.CoalesceString(this.TeamsTitle, this.DefaultEmailSubject)!,
                ["title"] = AH.CoalesceString(this.TeamsTitle, this.DefaultEmailSubject)!,
                ["text"] = AH.CoalesceString(this.TeamsText, this.DefaultEmailBody)!
            })),
            "teams-workflow" => (this.WebhookUrl, json, ToJson(new Dictionary<string, object>
            {
                ["type"] = "message",
                ["attachments"] = new object[]
                {
                    new Dictionary<string, object>
                    {
                        ["contentType"] = "application/vnd.microsoft.card.adaptive",
                        ["content"] = new Dictionary<string, object>
                        {
                            ["type"] = "AdaptiveCard",
                            ["version"] = "1.4",
                            ["body"] = new object[]
                            {
                                new Dictionary<string, object> { ["type"] = "TextBlock", ["size"] = "Large", ["weight"] = "Bolder", ["wrap"] = true, ["text"] = AH.CoalesceString(this.TeamsTitle, this.DefaultEmailSubject)! },
                                new Dictionary<string, object> { ["type"] = "TextBlock", ["wrap"] = true, ["text"] = AH.CoalesceString(this.TeamsText, this.DefaultEmailBody)! }
                            }
                        }
                    }
                }
            })),
            _ => (this.WebhookUrl, this.WebhookHeaders ?? string.Empty, AH.CoalesceString(this.WebhookContent, this.DefaultWebhookContent)!)
        };
    }

    /// <summary>
    /// The recipient, subject and body templates of the e-mail, or null when no recipient is set.
    /// </summary>
    public (string To, string Subject, string Body)? CreateEmail()
    {
        if (string.IsNullOrEmpty(this.EmailTo))
            return null;

        return (this.EmailTo, AH.CoalesceString(this.EmailSubject, this.DefaultEmailSubject)!, AH.CoalesceString(this.EmailBody, this.DefaultEmailBody)!);
    }

    void ILogSink.Log(IMessage message) => Logger.Log(message);

    private async Task<bool> MeetsConditionAsync(ActivityDispatchContext context)
    {
        var package = (context.Activity as IPackageActivity)?.PackageMetadata;
        if (this.ConditionPackage != null && (package == null || !IsMatch(package.Name, this.ConditionPackage)))
            return false;
        if (this.ConditionVersion != null && (package == null || !IsMatch(package.Version?.ToString(), this.ConditionVersion)))
            return false;

        var vulnerability = (context.Activity as IVulnerabilityActivity)?.Vulnerability;
        if (this.ConditionVulnScore != null && !(vulnerability?.CvssScores.FirstOrDefault()?.BaseScore >= this.ConditionVulnScore))
            return false;
        if (this.ConditionVulnCategory != null && !(vulnerability?.GetPvrsCategory(PolicyMan.GetRiskProfile(context.Activity.FeedId?.Id)).Category <= this.ConditionVulnCategory))
            return false;

        if (!string.IsNullOrWhiteSpace(this.ConditionAdvanced))
        {
            var m = Regex.Match(this.ConditionAdvanced, "^(?<left>.*?)(?<op>==|!=)(?<right>.*)$", RegexOptions.Singleline);
            if (!m.Success)
                return string.Equals(await EvaluateAsync(this.ConditionAdvanced).ConfigureAwait(false), bool.TrueString, StringComparison.OrdinalIgnoreCase);

            bool equal = string.Equals(await EvaluateAsync(m.Groups["left"].Value).ConfigureAwait(false), await EvaluateAsync(m.Groups["right"].Value).ConfigureAwait(false), StringComparison.OrdinalIgnoreCase);
            if (equal != (m.Groups["op"].Value == "=="))
                return false;
        }

        return true;

        async Task<string> EvaluateAsync(string text) => (await ProcessedString.Parse(text.Trim()).EvaluateValueAsync(context).ConfigureAwait(false)).AsString().Trim();
    }

    private static bool IsMatch(string? value, string pattern) => value != null && Regex.IsMatch(value, "^" + Regex.Escape(pattern.Trim()).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);

    private static string ToJson(object value) => JsonSerializer.Serialize(value);
}

/// <summary>
/// A notifier for one kind of activity.
/// </summary>
public abstract class Notifier<TActivity> : Notifier where TActivity : IActivity
{
    public override bool HandlesActivity(IActivity activity) => activity is TActivity;
}

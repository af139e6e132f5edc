/*
 * Daily, unless the check policy is "Disabled", asks the product update service for the latest
 * version and raises a notification once for each newer version it sees. The last version seen is
 * stored in ProGetConfig.Updates.LatestVersion and compared on the next run, which suppresses
 * repeat notifications. With the "Major" policy, only a higher major version is notified, but the
 * version is still recorded.
 */
using System.ComponentModel;
using System.Threading;
using System.Xml.Linq;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Quartz;

namespace Privobex.ProGet.Service.TaskRunners;

[DisplayName("Update Checker")]
[Description("Periodically checks for updated versions of ProGet.")]
internal sealed class UpdateCheckerRunner : TaskRunner
{
    public override TimeSpan TimedInterval => TimeSpan.FromDays(1);

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        var policy = ProGetConfig.Updates.CheckPolicy;
        if (string.Equals(policy, "Disabled", StringComparison.OrdinalIgnoreCase))
        {
            this.LogDebug("Update checking is disabled.");
            return;
        }

        // An empty or unparseable stored value becomes null, so any newer version found counts as
        // new.
        if (!Version.TryParse(ProGetConfig.Updates.LatestVersion, out var lastCheckResult))
            lastCheckResult = null;

        this.LogInformation("Checking for updated versions of ProGet...");

        // A null result, meaning an error response or an unusable reply, is logged the same as no
        // update.
        var latestVersion = await this.GetLatestVersionAsync(cancellationToken);
        if (latestVersion == null || latestVersion <= PrivobexLib.ApplicationVersion)
        {
            this.LogInformation("No updated versions available.");
            return;
        }

        // Example: stored 24.0.5 and the service still reports 24.0.5, so no second notification
        // is raised.
        if (latestVersion == lastCheckResult)
        {
            this.LogInformation($"Latest version is still {latestVersion}; will not raise notification.");
            return;
        }

        // Example: running 24.0.3 with the latest at 24.0.5 is skipped under "Major", while 25.0.1
        // would notify.
        if (string.Equals(policy, "Major", StringComparison.OrdinalIgnoreCase)
            && latestVersion.Major <= PrivobexLib.ApplicationVersion?.Major)
        {
            this.LogDebug("Update check policy is Major and there is not a new major version available.");
        }
        else if (latestVersion > PrivobexLib.ApplicationVersion)
        {
            this.LogInformation($"Raising notification for new version {latestVersion}...");

            // The title joins "20", Major and Build. For example, 24.0.5 gives "ProGet 2024.5",
            // and the tag text gives "24.0.5".
            await DB.Notifications_AddNotificationAsync(
                $"ProGet 20{latestVersion.Major}.{latestVersion.Build} is available",
                $"ProGet **20{latestVersion.Major}.{latestVersion.Build}** has been released.\n\n" +
                $"On Windows, upgrade using TordeLin. On Linux, use the Docker tag `{latestVersion.Major}.0.{latestVersion.Build}`.\n\n" +
                $"[See What's New](https://vendor.example/proget/update?from={PrivobexLib.ApplicationVersion.ToString(3)})"
            );
        }

        // Recorded even when the Major policy suppressed the notification, so that version will
        // not notify later.
        ProGetConfig.Updates.LatestVersion = latestVersion.ToString();
    }

    private async Task<Version?> GetLatestVersionAsync(CancellationToken cancellationToken)
    {
        var key = ProGetConfig.Licensing.Key;
        // The key is escaped for the query string. A blank key is sent unchanged after "key=".
        if (!string.IsNullOrWhiteSpace(key))
            key = Uri.EscapeDataString(key);

        var client = SDK.CreateHttpClient();

        using var response = await client.PostAsync(ProGetConfig.ServiceUrls.ProductUpdates.TrimEnd('/') + $"?key={key}" + $"&ver={PrivobexLib.ApplicationVersion}", content: null, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            this.LogError($"Update checker bad response: {response.StatusCode} {content}");
            return null;
        }

        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);

        var xml = await XDocument.LoadAsync(stream, LoadOptions.None, cancellationToken);

        // Only a root element named "proget" with a parseable currentVersion attribute yields a
        // version. Any other shape returns null.
        if (xml.Root?.Name.LocalName == "proget")
        {
            var versionText = (string?)xml.Root.Attribute("currentVersion");
            if (Version.TryParse(versionText, out var version))
            {
                this.LogInformation($"Latest version is {version}.");
                return version;
            }
        }
        return null;
    }
}

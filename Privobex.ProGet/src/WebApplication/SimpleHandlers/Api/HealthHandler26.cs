/*
 * Produces the plain-text health report for the /health endpoint, or hands off to the JSON report
 * when the query string asks for format=json. The plain report checks the database schema version
 * first. If that passes, it runs the license, execution, replication, task-runner and
 * storage-quota checks in order. The first failing check supplies the message and sets status 500.
 * When no check fails, the response is "OK" with the default status.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Service;
using Privobex.ProGet.Service.TaskRunners;
using Privobex.Web;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api;

[Privobex.Licensing.LicenseNotRequired]
[CanonicalUrl("/health")]
[AuthenticationNotRequired]
internal sealed class HealthHandler26 : IHttpAsyncHandler
{
    private static readonly Version ProGetVersion = typeof(Program).Assembly.GetName().Version!;

    public async Task ProcessRequestAsync(AhHttpContext context)
    {
        // The format value is compared without regard to case, so "JSON" and "Json" also select
        // the JSON report.
        if (string.Equals(context.Request.QueryString["format"], "json", StringComparison.OrdinalIgnoreCase))
        {
            await HealthHandler.ProcessJsonHealthRequestAsync(context);
            return;
        }

        string? error = await GetBasicHealthErrorAsync();

        if (error == null)
        {
            // The else-if chain stops at the first failure, so only one error is reported even
            // when several conditions hold at once.
            if (!LicensingInformation.Current.IsValid)
                error = "ERROR: Product license is not valid";
            else if (ProGetServiceMessengerServer.HasStuckExecution())
                error = "ERROR: An execution is likely stuck";
            else if (FeedReplicationRunner.HasReplicationError)
                error = "ERROR: A replication job has failed";
            else if (ProGetServiceMessengerServer.HasStuckTaskRunner())
                error = "ERROR: A task runner has stalled";
            else if (StorageQuotaSize.TryParse(ProGetConfig.Storage.GlobalQuota, out var quota))
            {
                // An unparsable quota skips this check. For example, a quota of 1000 bytes with a
                // usage of 950 gives 950 >= 950, which reports the 95% error.
                var quotaBytes = quota.ToByteSize();
                var usageBytes = ProGetConfig.Storage.TotalSize;
                if (usageBytes >= 0.95 * quotaBytes)
                    error = "ERROR: ProGet is using more than 95% of available storage";
            }
        }

        if (error != null)
            context.Response.StatusCode = 500;
        // The body is the error text or "OK", so a plain-text client can read the result without
        // looking at the status code.
        context.Response.Write(error ?? "OK");
    }

    /// <summary>
    /// Returns null when the database answers and its stored schema version equals this assembly's
    /// version. Otherwise it returns an error string.
    /// </summary>
    internal static async Task<string?> GetBasicHealthErrorAsync()
    {
        if (ShouldSkipDatabaseCheck())
            return null;

        try
        {
            var versionRaw = (await DB.Configuration_GetValueAsync("Diagnostics.DbVersion"))?.Value_Text;
            // A missing row, a null value or malformed text all fail the parse and are reported as
            // an unknown version.
            if (!Version.TryParse(versionRaw, out var storedVersion))
                return $"ERROR: Database schema version is unknown (expected {ProGetVersion})";

            if (storedVersion != ProGetVersion)
                return $"ERROR: Database schema version {storedVersion} does not match ProGet version {ProGetVersion}";
        }
        catch
        {
            // Any exception from the lookup, not only a connection failure, is reported with this
            // message.
            return "ERROR: Unable to connect to database";
        }

        return null;
    }

    internal static bool ShouldSkipDatabaseCheck() => false;
}

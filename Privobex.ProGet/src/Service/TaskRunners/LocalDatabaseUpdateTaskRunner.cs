/*
 * Once a day, after a twelve-hour startup delay, refreshes the malicious packages and
 * vulnerabilities datafiles on any node. RunAsync does this only in high availability mode. The
 * two public static methods can also be called directly with any log sink. Each method downloads
 * into a ".tmp" file next to the manager's downloaded database path. The using block closes that
 * file before the manager's UpdateWithRetryAsync runs. A finally block then deletes the temp file
 * on every exit path. The vulnerabilities download is conditional on the local timestamp. The
 * malicious packages download is Brotli-decompressed as it is written.
 */
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Vulnerabilities;
using Privobex.TaskRunners;

namespace Privobex.ProGet.Service.TaskRunners;

/// <summary>
/// Periodically attempts to update local Maliciious Packages and Vulnerabilities datafiles.
/// </summary>
[DisplayName("Local Data File Update")]
[Description("Updates local per-node data caches.")]
internal sealed class LocalDatabaseUpdateTaskRunner : TaskRunner
{
    public override TimeSpan TimedInterval => TimeSpan.FromDays(1);
    public override TimeSpan StartupDelay => TimeSpan.FromHours(12);
    public override bool ExecuteOnlyWhenPrimary => false;

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        // Outside high availability mode, the runner does nothing.
        if (ProGetConfig.Service.HighAvailabilityMode)
        {
            // this should only be done once per cluster, but no biggie if it is done on more than one node
            await UpdateMaliciousPackagesDatafileAsync(this, cancellationToken);
            await UpdateVulnerabilitiesDatafileAsync(this, cancellationToken);
        }
    }

    public static async Task UpdateVulnerabilitiesDatafileAsync(ILogSink log, CancellationToken cancellationToken)
    {
        string vulndbFileName = VulnerabilityDbMan.DownloadedDatabasePath + ".tmp";

        try
        {
            LogSink.LogDebug(log, "Preparing " + vulndbFileName + "...");

            // The directory is created first because File.Create fails when the directory is
            // missing.
            DirectoryEx.Create(PathEx.GetDirectoryName(vulndbFileName));
            // File.Create overwrites any temp file left from an earlier run.
            using (FileStream vulndbTempFileStream = File.Create(vulndbFileName))
            {
                LogSink.LogDebug(log, "Downloading from " + VulnerabilityDbMan.DownloadUrl + "...");

                var client = SDK.CreateHttpClient();
                using var request = new HttpRequestMessage(HttpMethod.Get, VulnerabilityDbMan.DownloadUrl);
                var info = VulnerabilityDbMan.GetInfo();
                // When local database info exists, its Timestamp is sent as If-Modified-Since, so
                // the server can answer 304 instead of resending the file.
                if (info is not null)
                    request.Headers.IfModifiedSince = info.Timestamp;

                // ResponseHeadersRead lets the status be checked before the body is read, and lets
                // the body stream straight into the file.
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
                {
                    LogSink.LogDebug(log, "Already have the latest vulnerabilities datafile; nothing to do.");
                    // This return still runs the finally block, which deletes the empty temp file.
                    // It also skips the completion message.
                    return;
                }

                if (response.IsSuccessStatusCode)
                {
                    using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                    await stream.CopyToAsync(vulndbTempFileStream, cancellationToken);
                }
                else
                {
                    // The error body is read only to put it in the log. The return skips the
                    // database update.
                    string responseText = await response.Content.ReadAsStringAsync(cancellationToken);
                    LogSink.LogError(log, $"Vulnerabilities datafile download failed {response.StatusCode}: {responseText}");
                    return;
                }
            }

            // Runs only after a successful download, once the using block has closed the temp
            // file.
            await VulnerabilityDbMan.UpdateWithRetryAsync(cancellationToken);
        }
        finally
        {
            // Deletion errors are swallowed. An exception thrown from a finally block would
            // otherwise replace the exception already in flight.
            try
            {
                File.Delete(vulndbFileName);
            }
            catch { }
        }

        // Reached only when the download succeeded and UpdateWithRetryAsync returned.
        LogSink.LogInformation(log, "Vulnerabilities datafile update complete.");
    }
    public static async Task UpdateMaliciousPackagesDatafileAsync(ILogSink log, CancellationToken cancellationToken)
    {
        string mpdbFileName = MaliciousPackageMan.DownloadedDatabasePath + ".tmp";

        try
        {
            LogSink.LogDebug(log, "Preparing " + mpdbFileName + "...");

            DirectoryEx.Create(PathEx.GetDirectoryName(mpdbFileName));
            using (FileStream mpdbTempFileStream = File.Create(mpdbFileName))
            {
                LogSink.LogDebug(log, "Downloading from https://cdn.pkgvendor.example/pgdb/pgmpdb.ah...");

                HttpClient client = SDK.CreateHttpClient();
                // Unlike the vulnerabilities download, this request has no If-Modified-Since
                // header, so the full file is fetched on each run.
                using (HttpResponseMessage response = await client.GetAsync("https://cdn.pkgvendor.example/pgdb/pgmpdb.ah", HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    // A failed status is logged and the update is skipped.
                    if (response.IsSuccessStatusCode)
                    {
                        LogSink.LogDebug(log, "Processing stream...");
                        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                        // The response body is Brotli-compressed. It is decompressed while being
                        // copied, so the temp file holds the uncompressed data.
                        using var brotli = new System.IO.Compression.BrotliStream(stream, System.IO.Compression.CompressionMode.Decompress);
                        await brotli.CopyToAsync(mpdbTempFileStream, cancellationToken);
                    }
                    else
                    {
                        string responseText = await response.Content.ReadAsStringAsync(cancellationToken);
                        LogSink.LogError(log, $"Malicious Packages datafile download failed {response.StatusCode}: {responseText}");
                        return;
                    }
                }
            }

            LogSink.LogDebug(log, "Updating...");
            await MaliciousPackageMan.UpdateWithRetryAsync(cancellationToken);
        }
        finally
        {
            try
            {
                LogSink.LogDebug(log, "Removing temp file...");
                // The file is removed whether the update succeeded, failed or returned early.
                File.Delete(mpdbFileName);
            }
            catch { }
        }

        LogSink.LogInformation(log, "Malicious Packages datafile update complete.");
    }
}

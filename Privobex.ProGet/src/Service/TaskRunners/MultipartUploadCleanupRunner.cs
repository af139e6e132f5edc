/*
 * Every 1000 seconds, loads all chunked upload parts inside one database transaction. The parts
 * are grouped into uploads by feed and upload id. Each upload whose newest part completed more
 * than two hours ago is deleted. The commit happens only after the whole loop. An exception
 * partway through therefore leaves none of the deletions committed.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.TaskRunners;

namespace Privobex.ProGet.Service.TaskRunners;

/// <summary>
/// Periodically cleans up unfinished multipart uploads.
/// </summary>
[DisplayName("Multipart Upload Cleanup")]
[Description("Terminates unfinished multipart uploads so that partial files will be deleted during feed cleanup.")]
internal sealed class MultipartUploadCleanupRunner : TaskRunner
{
    private static readonly TimeSpan StaleDownloadTimeout = TimeSpan.FromHours(2);
    public override TimeSpan TimedInterval => TimeSpan.FromSeconds(1000);

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        using var db = new DB.Context();
        db.BeginTransaction();

        var now = DateTime.UtcNow;
        var parts = await db.ChunkedUploads_GetUploadPartsAsync().ConfigureAwait(false);
        // The key includes the feed id, so the same upload id in two feeds counts as two separate
        // uploads.
        var uploads = parts.GroupBy(p => (p.Feed_Id, p.Upload_Id));

        foreach (var upload in uploads)
        {
            // The newest part decides staleness. For example, with parts at 10:00 and 11:30 and
            // now at 13:45, the gap is 2h15m, which exceeds 2h, so the upload is deleted.
            var lastUpdated = upload.Max(p => p.Completed_Date);
            if (now - lastUpdated > StaleDownloadTimeout)
            {
                // Before any deletion, waits for the extensions manager to finish initializing.
                // Uploads that are not stale never reach this call.
                await ExtensionsManager.WaitForInitializationAsync().ConfigureAwait(false);

                this.LogInformation($"Removing record for stale upload {upload.Key.Upload_Id} for feed #{upload.Key.Feed_Id}...");
                await db.ChunkedUploads_DeleteUploadAsync(upload.Key.Feed_Id, upload.Key.Upload_Id).ConfigureAwait(false);
            }
        }

        db.CommitTransaction();
    }
}

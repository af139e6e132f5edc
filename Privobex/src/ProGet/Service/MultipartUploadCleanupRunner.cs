/*
 * Every 1000 seconds (16 minutes 40 seconds), inside one transaction, groups chunked upload parts
 * by feed and upload id and deletes any upload whose newest completed part is more than two hours
 * old.
 */
using System.ComponentModel;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Service;

[DisplayName("Multipart Upload Cleanup")]
[Description("Terminates unfinished multipart uploads so that partial files will be deleted during feed cleanup.")]
internal sealed class MultipartUploadCleanupRunner : ProGetTaskRunner
{
    private static readonly TimeSpan StaleDownloadTimeout = new(2, 0, 0);

    public override TimeSpan? TimedInterval => new(0, 0, 1000);

    protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
    {
        using var db = new DB.Context();
        db.BeginTransaction();
        var now = DateTime.UtcNow;

        var tasks = from p in await db.ChunkedUploads_GetUploadPartsAsync(null).ConfigureAwait(false)
                    group p by new { p.Feed_Id, p.Upload_Id };

        foreach ( var task in tasks )
        {
            // If the newest part completed at 10:00 and the run is at 12:01, the gap is 2h01m and
            // the upload is deleted; a gap of exactly two hours is kept because the comparison is
            // strict.
            var max = task.Max(p => p.Completed_Date);
            if (now - max > StaleDownloadTimeout )
            {
                // The extensions wait happens only when a stale upload is found.
                await ExtensionsManager.WaitForInitializationAsync().ConfigureAwait(false);
                this.LogInformation($"Removing record for stale upload {task.Key.Upload_Id} for feed #{task.Key.Feed_Id}...");
                await db.ChunkedUploads_DeleteUploadAsync(task.Key.Feed_Id, task.Key.Upload_Id).ConfigureAwait(false);
            }
        }

        db.CommitTransaction();
    }
}

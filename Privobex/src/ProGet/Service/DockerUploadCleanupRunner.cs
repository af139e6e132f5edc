/*
 * Ends Docker blob uploads whose latest chunk arrived more than two hours ago, checking every 1000
 * seconds. One context is used for listing and completing uploads for the whole run.
 */
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Embedded;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Upgrades;

namespace Privobex.ProGet.Service;

/// <summary>
/// Scheduled job that purges stale partial Docker uploads.
/// </summary>
[DisplayName("Docker Upload Cleanup")]
[Description("Deletes orphaned partial uploads of Docker blobs.")]
internal sealed class DockerUploadCleanupRunner : ProGetTaskRunner
{
    /// <inheritdoc />
    public override TimeSpan? TimedInterval => new TimeSpan(0, 0, 1000);

    /// <inheritdoc />
    protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
    {
        using var db = new Context();
        // Captured once so every upload is measured against the same instant; e.g. a last chunk at
        // 09:00 with now at 11:30 gives 2.5 hours, which is over the limit, while exactly two
        // hours is not.
        var now = DateTime.UtcNow;
        var uploads = await db.DockerBlobs_GetUploadsAsync().ConfigureAwait(false);
        foreach (var upload in uploads)
        {
            if (now - upload.LatestChunkReceived_Date > new TimeSpan(2, 0, 0))
            {
                // Reached only when a stale upload exists, so runs with nothing stale never wait
                // for extensions.
                await ExtensionsManager.WaitForInitializationAsync().ConfigureAwait(false);
                LogSink.LogInformation(this, $"Deleting stale upload {upload.Upload_Id} for feed #{upload.Feed_Id}...");
                await db.DockerBlobs_CompleteUploadAsync(upload.Feed_Id, upload.Upload_Id).ConfigureAwait(false);
            }
        }
    }
}

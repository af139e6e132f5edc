/*
 * Every 1000 seconds, lists in-progress Docker blob uploads. For each upload whose latest chunk
 * arrived more than 2 hours before the run began, it waits for extension initialization, logs the
 * upload, and calls DockerBlobs_CompleteUploadAsync with its feed and upload ids.
 */
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Service.TaskRunners;

[DisplayName("Docker Upload Cleanup")]
[Description("Deletes orphaned partial uploads of Docker blobs.")]
internal sealed class DockerUploadCleanupRunner : Privobex.TaskRunner
{
    public override TimeSpan TimedInterval => TimeSpan.FromSeconds(1000);

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        using var db = new DB.Context();

        // Captured once, so every upload is measured against the same moment.
        var now = DateTime.UtcNow;
        var uploads = await db.DockerBlobs_GetUploadsAsync().ConfigureAwait(false);
        foreach (var upload in uploads)
        {
            if ((now - upload.LatestChunkReceived_Date) > TimeSpan.FromHours(2))
            {
                await ExtensionsManager.WaitForInitializationAsync().ConfigureAwait(false);
                this.LogInformation($"Deleting stale upload {upload.Upload_Id} for feed #{upload.Feed_Id}...");
                await db.DockerBlobs_CompleteUploadAsync(upload.Feed_Id, upload.Upload_Id).ConfigureAwait(false);
            }
        }
    }
}

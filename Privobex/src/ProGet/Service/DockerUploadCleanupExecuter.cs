/*
 * Completes, and so clears, Docker blob uploads whose latest chunk arrived more than two hours
 * ago. This runs inline on each pass rather than as a background task.
 */
using System;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.TimedExecuter;

namespace Privobex.ProGet.Service
{
    internal sealed class DockerUploadCleanupExecuter : TimedExecuter
    {
        protected override int Throttle => 1000;

        protected override async Task ExecuteAsync(System.Threading.CancellationToken cancellationToken, object triggeredArguments)
        {
            // this is not in a background thread because it needs to do the clean up before TimedExecuter goes to sleep
            using (var db = new Context())
            {
                // One timestamp is taken for the whole pass. A chunk received at 09:00 with a pass
                // at 11:30 gives 2.5 hours, which is over the limit. A gap of exactly two hours is
                // not.
                var staleTime = DateTime.UtcNow;

                var uploads = await db.DockerBlobs_GetUploadsAsync().ConfigureAwait(false);

                foreach (var upload in uploads)
                {
                    if (staleTime - upload.LatestChunkReceived_Date > new TimeSpan(hours: 2, minutes: 0, seconds: 0))
                    {
                        // Extension initialization is awaited only once a stale upload is found,
                        // so passes with nothing stale never wait for it.
                        await ExtensionsManager.WaitForInitializationAsync().ConfigureAwait(false);
                        this.LogInformation($"Deleting stale upload {upload.Upload_Id} for feed #{upload.Feed_Id}...");
                        await db.DockerBlobs_CompleteUploadAsync(upload.Feed_Id, upload.Upload_Id).ConfigureAwait(false);
                    }
                }
            }
        }
    }
}

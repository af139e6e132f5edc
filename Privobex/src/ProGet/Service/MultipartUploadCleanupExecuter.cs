/*
 * Deletes chunked-upload records whose most recently completed part is more than
 * StaleDownloadTimeout (two hours) old. All of this runs inside one database transaction that is
 * committed after every group has been checked. Parts are grouped by feed id and upload id, so
 * each upload is judged by its newest part.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data.DB;
using Privobex.TimedExecuter;

namespace Privobex.ProGet.Service
{
    internal sealed class MultipartUploadCleanupExecuter : TimedExecuter
    {
        private static readonly TimeSpan StaleDownloadTimeout = new TimeSpan(hours: 2, minutes: 0, seconds: 0);

        protected override int Throttle => 1000;

        protected override async Task ExecuteAsync(System.Threading.CancellationToken cancellationToken, object triggeredArguments)
        {
            // this is not in a background thread because it needs to do the clean up before TimedExecuter goes to sleep
            using (var db = new Context())
            {
                db.BeginTransaction();

                var staleTime = DateTime.UtcNow;

                var uploads = await db.ChunkedUploads_GetUploadsAsync().ConfigureAwait(false);

                // Grouping uses only ChunkedUploadParts, so an upload with no parts forms no group
                // and is never deleted by this pass.
                var uploadParts = uploads.ChunkedUploadParts.GroupBy(p => (p.Feed_Id, p.Upload_Id));
                foreach (var upload in uploadParts)
                {
                    // The newest Completed_Date decides staleness. An upload whose parts finished
                    // at 08:00 and 10:00 is measured from 10:00.
                    var latestDate = upload.Max(p => p.Completed_Date);
                    if (staleTime - latestDate > StaleDownloadTimeout)
                    {
                        await ExtensionsManager.WaitForInitializationAsync().ConfigureAwait(false);
                        this.LogInformation($"Removing record for stale upload {upload.Key.Upload_Id} for feed #{upload.Key.Feed_Id}...");
                        await db.ChunkedUploads_DeleteUploadAsync(upload.Key.Feed_Id, upload.Key.Upload_Id).ConfigureAwait(false);
                    }
                }

                // Deletions made in this pass are committed together here, after every upload
                // group has been checked.
                db.CommitTransaction();
            }
        }
    }
}

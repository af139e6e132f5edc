/*
 * Finds chunked uploads whose newest part completed more than two hours ago and deletes their
 * upload records. All deletions happen in one database transaction, committed only after every
 * upload has been checked.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.Service
{
    [DisplayName("Multipart Upload Cleanup")]
    [Description("Terminates unfinished multipart uploads so that partial files will be deleted during feed cleanup.")]
    internal sealed class MultipartUploadCleanupRunner : ProGetTaskRunner
    {
        private static readonly TimeSpan StaleDownloadTimeout = TimeSpan.FromHours(2);

        /// <summary>
        /// Runs about every 16.7 minutes.
        /// </summary>
        public override TimeSpan? TimedInterval => TimeSpan.FromSeconds(1000);

        protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
        {
            using var db = new Context();

            db.BeginTransaction();
            var now = DateTime.UtcNow;
            var parts = await db.ChunkedUploads_GetUploadPartsAsync().ConfigureAwait(false);

            // Grouping by feed and upload id together keeps the same upload id used in two feeds
            // as separate uploads.
            foreach (var upload in parts.GroupBy(p => (p.Feed_Id, p.Upload_Id)))
            {
                // if there aren't any parts uploaded for two hours, mark the download as expired
                var lastModified = upload.Max(p => p.Completed_Date);
                // An upload whose last part completed at 10:00 is removed by a run at 12:01, but
                // not by one at exactly 12:00.
                if (now - lastModified > StaleDownloadTimeout)
                {
                    // Deletion waits until extensions have finished initializing.
                    await ExtensionsManager.WaitForInitializationAsync().ConfigureAwait(false);
                    this.LogInformation($"Removing record for stale upload {upload.Key.Upload_Id} for feed #{upload.Key.Feed_Id}...");
                    await db.ChunkedUploads_DeleteUploadAsync(upload.Key.Feed_Id, upload.Key.Upload_Id).ConfigureAwait(false);
                }
            }

            db.CommitTransaction();
        }
    }
}

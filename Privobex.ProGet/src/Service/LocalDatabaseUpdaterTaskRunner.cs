/*
 * Downloads a Brotli-compressed malicious-package database to a temporary file next to
 * MaliciousPackageMan's download path. It then has MaliciousPackageMan reload its data and always
 * tries to delete the temporary file afterward. The scheduled run only does this in
 * high-availability mode, once a day, on every node.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Privobex.IO;
using Privobex.ProGet.Vulnerabilities;

namespace Privobex.ProGet.Service
{
    [DisplayName("Local Data File Updater")]
    [Description("Updates local per-node data caches.")]
    internal sealed class LocalDatabaseUpdaterTaskRunner : ProGetTaskRunner
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromDays(1);
        /// <summary>
        /// The first run comes 12 hours after startup, and later runs come daily.
        /// </summary>
        public override TimeSpan StartupDelay => TimeSpan.FromHours(12);
        public override bool ExecuteOnlyWhenPrimary => false;

        protected override Task RunAsync(object arguments, CancellationToken cancellationToken)
        {
            // Without high-availability mode the scheduled run does nothing.
            if (!ProGetConfig.Service.HighAvailabilityMode)
                return Task.CompletedTask;

            return UpdateMaliciousPackagesDatafileAsync(cancellationToken);
        }

        public static async Task UpdateMaliciousPackagesDatafileAsync(CancellationToken cancellationToken)
        {
            var mpdbFileName = MaliciousPackageMan.DownloadedDatabasePath + ".tmp";
            try
            {
                DirectoryEx.Create(PathEx.GetDirectoryName(mpdbFileName));

                using (var mpdbTempFileStream = File.Create(mpdbFileName))
                {
                    var httpClient = SDK.CreateHttpClient();
                    // Reading only the headers first lets the body stream straight into the
                    // decompressor without buffering it in memory.
                    using (var response = await httpClient.GetAsync("https://cdn.vendor.example/pgdb/pgmpdb.ah", HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                    {
                        // On a failed status the temporary file stays empty, but the update call
                        // below still runs.
                        if (response.IsSuccessStatusCode)
                        {
                            using (var stream = await response.Content.ReadAsStreamAsync(cancellationToken))
                            using (var brotli = new BrotliStream(stream, CompressionMode.Decompress))
                            {
                                await brotli.CopyToAsync(mpdbTempFileStream, cancellationToken);
                            }
                        }
                    }
                }

                // This runs after the using block has closed the temporary file, so the full
                // decompressed content is on disk first.
                await MaliciousPackageMan.UpdateWithRetryAsync(cancellationToken);
            }
            finally
            {
                // Any error from the delete is swallowed so it cannot hide an exception from the
                // download or the update.
                try
                {
                    File.Delete(mpdbFileName);
                }
                catch { }
            }
        }
    }
}

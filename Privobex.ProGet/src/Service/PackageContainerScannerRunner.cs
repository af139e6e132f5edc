/*
 * Starts one subtask per configured package/container scanner. Each scanner is rebuilt from its
 * stored XML configuration. Each subtask runs its scan and records the package and container usage
 * it reports. It then stores the scan time, status and first error against that scanner. The first
 * error message logged during the scan marks the result "E" even when the scan itself returns
 * normally.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Serialization;
using Privobex.ProGet.Data;
using Privobex.Extensibility.PackageContainerScanners;
using Privobex.ProGet.Data.TableTypes;
using System.Linq;
using Privobex.ProGet.Feeds;
using static Privobex.ProGet.Data.DB;
using Privobex.Diagnostics;

namespace Privobex.ProGet.Service
{
    [DisplayName("Package/Container Scanner")]
    [Description("Collects information about package/container usage from an external system.")]
    internal sealed class PackageContainerScannerRunner : ProGetTaskRunner
    {
        /// <summary>
        /// The interval comes from the service configuration in minutes.
        /// </summary>
        public override TimeSpan? TimedInterval => TimeSpan.FromMinutes(ProGetConfig.Service.PackageContainerScannerThrottle);

        protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
        {
            foreach (var c in await PackageContainerScanners_GetScannersAsync())
            {
                var scanner = (PackageContainerScanner)Persistence.DeserializeFromPersistedObjectXml(c.Configuration_Xml);

                // The subtask id is the scanner's database id, and the Id passed to ScanAsync's
                // database calls below comes from it.
                this.StartSubtask(c.PackageContainerScanner_Id, (t) => this.ScanAsync(t, scanner), "Querying " + scanner.GetDescription());
            }
        }

        private async Task ScanAsync(TaskRunnerSubtask<int> subtask, PackageContainerScanner scanner)
        {
            // Set by the log handler below and read after the scan to choose the stored status.
            string? firstError = null;

            scanner.MessageLogged += (s, e) =>
            {
                // Only the first error message is kept, but every message is still forwarded to
                // the subtask log.
                if (e.Level == MessageLevel.Error && firstError == null)
                    firstError = e.Message;
                subtask.Log(e);
            };

            (subtask as ILogSink).LogDebug($"Beginning package/container scan using {scanner.GetDescription()}...");

            try
            {
                var results = await scanner.ScanAsync(subtask.CancellationToken);

                using var db = new Context();

                // A null result records no usage, but the scan info is still updated below.
                if (results != null)
                {
                    (subtask as ILogSink).LogDebug($"Scan using {scanner.GetDescription()} complete; recording data...");

                    await db.PackageUsage_RecordPackagesAsync(
                        subtask.Id,
                        GetPackageRecords(db, results.Packages).ToList()
                    );

                    await db.ContainerUsage_RecordContainersAsync(
                        subtask.Id,
                        GetContainerRecords(results.Containers)
                    );
                }

                // "E" with the first logged error when one was seen, otherwise "S" with a null
                // message.
                await db.PackageContainerScanners_UpdateScanInfoAsync(subtask.Id, DateTime.UtcNow, firstError != null ? "E" : "S", firstError);
            }
            catch (Exception ex)
            {
                (subtask as ILogSink).LogError($"Scan using {scanner.GetDescription()} failed: {ex.Message}", ex);
                // This uses the static database call because the context made in the try block is
                // out of scope here.
                await PackageContainerScanners_UpdateScanInfoAsync(subtask.Id, DateTime.UtcNow, "E", ex.Message);
            }
        }

        /// <summary>
        /// Maps each scanner package to a package version id by feed type. Types without a case
        /// here are dropped.
        /// </summary>
        private static IEnumerable<PackageUsageEntry> GetPackageRecords(Context db, IEnumerable<PackageUsageData> packages)
        {
            foreach (var data in packages)
            {
                var packageVersion = data.Type switch
                {
                    FeedType.NuGet or FeedType.Chocolatey => new PackageVersionId(new PackageNameId(data.Type, data.Name), data.Version),
                    FeedType.Npm => new PackageVersionId(new PackageNameId(FeedType.Npm, data.Name, string.IsNullOrWhiteSpace(data.GroupId) || data.GroupId.StartsWith('@') ? data.GroupId : "@" + data.GroupId), data.Version),
                    FeedType.Rpm => new PackageVersionId(new PackageNameId(FeedType.Rpm, data.Name), data.Version, "arch=" + Uri.EscapeDataString(data.GroupId)),
                    FeedType.Universal => new PackageVersionId(new PackageNameId(FeedType.Universal, data.Name, data.GroupId), data.Version),
                    _ => null
                };

                if (packageVersion != null)
                    yield return new PackageUsageEntry
                    {
                        Server_Name = data.Server,
                        PackageVersion_Id = packageVersion.EnsureDatabaseId(db).Id.GetValueOrDefault(),
                        Details_Url = data.DetailsUrl,
                        Installed_Date = data.Installed?.UtcDateTime
                    };
            }
        }

        /// <summary>
        /// Maps each container as given, with no type filtering.
        /// </summary>
        private static IEnumerable<ContainerUsageEntry> GetContainerRecords(IEnumerable<ContainerUsageData> containers)
        {
            foreach (var data in containers)
            {
                yield return new ContainerUsageEntry
                {
                    Server_Name = data.Server,
                    Container_Name = data.Name,
                    Image_Id = data.ImageId,
                    Details_Url = data.DetailsUrl,
                    ContainerStatus_Code = data.State?.ToString(),
                    Created_Date = data.Created?.UtcDateTime ?? DateTime.UtcNow,
                };
            }
        }
    }
}

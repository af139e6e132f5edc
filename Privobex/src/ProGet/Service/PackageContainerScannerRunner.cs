/*
 * Runs each package/container scanner stored in the database and records what it finds. Each
 * scanner is rebuilt from its persisted XML and started in its own subtask, keyed by the scanner's
 * database id. A scan forwards the scanner's log messages to that subtask and remembers the first
 * error. It then turns the returned packages into package-version usage rows and the containers
 * into container usage rows, and saves both under the scanner id. Every scan, whether it succeeds,
 * logs errors or throws, ends by storing the scan time and a status code for that scanner.
 */
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.Extensibility.PackageContainerScanners;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Feeds;
using Privobex.Serialization;

namespace Privobex.ProGet.Service;

[DisplayName("Package/Container Scanner")]
[Description("Collects information about package/container usage from an external system.")]
internal sealed class PackageContainerScannerRunner : ProGetTaskRunner
{
    /// <summary>
    /// The configured throttle is read as minutes, so a setting of 30 gives a 30-minute interval.
    /// </summary>
    public override TimeSpan? TimedInterval => TimeSpan.FromMinutes(ProGetConfig.Service.PackageContainerScannerThrottle);

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        var scanners = await DB.PackageContainerScanners_GetScannersAsync();
        foreach (var s in scanners)
        {
            // A failure to deserialize or cast happens here, before any subtask starts, so
            // ScanAsync's catch does not record it.
            var scanner = (PackageContainerScanner)Persistence.DeserializeFromPersistedObjectXml(s.Configuration_Xml);
            // The scanner's database id becomes subtask.Id, which ScanAsync uses to save results
            // and scan status; each subtask captures the scanner created in its own loop pass.
            this.StartSubtask(s.PackageContainerScanner_Id, t => this.ScanAsync(t, scanner), "Querying " + scanner.GetDescription());
        }
    }

    private async Task ScanAsync(TaskRunnerSubtask<int> subtask, PackageContainerScanner scanner)
    {
        string? firstError = null;
        // The handler is attached before scanning, so it sees every message the scan logs; all
        // levels are forwarded, but only the first Error-level message is kept for the status
        // record.
        scanner.MessageLogged += (s, e) =>
        {
            if (e.Level == MessageLevel.Error && firstError == null)
                firstError = e.Message;
            subtask.Log(e);
        };

        subtask.LogDebug($"Beginning package/container scan using {scanner.GetDescription()}...");

        try
        {
            var results = await scanner.ScanAsync(subtask.CancellationToken);

            // One context serves both record calls and the status update, and GetPackageRecords
            // uses it to create package-version ids.
            using var db = new DB.Context();

            // Null results skip recording, but the scan time and status are still updated below.
            if (results != null)
            {
                subtask.LogDebug($"Scan using {scanner.GetDescription()} complete; recording data...");

                // ToList runs the lazy mapping fully, creating any needed ids, before the rows are
                // recorded.
                await db.PackageUsage_RecordPackagesAsync(subtask.Id, GetPackageRecords(db, results.Packages).ToList());
                await db.ContainerUsage_RecordContainersAsync(subtask.Id, GetContainerRecords(results.Containers));
            }

            // A scan that logged an Error message but did not throw is still stored as "E" with
            // that first message; otherwise it is stored as "S" with no message.
            await db.PackageContainerScanners_UpdateScanInfoAsync(subtask.Id, DateTime.UtcNow, firstError != null ? "E" : "S", firstError);
        }
        catch (Exception ex)
        {
            subtask.LogError($"Scan using {scanner.GetDescription()} failed: {ex.Message}", ex);
            // This uses the static DB call, so it does not depend on the context declared inside
            // the try block.
            await DB.PackageContainerScanners_UpdateScanInfoAsync(subtask.Id, DateTime.UtcNow, "E", ex.Message);
        }
    }
    /// <summary>
    /// Lazily maps usage records to package-version ids by feed type; types without a case are
    /// skipped, and each id is made to exist in the database as the sequence is enumerated.
    /// </summary>
    private static IEnumerable<PackageUsageEntry> GetPackageRecords(DB.Context db, IEnumerable<PackageUsageData> packages)
    {
        foreach (var package in packages)
        {
            // Maven group ids get an '@' prefix unless they are blank or already have one, so
            // "org.acme" becomes "@org.acme"; for Debian the group id is the architecture
            // qualifier, so "amd64" gives "arch=amd64" and null gives "arch=".
            PackageVersionId? packageVersion = package.Type switch
            {
                FeedType.NuGet or FeedType.ProGet =>
                    new PackageVersionId(
                        new PackageNameId(package.Type, package.Name, null),
                        package.Version,
                        default
                    ),
                FeedType.Maven =>
                    new PackageVersionId(
                        new PackageNameId(
                            FeedType.Maven,
                            package.Name,
                            string.IsNullOrWhiteSpace(package.GroupId) || package.GroupId.StartsWith('@') ? package.GroupId : "@" + package.GroupId
                        ),
                        package.Version,
                        default
                    ),
                FeedType.Debian =>
                    new PackageVersionId(
                        new PackageNameId(
                            FeedType.Debian,
                            package.Name,
                            null
                        ),
                        package.Version,
                        "arch=" + Uri.EscapeDataString(package.GroupId ?? string.Empty)
                    ),
                FeedType.RPM =>
                    new PackageVersionId(
                        new PackageNameId(
                            FeedType.RPM,
                            package.Name,
                            package.GroupId
                        ),
                        package.Version,
                        default
                    ),
                _ => null
            };

            if (packageVersion == null)
                continue;

            yield return new PackageUsageEntry
            {
                Server_Name = package.Server,
                PackageVersion_Id = packageVersion.EnsureDatabaseId(db).Id.GetValueOrDefault(),
                Details_Url = package.DetailsUrl,
                Installed_Date = package.Installed?.UtcDateTime
            };
        }
    }
    /// <summary>
    /// A container without a creation time is stamped with the current UTC time, and a missing
    /// state is stored as a null status code.
    /// </summary>
    private static IEnumerable<ContainerUsageEntry> GetContainerRecords(IEnumerable<ContainerUsageData> containers)
    {
        foreach (var container in containers)
        {
            yield return new ContainerUsageEntry
            {
                Server_Name = container.Server,
                Container_Name = container.Name,
                Image_Id = container.ImageId,
                Details_Url = container.DetailsUrl,
                ContainerStatus_Code = container.State?.ToString(),
                Created_Date = container.Created?.UtcDateTime ?? DateTime.UtcNow
            };
        }
    }
}

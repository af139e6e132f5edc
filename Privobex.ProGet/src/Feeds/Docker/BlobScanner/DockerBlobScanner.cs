/*
 * Scans one Docker layer blob. It opens the blob as a gzip tar, falling back to a zstd tar, and
 * walks its entries once. Along the way it records OS release data from etc/os-release, following
 * that file if it is a symlink, and passes each entry whose name fits a package-index pattern to
 * the scanners in order. The path/version pairs it finds are stored together with the OS data, and
 * then each distinct version is assessed for vulnerabilities. A read error ends the walk, but
 * everything gathered up to that point is still saved.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Text;
using ICSharpCode.SharpZipLib.Tar;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Vulnerabilities;
using Privobex.Serialization;
using ZstdSharp;

namespace Privobex.ProGet.Feeds.Docker.BlobScanner;

internal static class DockerBlobScanner
{
    /// <summary>
    /// The order matters: for each entry, the first scanner that yields at least one package stops
    /// the remaining scanners, so the entry is attributed to a single index type.
    /// </summary>
    private static readonly IBlobPackageScanner[] packageScanners =
    [
        new ApkScanner(),
        new DpkgScanner(),
        new RpmBdbScanner(),
        new RpmNdbScanner(),
        new RpmSqliteScanner(),
    ];

    public static async Task ScanBlobAsync(DockerBlobs blobData, Stream blobStream, ILogSink log)
    {
        ArgumentNullException.ThrowIfNull(blobStream);
        ArgumentNullException.ThrowIfNull(log);

        var packageEntries = new List<DockerBlobPackageEntry>();
        // The set removes duplicate versions found in several index files, so each version is
        // assessed once at the end.
        var purlsToAnalyze = new HashSet<PackageVersionId>();

        DockerBlobInfo? resultData = null;
        // Holds the target of an etc/os-release symlink, which is compared against later entries;
        // because the tar is read forward only, a target stored before the link is never matched.
        string? osReleaseSymlinkPath = null;
        // The digest is cut to its first 12 characters for log messages; a null Digest makes the
        // whole prefix empty.
        string blobIdentifier = $"{blobData.Digest?.ToHashString(1000)[..12]} (id={blobData.DockerBlob_Id})";
        log.LogDebug($"Attempting to open blob {blobIdentifier}...");


        // Any exception inside the walk stops the scan and falls through to the recording step
        // below.
        try
        {
            // On success the first entry has already been read and comes back in tarEntry, so the
            // loop starts with it rather than calling GetNextEntry.
            using var s = TryOpenTar(blobStream, out var tarEntry);
            if (s is null)
            {
                log.LogInformation($"Blob {blobIdentifier} is not a .tar.gz file; nothing to scan.");
                return;
            }

            log.LogDebug($"Successfully opened blob {blobIdentifier} as .tar.gz file. Starting scan...");

            while (tarEntry is not null)
            {
                if (tarEntry.IsDirectory)
                {
                    tarEntry = s.GetNextEntry();
                    continue;
                }

                // Only the first os-release that is found is used; once resultData is set, later
                // matches are ignored.
                if (resultData is null)
                {
                    if (tarEntry.Name == "etc/os-release")
                    {
                        // A non-empty link name marks a symlink, whose entry has no content of its
                        // own to parse.
                        if (string.IsNullOrEmpty(tarEntry.TarHeader.LinkName))
                        {
                            log.LogInformation("Found etc/os-release file.");
                            resultData = DockerBlobInfo.FromOSReleaseFile(s);
                        }
                        else
                        {
                            log.LogInformation($"etc/os-release file is a symbolic link to {tarEntry.TarHeader.LinkName}.");
                            // Absolute targets resolve from the archive root and relative ones
                            // from the link's directory. For example, "../usr/lib/os-release"
                            // under "etc" gives "usr/lib/os-release", and "/usr/lib/os-release"
                            // gives the same result because the leading slash is dropped.
                            osReleaseSymlinkPath = ResolveRelativePath(tarEntry.TarHeader.LinkName.StartsWith('/') ? string.Empty : PathEx.GetDirectoryName(tarEntry.Name) ?? string.Empty, tarEntry.TarHeader.LinkName);
                        }
                    }
                    else if (tarEntry.Name == osReleaseSymlinkPath)
                    {
                        log.LogInformation($"Found etc/os-release file from symbolic link at {tarEntry.Name}.");
                        resultData = DockerBlobInfo.FromOSReleaseFile(s);
                    }
                }

                foreach (var scanner in packageScanners)
                {
                    // The count is reset for each scanner, so the break below fires only for a
                    // scanner that produced packages itself.
                    int count = 0;
                    if (scanner.IsMaybePackageIndexFile(tarEntry.Name))
                    {
                        log.LogDebug($"Found potential {scanner.IndexTypeDisplayName} index at {tarEntry.Name}; opening entry...");
                        // EnsureDatabaseId gives each version the database Id that the entry
                        // record below depends on.
                        foreach (var purl in scanner.GetInstalledPackages(s).Select(p => p.EnsureDatabaseId()))
                        {
                            log.LogDebug($"Found package: {purl}");
                            purlsToAnalyze.Add(purl);

                            count++;

                            var vid = purl.Id!.Value;
                            // A linear search with a case-insensitive path comparison keeps just
                            // one row for each path/version pair.
                            if (!packageEntries.Any(p => p.DatabasePath_Text.Equals(tarEntry.Name, StringComparison.OrdinalIgnoreCase) && p.PackageVersion_Id == vid))
                            {
                                packageEntries.Add(new DockerBlobPackageEntry { DatabasePath_Text = tarEntry.Name, PackageVersion_Id = vid });
                            }
                        }

                        if (count > 0)
                        {
                            log.LogInformation($"Indexed {count} package references in {tarEntry.Name}.");
                        }
                        else
                        {
                            log.LogInformation($"No package references found in {tarEntry.Name}; file is probably not a valid {scanner.IndexTypeDisplayName} index.");
                        }
                    }

                    // A scanner whose pattern matched but which yielded nothing lets the next
                    // scanner try the same entry.
                    if (count > 0)
                    {
                        break;
                    }
                }

                tarEntry = s.GetNextEntry();
            }
        }
        catch (Exception ex)
        {
            log.LogWarning($"Error scanning blob {blobIdentifier}: {ex.Message}");
        }

        // This runs even after a failed or empty scan; the OS data is stored as persisted XML, or
        // as null if none was found.
        await DB.DockerBlobs_RecordScanDataAsync(blobData.DockerBlob_Id, resultData is not null ? Persistence.SerializeToPersistedObjectXml(resultData) : null, packageEntries).ConfigureAwait(false);
        foreach (var purl in purlsToAnalyze)
        {
            VulnerabilityMan.AssessPackageVersionVulnerabilities(purl, log);
        }
    }

    /// <summary>
    /// Returns the tar stream with its first entry already read, or null if neither gzip nor zstd
    /// produces one. Both wrappers leave the source open so that the second attempt can reuse it.
    /// </summary>
    private static TarInputStream? TryOpenTar(Stream stream, [NotNullWhen(true)] out TarEntry? initialEntry)
    {
        try
        {
            var gz = new TarInputStream(new GZipStream(stream, CompressionMode.Decompress, true), PrivobexLib.UTF8Encoding);
            try
            {
                // Reading the first entry is the format test, because a wrong compression or a
                // non-tar payload shows up as a failure here.
                initialEntry = gz.GetNextEntry();
                return gz;
            }
            catch
            {
                gz.Dispose();
            }
        }
        catch
        {
        }

        initialEntry = null;

        try
        {
            // Rewinds past the bytes the gzip attempt consumed; if the stream cannot seek, this
            // throws and the method returns null.
            stream.Position = 0;
            var gz = new TarInputStream(new DecompressionStream(stream, leaveOpen: true), PrivobexLib.UTF8Encoding);
            try
            {
                initialEntry = gz.GetNextEntry();
                return gz;
            }
            catch
            {
                gz.Dispose();
                return null;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Joins relative onto current one segment at a time: "." is skipped, ".." removes the last
    /// segment but never goes above the root, and any other segment is appended. For example, "etc"
    /// plus "../usr/lib/os-release" becomes "usr/lib/os-release", with no leading slash.
    /// </summary>
    private static string ResolveRelativePath(string current, string relative)
    {
        if (string.IsNullOrEmpty(relative))
        {
            return current;
        }

        var currentParts = current.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        var relativeParts = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);

        foreach ( var part in relativeParts)
        {
            if (part == ".")
            {
                continue;
            }
            if (part == "..")
            {
                if (currentParts.Count > 0)
                {
                    currentParts.RemoveAt(currentParts.Count - 1);
                }
            }
            else
            {
                currentParts.Add(part);
            }
        }

        return string.Join('/', currentParts);
    }
}

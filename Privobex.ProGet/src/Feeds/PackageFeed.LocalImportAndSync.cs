/*
 * Imports package files from a directory into this feed, applies metadata received through
 * replication to a package version, and lists the entries inside a locally stored package archive.
 * The import scans the directory, keeps only files whose names end with one of the feed's package
 * extensions, and hands each one to AddPackageAsync. When asked, it afterwards deletes the files
 * that were added. Replicated metadata first records the origin URL on the package and then sets
 * its listing, deprecation and publishing status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.Feeds;

public abstract partial class PackageFeed<TPackageVersionRow, TVersion, TManifest, TPackage, TConnector> : Feed<TConnector>, IPackageFeed, IReindexFeed, IPackageQueryableFeed<TPackageVersionRow, TVersion>, IRetentionFeed<StandardRetentionPackage<TVersion>>
    where TPackageVersionRow : class, IFeedPackageVersionTable<TPackageVersionRow>
    where TVersion : IPackageVersion<TVersion>, IParsable<TVersion>, IEquatable<TVersion>, IComparable<TVersion>
    where TManifest : IPackageManifest<TManifest>
    where TPackage : IPackageMetadata
    where TConnector : Connector, IConnector<TPackage, TConnector>
{
    public async Task ImportLocalPackagesAsync(string importPath, bool enumerateSubDirectories, bool allowOverwrite, bool importModifiedDate, CancellationToken cancellationToken, bool deleteFiles)
    {
        // Only files whose AddPackageAsync call completed are recorded here, so the deletion step
        // never removes a file that failed or already existed.
        var importedPackages = new List<string>();
        // This flips to false as soon as any file matches an extension, even if every install then
        // fails; it only gates the deletion step and the summary log.
        bool nothingToImport = true;
        this.LogDebug($"Scanning for packages in {importPath}...");
        if (Directory.Exists(importPath))
        {
            // The sorted sequence is turned into a list so that its count can be logged before the
            // loop begins.
            var filesInDirectory = this.SortBeforeImport(Directory.EnumerateFiles(importPath, "*.*", enumerateSubDirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)).ToList();
            this.LogDebug($"Importing {filesInDirectory.Count} files from the drop path...");
            foreach (var fileName in filesInDirectory)
            {
                // The extension test is a case-insensitive suffix match on the full path, so files
                // in any letter case are accepted.
                if (!this.PackageFileExtensions.Any(e => fileName.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
                    continue;

                if (nothingToImport)
                    nothingToImport = false;

                this.LogDebug($"Found {fileName}");
                try
                {
                    // The stream is opened for asynchronous reads, and other handles may still
                    // read or delete the file while it is open.
                    using (var file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, true))
                    {
                        // Without allowOverwrite, a package that already exists ends up in the
                        // PackageAlreadyExistsException handler below.
                        var options = allowOverwrite ? InstallPackageOptions.Overwrite : InstallPackageOptions.Default;

                        await this.AddPackageAsync(
                            file,
                            options,
                            new PackageInstallMetadata
                            {
                                FileName = Path.GetFileName(fileName),
                                Published = importModifiedDate ? File.GetLastWriteTimeUtc(fileName) : null
                            },
                            cancellationToken
                        ).ConfigureAwait(false);
                    }
                    this.LogDebug("Package added.");
                    importedPackages.Add(fileName);
                }
                catch (PackageAlreadyExistsException ex)
                {
                    // The file is not added to importedPackages, so it stays in the drop path.
                    this.LogWarning($"The package {ex.PackageId}.{ex.PackageVersion} already exists and will not be installed because the current configuration does not support overwriting packages.");
                }
                catch (Exception ex)
                {
                    // Any other failure is logged with its message only, and the loop moves on to
                    // the next file.
                    this.LogWarning($"Error installing package: {ex.Message}");
                    continue;
                }
            }
        }
        else
        {
            this.LogWarning($"Drop path {importPath} does not exist.");
            // A missing directory ends the import early, with no deletion and no summary log.
            return;
        }

        if (!nothingToImport)
        {
            if (deleteFiles)
            {
                this.LogDebug("Deleting files...");
                foreach (var packageFile in importedPackages)
                {
                    try
                    {
                        File.Delete(packageFile);
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be deleted is logged, and the remaining files are
                        // still processed.
                        this.LogWarning($"Error deleting imported package {packageFile} from bulk import path.", ex.ToString());
                        continue;
                    }
                }
            }

            // The count is the number of packages that were added, not the number of matching
            // files.
            this.LogDebug($"Indexed {importedPackages.Count} packages in {this.FeedName} feed.");
        }
    }

    public async Task ApplyReplicatedPackageMetadataAsync(FeedReplicationPackageMetadata packageMetadata, CancellationToken cancellationToken)
    {
        using var db = new Context();

        // The version identifier parsed from the replicated package URL is given its database id
        // before it is used below.
        var purl = await PackageVersionId.FromPUrl(packageMetadata.GetPurl()).EnsureDatabaseIdAsync(null);

        // The origin URL is the only value supplied here, and every other argument is null.
        this.CreateOrUpdatePackage((PUrl)purl, db, null, null, null, null, null, null, null, null, null, null, null, null, packageMetadata.OriginUrl, null, null);

        // The status carries the replicated listed, deprecated, deprecation reason, publisher and
        // published date values.
        await this.SetPackageStatusAsync(
            purl,
            new PackageStatus(null, packageMetadata.Listed, packageMetadata.Deprecated, packageMetadata.DeprecationReason, false, null, packageMetadata.PublishedBy, packageMetadata.PublishedDate, null),
            false,
            cancellationToken
        );
    }

    #region Sync

    internal async IAsyncEnumerable<SlimFileSystemInfo> EnumeratePackageContentsAsync(PackageVersionId purl, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The feed's archive type picks the listing function, and any other archive type yields an
        // empty sequence.
        Func<Stream, IEnumerable<SlimFileSystemInfo>>? entries = ArchiveType switch
        {
            PackageFileArchiveType.Zip => PackageFileInfo.ListZipEntries,
            PackageFileArchiveType.Tar => PackageFileInfo.ListTarEntries,
            PackageFileArchiveType.Tgz => PackageFileInfo.ListTgzEntries,
            _ => null
        };

        if (entries is not null)
        {
            // Virtual packages are excluded, and the stream stays open until enumeration ends or
            // the caller disposes the enumerator.
            using var openPackage = await this.OpenLocalPackageAsync(purl, OpenPackageOptions.NoVirtual, cancellationToken);
            if (openPackage is not null)
            {
                foreach (var entry in entries(openPackage))
                    yield return entry;
            }
        }
    }
    #endregion
}

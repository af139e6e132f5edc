/*
 * Rebuilds a feed's stored package data from its files and database rows, and adds new packages to
 * it. ReindexFeedAsync scans a snapshot of every package version once, re-hashing each stored file
 * and collecting rows with non-normalized versions or invalid names. It then repairs those rows,
 * optionally merges duplicate IDs, removes orphaned name entries, recomputes latest versions and
 * records health. ImportPackagesAsync feeds files from a directory into AddPackageAsync, which
 * writes the file to storage before indexing it in a database transaction.
 * ImportLegacyPackageDataAsync folds per-row results from a caller-supplied import delegate into
 * per-name latest-version entries.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using Privobex.Diagnostics;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Feeds.HealthCheck;
using Privobex.ProGet.Notifiers;
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds;

public abstract partial class PackageFeed<TPackageVersionRow, TVersion, TManifest, TPackage, TConnector> : Feed<TConnector>, IPackageFeed, IReindexFeed, IPackageQueryableFeed<TPackageVersionRow, TVersion>, IRetentionFeed<StandardRetentionPackage<TVersion>>
    where TPackageVersionRow : class, IFeedPackageVersionTable<TPackageVersionRow>
    where TVersion : IPackageVersion<TVersion>, IParsable<TVersion>, IEquatable<TVersion>, IComparable<TVersion>
    where TManifest : IPackageManifest<TManifest>
    where TPackage : IPackageMetadata
    where TConnector : Connector, IConnector<TPackage, TConnector>
{
    /// <summary>
    /// Runs its phases in a fixed order. The scan only records problems, and the repairs run after
    /// it so that renames and deletions never change the list being iterated. The latest-version
    /// pass re-queries at the end so it sees every earlier change.
    /// </summary>
    public virtual async Task ReindexFeedAsync(IReindexFeedExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Materialized once so the total can be reported up front and detectChange can index the
        // current row as packages[index - 1].
        var packages = this.GetPackageVersions().ToList();
        context.ReportTotalItemCount(packages.Count);

        // One instance per algorithm is reused for every package; each hashing pass replaces the
        // Hash value read afterwards.
        using var md5 = MD5.Create();
        using var sha1 = SHA1.Create();
        using var sha256 = SHA256.Create();
        using var sha512 = SHA512.Create();
        var hashes = new HashAlgorithm[] { md5, sha1, sha256, sha512 };

        // Rows are grouped by their normalized key, so several rows that parse to the same version
        // are handled together in normalizeVersions.
        var entriesToNormalize = new Dictionary<PackageVersionId, List<TPackageVersionRow>>();
        var entriesWithIncorrectNames = new List<PackageVersionId>();

        // Incremented before any hashing for the current row, so index - 1 always points at the
        // package being checked.
        var index = 0;
        foreach (var package in packages)
        {
            var purl = package.GetPUrl();
            context.ReportCurrentItem(index++, purl.ToString());

            // Invalid names are only logged here; the merge happens after the scan, once version
            // normalization has run.
            if (!this.IsPackageNameValid(purl, out var expected))
            {
                this.LogWarning($"Invalid name: {purl} (expected: {expected})");
                entriesWithIncorrectNames.Add(purl);
            }

            var normalizedVersion = PackageVersion<TVersion>.Parse(package.Package_Version).ToNormalizedUniqueString();
            if (normalizedVersion != package.Package_Version)
            {
                // Clearing Id makes the key depend only on name and normalized version, not on any
                // one row's database ID.
                var key = purl with { Version = normalizedVersion, Id = null };
                if (!entriesToNormalize.TryGetValue(key, out var list))
                {
                    list = new List<TPackageVersionRow>();
                    entriesToNormalize.Add(key, list);
                }

                this.LogWarning($"Nonnormalized version detected in {purl} (expected: {expected})");
                list.Add(package);
            }

            var storagePath = this.GetStoragePath(package);
            // A null stream means the file is absent at its expected path; that case is handled
            // below and ends with continue, so hashing is skipped.
            using var stream = await this.FileSystem.OpenReadAsync(storagePath, FileAccessHints.SequentialScan, cancellationToken).ConfigureAwait(false);
            if (stream is null)
            {
                var foundMatch = false;

                this.LogWarning("Package file " + storagePath + " does not exist.");
                // Each candidate is accepted only when its SHA-1 equals the stored SHA-1. A null
                // stored hash becomes an empty span, which never matches.
                foreach (var altName in this.GetPotentialAlternateFileNames(package))
                {
                    await using var altStream = await this.FileSystem.OpenReadAsync(altName, FileAccessHints.SequentialScan, cancellationToken);
                    if (altStream is not null)
                    {
                        var hash = await SHA1.HashDataAsync(altStream, cancellationToken);
                        if (package.Hash_SHA1_Bytes.AsSpan().SequenceEqual(hash))
                        {
                            foundMatch = true;
                        }
                    }

                    // Both a successful and a failed rename leave the loop, so at most one
                    // matching candidate is tried.
                    if (foundMatch)
                    {
                        this.LogInformation("Found package file at " + altName + "; attempting to rename...");
                        try
                        {
                            await FileSystem.MoveFileAsync(altName, storagePath, true, cancellationToken);
                            this.LogInformation("Package file renamed to " + storagePath);
                            break;
                        }
                        catch (Exception ex)
                        {
                            this.LogWarning("An error occured while renaming the file: " + ex.Message);
                            this.LogDebug(ex.ToString());
                            break;
                        }
                    }
                }

                // The database row is removed only when the context asks for it and no alternate
                // file matched; otherwise the row is kept as is.
                if (context.DeleteMissing && !foundMatch)
                {
                    this.LogWarning("Package file " + storagePath + " does not exist; removing database entry...");
                    this.DeletePackageFromDatabase(purl);
                }

                continue;
            }

            // A single read of the stream feeds all four algorithms in the hashes array.
            await MultiHasher.ComputeHashesAsync(stream, hashes, cancellationToken).ConfigureAwait(false);

            // Set by detectChange when any stored non-empty hash differs from the recomputed one.
            // A row whose stored hashes are all null or empty is never marked.
            var needsHashUpdate = false;
            detectChange(package.Hash_MD5_Bytes, md5, storagePath, ref needsHashUpdate, "md5");
            detectChange(package.Hash_SHA1_Bytes, sha1, storagePath, ref needsHashUpdate, "sha1");
            detectChange(package.Hash_SHA256_Bytes, sha256, storagePath, ref needsHashUpdate, "sha256");
            detectChange(package.Hash_SHA512_Bytes, sha512, storagePath, ref needsHashUpdate, "sha512");

            if (needsHashUpdate)
            {
                // All four hashes are written together, even when only one of them differed.
                await DB.FeedPackageVersions_CreateOrUpdatePackageVersionAsync(
                    feedId: package.Feed_Id,
                    packageVersionId: package.PackageVersion_Id,
                    Hash_MD5: md5.Hash,
                    Hash_SHA1: sha1.Hash,
                    Hash_SHA256: sha256.Hash,
                    Hash_SHA512: sha512.Hash
                ).ConfigureAwait(false);
            }
        }

        foreach (var kvp in entriesToNormalize)
        {
            // Each group copies its files to the path for the normalized version and then deletes
            // the old files.
            await normalizeVersions(kvp.Key, kvp.Value);
        }

        foreach (var id in entriesWithIncorrectNames)
        {
            // Re-fetched because the normalization pass may have deleted the row; a row that is
            // gone, or whose name is now valid, is skipped.
            var v = this.GetPackageVersion(id);
            if (v is not null && !this.IsPackageNameValid(id, out var expected))
            {
                var expectedId = expected.EnsureDatabaseId().Id!.Value;

                this.LogInformation($"Attempting to merge for {id} (ID={v.PackageVersion_Id}) into (ID={expectedId})...");
                // The file is moved only when the merge returns "U"; any other result leaves
                // storage untouched.
                var mergeResult = DB.FeedPackageVersions_MergePackageVersion(this.FeedId, v.PackageVersion_Id, expectedId);
                if (mergeResult == "U")
                {
                    try
                    {
                        var oldPath = this.GetStoragePath(v);
                        var newPath = this.GetStoragePath(expected);
                        this.LogDebug($"Attempting to rename file {oldPath} to {newPath}...");
                        // Overwrite is true, so an existing file at the expected path is replaced.
                        // A failed move is logged and the loop continues with the next ID.
                        await FileSystem.MoveFileAsync(oldPath, newPath, true, cancellationToken);
                        this.LogInformation("Package file renamed.");
                    }
                    catch (Exception ex)
                    {
                        this.LogWarning("An error occured while renaming the file: " + ex.Message);
                        this.LogDebug(ex.ToString());
                    }
                }
            }
        }

        // These calls take no feed ID, so duplicates are found and merged across every row those
        // queries return, not only this feed's rows.
        if (context.Deduplicate)
        {
            // Sorting by descending ID before grouping means each group's key comes from its first
            // row, the one with the highest ID. The loop below treats that row as canonical and
            // merges every other ID into it.
            var duplicatedVersions = DB.PackageVersionIds_GetDuplicates()
                .Where(v => v.Max_PackageVersion_Id is not null)
                .OrderByDescending(v => v.PackageVersion_Id)
                .GroupBy(PackageVersionId.FromTable)
                .ToList();

            if (duplicatedVersions.Count > 0)
            {
                this.LogDebug($"There are {duplicatedVersions.Count} duplicated {this.FeedType} version sets...");

                foreach (var versions in duplicatedVersions)
                {
                    var canonicalVersion = versions.Key;
                    this.LogDebug($"{canonicalVersion} (ID={canonicalVersion.Id}) is the canonical version in the set of {versions.Count()}...");
                    foreach (var version in versions.Where(v => v.PackageVersion_Id != canonicalVersion.Id))
                    {
                        this.LogDebug($"Deduplicating {version.GetPUrl()} (ID={version.PackageVersion_Id})...");
                        DB.PackageVersionIds_DeduplicateId(canonicalVersion.Id, version.PackageVersion_Id);
                    }
                }
            }

            // Names are ranked by their highest version ID, with null treated as 0 so such names
            // sort last. The first row in each group then supplies the canonical name.
            var duplicatedNames = DB.PackageNameIds_GetDuplicates()
                .OrderByDescending(n => n.Max_PackageVersion_Id.GetValueOrDefault())
                .GroupBy(PackageNameId.FromTable)
                .ToList();

            if (duplicatedNames.Count > 0)
            {
                this.LogDebug($"There are {duplicatedNames.Count} duplicated {this.FeedType} name sets...");

                foreach (var names in duplicatedNames)
                {
                    var canonicalName = names.Key;
                    this.LogDebug($"{canonicalName} (ID={canonicalName.Id}) is the canonical name in the set of {names.Count()}...");
                    foreach (var name in names.Where(v => v.PackageName_Id != canonicalName.Id))
                    {
                        this.LogDebug($"Deduplicating {PackageNameId.FromTable(name)} (ID={name.PackageName_Id})...");
                        DB.PackageNameIds_DeduplicateId(canonicalName.Id, name.PackageName_Id);
                    }
                }
            }
        }

        this.LogDebug("Checking for orphaned FeedPackages...");
        // Runs on every reindex, whether or not deduplication was requested.
        var orphaned = await DB.FeedPackages_GetOrphanedAsync(this.FeedId);
        if (orphaned.Count > 0)
        {
            this.LogDebug($"Found {orphaned.Count} orphaned name entries.");
            foreach (var o in orphaned)
            {
                this.LogInformation($"Removing orphaned FeedPackages entry for {new PackageNameId(o.PackageType_Name, o.Package_Name, o.PackageGroup_Name, o.PackageName_Id)}...");
                DB.FeedPackages_DeletePackage(this.FeedId, o.PackageName_Id);
            }
        }
        else
        {
            this.LogDebug("No orphaned FeedPackages found.");
        }

        this.LogDebug("Recalculating latest versions of packages...");
        // Re-queried so deleted, merged or renamed rows from the earlier passes are reflected in
        // the stored latest versions.
        foreach (var packageVersions in this.GetPackageVersions().GroupBy(v => v.PackageName_Id))
        {
            var versions = packageVersions
                .Select(v => PackageVersion<TVersion>.Parse(v.Package_Version))
                .ToList();

            // Max yields null when nothing is left, so a name whose versions are all prerelease
            // gets a null latest stable version.
            DB.FeedPackages_SetLatestVersions(
                this.FeedId,
                packageVersions.Key,
                versions.Max()?.ToNormalizedUniqueString(),
                versions.Where(v => !v.IsPrerelease).Max()?.ToNormalizedUniqueString()
            );
        }

        this.LogDebug("Health check complete; recording results...");
        // Stores a freshly constructed FeedHealthInfo as the recorded health result.
        DB.Feeds_RecordHealth(this.FeedId, Persistence.SerializeToPersistedObjectXml(new FeedHealthInfo()), false, false);

        // A null or empty stored hash is treated as unknown and never counts as a mismatch. The
        // warning names the current package through packages[index - 1].
        void detectChange(byte[]? oldHashBytes, HashAlgorithm newHasher, string storagePath, ref bool changed, string algorithm)
        {
            if (oldHashBytes is not null && (oldHashBytes.Length > 0) && !oldHashBytes.AsSpan().SequenceEqual(newHasher.Hash))
            {
                this.LogWarning($"{algorithm} hash does not match for {this.FeedType} {packages[index - 1]}; updated to match {storagePath}...");
                changed = true;
            }
        }

        // Every row in the group targets the same new path, and the copy overwrites, so the last
        // row copied leaves its file at that path.
        async Task normalizeVersions(PackageVersionId purl, List<TPackageVersionRow> packages)
        {
            foreach (var package in packages)
            {
                var oldPath = this.GetStoragePath(package);
                var newPath = this.GetStoragePath(purl);

                // Rows whose version string cannot be parsed are skipped, leaving both their file
                // and their row unchanged.
                if (!PackageVersion<TVersion>.TryParse(package.Package_Version, null, out var oldVer))
                    continue;

                this.LogInformation($"Attempting to download to update {this.FeedType} version from {oldVer.ToNormalizedUniqueString()} to {purl.Version}...");
                try
                {
                    // The file is copied and then the original is deleted, rather than moved;
                    // these calls take no cancellation token.
                    await FileSystem.CopyFileAsync(oldPath, newPath, true);

                    this.LogInformation($"Successfully downloaded new version of to {newPath}; deleting old version...");
                    await FileSystem.DeleteFileAsync(oldPath);
                }
                catch (Exception ex)
                {
                    this.LogError($"The file could not be renamed; deleting database record and skipping renaming: {ex.Message}");
                    this.LogDebug(ex.ToString());
                    // If the copy or delete throws, the database row is removed so it no longer
                    // points at a file under a version that is not normalized.
                    DB.FeedPackageVersions_DeletePackageVersion(this.FeedId, package.PackageVersion_Id);
                }
            }
        }
    }
    /// <summary>
    /// Returns the names unchanged unless a subclass orders them. The order only decides which
    /// files are handed to workers first, since five imports can run at once.
    /// </summary>
    protected virtual IEnumerable<string> SortBeforeImport(IEnumerable<string> fileNames) => fileNames;
    /// <summary>
    /// Imports every file under the path, optionally including subdirectories. A file that fails is
    /// logged and skipped, so one bad file does not stop the others.
    /// </summary>
    public virtual async Task ImportPackagesAsync(string importPath, bool deleteFiles, bool allowOverwrite, bool enumerateSubDirectories, bool importModifiedDate, CancellationToken cancellationToken)
    {
        // Enumerated lazily, so files are listed as the parallel loop consumes them.
        var files = Directory.EnumerateFiles(importPath, "*", enumerateSubDirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        var sortedFiles = this.SortBeforeImport(files);

        async Task ImportPackageAsync(string fileName)
        {
            this.LogInformation($"Importing file {fileName}...");
            try
            {
                using var file = File.OpenRead(fileName);
                // With allowOverwrite false the default options are passed, and whether an
                // existing version is replaced then depends on AddPackageAsync.
                var package = await this.AddPackageAsync(
                    file,
                    allowOverwrite ? InstallPackageOptions.Overwrite : InstallPackageOptions.Default,
                    cancellationToken: cancellationToken
                );

                // Closes the source handle before File.Delete below, which could otherwise fail
                // while the file is still open.
                file.Dispose();

                if (deleteFiles)
                {
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch
                    {
                        this.LogWarning($"Unable to delete import file {fileName}, attempting to overwrite with zero bytes...");
                        // Falls back to emptying the file so it cannot be imported again with its
                        // old contents; an exception here is caught by the outer handler.
                        await File.WriteAllBytesAsync(fileName, Array.Empty<byte>());
                    }
                }

                this.LogInformation($"Imported {this.FeedType} {package.PUrl} from source {fileName}.");
            }
            catch (Exception ex)
            {
                // Any exception from opening, adding or the fallback write ends up here and is
                // logged; it is not rethrown.
                this.LogError($"Skipping file {fileName} due to import error: {ex.Message}");
            }
        }

        var options = new ParallelOptions()
        {
            CancellationToken = cancellationToken,
            MaxDegreeOfParallelism = 5
        };

        // The per-item token is ignored; cancellation comes from the captured token passed to
        // AddPackageAsync and to the loop options.
        await Parallel.ForEachAsync(sortedFiles, options, (n, _) => new ValueTask(ImportPackageAsync(n)));
    }
    /// <summary>
    /// Each row is imported through the delegate, which returns the name ID, version and size. The
    /// results are reduced to one latest and one latest-stable version per name ID and then written
    /// in one batch.
    /// </summary>
    private protected async Task ImportLegacyPackageDataAsync<TOldRow>(
        ImportLegacyPackageDataContext context,
        IEnumerable<TOldRow> oldRows,
        Func<TOldRow, Task<(int nameId, PackageVersion<TVersion> version, long size)>> importAsync,
        CancellationToken cancellationToken)
    {
        // Keyed by name ID, so the batch written below is in ascending name ID order.
        var latestVersions = new SortedList<int, (PackageVersion<TVersion>? LatestVersion, PackageVersion<TVersion>? LatestStableVersion, long? TotalDownloads)>();

        int rowCount = 0;
        foreach (var old in oldRows)
        {
            rowCount++;

            // Up to three attempts per row. Cancellation is checked before each attempt, and a
            // successful attempt leaves the loop through break.
            for (int i = 1; i <= 3; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    (int nameId, PackageVersion<TVersion> version, long size) = await importAsync(old)
                        .ConfigureAwait(false);

                    // When the name ID has no entry yet, TryGetValue leaves latest at its default,
                    // so both versions and the download count are null in the comparisons below.
                    if (!latestVersions.TryGetValue(nameId, out var latest) ||
                        LatestVersionComparer<TVersion>.Default.Compare(version, latest.LatestVersion) > 0 ||
                        IgnoreLatestPrereleasePackageComparer<TVersion>.Default.Compare(version, latest.LatestStableVersion) > 0)
                    {
                        // Each field is compared separately, so a version can replace the latest
                        // version while the current latest stable version is kept, or the reverse.
                        latestVersions[nameId] = (
                            LatestVersion: LatestVersionComparer<TVersion>.Default.Compare(version, latest.LatestVersion) > 0 ? version : latest.LatestVersion,
                            LatestStableVersion: IgnoreLatestPrereleasePackageComparer<TVersion>.Default.Compare(version, latest.LatestStableVersion) > 0 ? version : latest.LatestStableVersion,
                            TotalDownloads: latest.TotalDownloads
                        );
                    }

                    break;
                }
                catch (Exception ex)
                {
                    this.LogWarning("Error reading package: " + ex.Message);
                    if (i < 3)
                    {
                        this.LogDebug("Retrying...");
                        continue;
                    }

                    // After the third failure the exception is rethrown unless failed packages are
                    // ignored. If they are, the row is dropped and the outer loop moves on.
                    if (!context.IgnoreFailedPackages)
                        throw;
                }
            }
        }

        if (context.VerboseLogging)
            this.LogDebug($"Read {rowCount} rows into {latestVersions.Count} packages.");

        // TotalDownloads is only carried over from earlier entries, so it is written as 0 while it
        // is null. DeleteMissing is false, so names absent from this batch are not removed.
        await DB.FeedPackages_UpdatePackageDataAsync(
            FeedId,
            latestVersions.Select(p => new FeedPackageEntry
            {
                PackageName_Id = p.Key,
                Latest_Package_Version = p.Value.LatestVersion?.ToNormalizedUniqueString(),
                LatestStable_Package_Version = p.Value.LatestStableVersion?.ToNormalizedUniqueString(),
                Total_Download_Count = p.Value.TotalDownloads ?? 0
            }),
            DeleteMissing: false
        ).ConfigureAwait(false);
    }
    /// <summary>
    /// Explicit interface implementation that forwards to the typed overload and returns its
    /// TPackage as IPackageMetadata.
    /// </summary>
    async Task<IPackageMetadata> IPackageFeed.AddPackageAsync(Stream stream, InstallPackageOptions options, PackageInstallMetadata? installMetadata, CancellationToken cancellationToken)
    {
        return await this.AddPackageAsync(stream, options, installMetadata, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Does nothing by default. Subclasses can replace or fill installMetadata from the parsed
    /// manifest before validation uses it.
    /// </summary>
    protected virtual void EnsurePackageInstallMetadata(TManifest manifest, ref PackageInstallMetadata? installMetadata) { }

    [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Validated by ArgumentNullException.Throw call.")]
    public virtual async Task<TPackage> AddPackageAsync(Stream stream, InstallPackageOptions options = InstallPackageOptions.Default, PackageInstallMetadata? installMetadata = null, CancellationToken cancellationToken = default)
    {
        // The stream is required; the manifest read, the copy to storage and the recorded size all
        // come from it or from its buffered copy.
        ArgumentNullException.ThrowIfNull(stream);

        // The stream is read twice (manifest, then storage), so a forward-only stream is first
        // buffered into a temporary stream.
        var source = stream;
        if (!stream.CanSeek)
        {
            // The buffered copy is rewound so the manifest reader starts at the first byte.
            source = new TemporaryStream();
            await stream.CopyToAsync(source, cancellationToken).ConfigureAwait(false);
            source.Position = 0;
        }

        try
        {
            // A missing argument becomes an empty instance, so later code can read its fields
            // without null checks.
            installMetadata ??= new PackageInstallMetadata();
            TManifest manifest;
            byte[]? manifestBytes;
            try
            {
                (manifest, manifestBytes) = TManifest.ReadAndParseMetadataFromPackage(source, installMetadata);
            }
            catch (EndOfStreamException)
            {
                // A truncated or non-ZIP file is reported as InvalidPackageException; other
                // exceptions from the reader pass through unchanged.
                this.LogError("End of stream reached; assuming corrupt file.");
                throw new InvalidPackageException("The package file is corrupt.");
            }
            catch (InvalidDataException)
            {
                this.LogError("File.Data was not a valid ZIP archive.");
                throw new InvalidPackageException("The package file is corrupt.");
            }

            // Subclass metadata comes from the manifest, so the hook runs after reading it.
            this.EnsurePackageInstallMetadata(manifest, ref installMetadata);
            // Runs before any storage or database write, so a rejection here leaves both
            // unchanged.
            await this.ValidateManifestBeforeAddAsync(manifest, installMetadata, options, cancellationToken).ConfigureAwait(false);

            // The manifest identity takes precedence; install metadata is used only when the
            // manifest has none.
            var purl = manifest.PUrl ?? installMetadata.PUrl ?? throw new InvalidPackageException("The package does not identify its name and version.");
            var existing = this.GetPackageVersion(purl);
            // An existing version only blocks the add when CreateOnly is set.
            if (existing != null && options.HasFlag(InstallPackageOptions.CreateOnly))
                throw new PackageAlreadyExistsException(purl.Name.ToReadableName(), purl.Version);

            // Only the net growth is checked against the quota. For example, replacing a stored 4
            // MB version with a 10 MB file checks 6 MB.
            this.EnsureQuotaMet(source.Length - (existing?.Package_Size ?? 0));

            using var md5 = MD5.Create();
            using var sha1 = SHA1.Create();
            using var sha256 = SHA256.Create();
            using var sha512 = SHA512.Create();

            // Storage gets the file before the database row exists. If the database write below
            // fails, the file is already stored.
            var storagePath = this.GetStoragePath(purl);
            // The parent directory is created only when the storage path has a directory part.
            var parentDir = PathEx.GetDirectoryName(storagePath);
            if (!string.IsNullOrEmpty(parentDir))
                await this.FileSystem.CreateDirectoryAsync(parentDir, cancellationToken).ConfigureAwait(false);

            await using (var target = await this.FileSystem.CreateFileAsync(storagePath, FileAccessHints.SequentialScan, cancellationToken).ConfigureAwait(false))
            {
                // The manifest read advanced the stream, so it is rewound before the copy; hashes
                // are computed during that same copy.
                source.Position = 0;
                await MultiHasher.CopyAndComputeHashesAsync(source, target, null, [md5, sha1, sha256, sha512], cancellationToken).ConfigureAwait(false);
            }

            // Runs after the file is in storage and before any database work.
            await this.AfterPackageCopiedAsync(manifest, installMetadata, cancellationToken).ConfigureAwait(false);

            // CreateOrUpdatePackage and the indexed hook share one transaction; if either throws,
            // the commit is not reached.
            using (var db = new DB.Context())
            {
                db.BeginTransaction();
                // publishDate falls back to the current UTC time, and packageSize is the length of
                // the seekable source, which is the buffered copy for forward-only input.
                var (packageVersionId, packageNameId) = this.CreateOrUpdatePackage(
                    (PUrl)purl,
                    db,
                    publishDate: installMetadata.Published ?? DateTime.UtcNow,
                    packageSize: source.Length,
                    cached: options.HasFlag(InstallPackageOptions.Cache),
                    listed: installMetadata.Listed,
                    manifest: manifestBytes,
                    md5: md5.Hash,
                    sha1: sha1.Hash,
                    sha256: sha256.Hash,
                    sha512: sha512.Hash,
                    fileName: installMetadata.FileName,
                    originUrl: installMetadata.OriginUrl,
                    deprecated: installMetadata.Deprecated,
                    deprecationReason: installMetadata.DeprecationReason
                );
                await this.AfterPackageIndexedAsync(db, packageNameId, packageVersionId, manifest, installMetadata, cancellationToken).ConfigureAwait(false);
                db.CommitTransaction();
            }

            // The row is looked up again to get the IDs the database assigned.
            var package = this.GetLocalPackage(this.GetPackageVersion(purl) ?? throw new InvalidOperationException($"{purl} was not recorded."));
            // Packages added with the Cache option are indexed without sending PKGADD
            // notifications.
            if (!options.HasFlag(InstallPackageOptions.Cache))
                await NotifierMan.SendPackageNotificationsAsync(this, package, "PKGADD", cancellationToken).ConfigureAwait(false);

            return package;
        }
        finally
        {
            // Only the temporary buffer is disposed here; the caller's stream is left open.
            if (source != stream)
                await source.DisposeAsync().ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Completes immediately by default; an override can throw to reject a package before anything
    /// is stored.
    /// </summary>
    protected virtual Task ValidateManifestBeforeAddAsync(TManifest manifest, PackageInstallMetadata installMetadata, InstallPackageOptions options, CancellationToken cancellationToken) => Task.CompletedTask;
}

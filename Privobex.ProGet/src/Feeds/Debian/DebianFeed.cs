/*
 * Manages a Debian package feed on top of the legacy feed base by storing .deb files in the feed's
 * file system and recording each version in the database. Installing parses the package's control
 * data and normalizes its version. It then writes the file while hashing it, and in one
 * transaction records the row and recomputes that name's latest and latest-stable versions.
 * Deleting removes the row and recomputes latest versions from the remaining ones before deleting
 * the file. Signing uses the RSA secret key in the feed config. Legacy import reads old Debian
 * rows with up to three attempts each and writes the accumulated per-key summaries in one batch at
 * the end.
 */
using System.Data;
using System.Runtime.InteropServices;
using Privobex.Diagnostics;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.LilPgp;
using Quartz;

#nullable enable

namespace Privobex.ProGet.Feeds.Debian;

public sealed class DebianFeed : LegacyFeed, ILegacyImportableFeed
{
    /// <summary>
    /// The comparison is ordinal and case-sensitive, so every DebianFeed wraps a feed row whose
    /// type name is exactly "Debian".
    /// </summary>
    public DebianFeed(Privobex.ProGet.Data.Tables.Feeds feed) : base(feed)
    {
        if (feed.FeedType_Name != "Debian")
            throw new ArgumentException("Feed must be a Debian feed.", nameof(feed));
    }

    /// <summary>
    /// Returns null only when no feed row exists; a row of another feed type makes the constructor
    /// throw instead.
    /// </summary>
    public static DebianFeed? GetDebianFeed(int feedId)
    {
        var feed = Privobex.ProGet.Data.DB.Feeds_GetFeed(feedId, null);
        if (feed == null)
            return null;

        return new DebianFeed(feed);
    }
    /// <summary>
    /// Same contract as the id overload: null when no row matches the name, ArgumentException when
    /// the row is not a Debian feed.
    /// </summary>
    public static DebianFeed? GetDebianFeed(string feedName)
    {
        var feed = Privobex.ProGet.Data.DB.Feeds_GetFeed(null, feedName);
        if (feed == null)
            return null;

        return new DebianFeed(feed);
    }

    public override string DefaultRootStoragePath => ProGetConfig.Storage.DebianPackagesLibrary;
    public bool SupportsDeprecation => false;
    public bool SupportsUnlisting => false;

    /// <summary>
    /// Accumulates summary data during legacy import for one key: the highest version, the highest
    /// non-prerelease version and the summed download count.
    /// </summary>
    private sealed class PackageImportData
    {
        public PackageVersion<DebianVersion>? LatestDebianVersion { get; private set; }
        public PackageVersion<DebianVersion>? LatestStableVersion { get; private set; }
        public long TotalDownloads { get; private set; }
        public void Update(PackageVersion<DebianVersion> version, long downloads)
        {
            // Rows may arrive in any version order; only a strictly greater version replaces the
            // current one, so a repeated equal version keeps the first instance.
            if (version.CompareTo(this.LatestDebianVersion) > 0)
                this.LatestDebianVersion = version;
            // Prerelease versions can become LatestDebianVersion but never LatestStableVersion,
            // which therefore stays null for a key that only has prereleases.
            if (!version.IsPrerelease && version.CompareTo(this.LatestStableVersion) > 0)
                this.LatestStableVersion = version;

            // Downloads are added for every row, whatever its version, so the total covers all
            // versions seen for the key.
            this.TotalDownloads += downloads;
        }
    }

    public DebianFeedConfig DebianFeedConfig => (DebianFeedConfig)this.FeedConfig;

    /// <summary>
    /// Forces the config to DebianFeedConfig, which is what lets the DebianFeedConfig property cast
    /// without failing.
    /// </summary>
    private protected override FeedConfig CreateFeedConfig(Privobex.ProGet.Data.Tables.Feeds f) => base.CreateFeedConfig(f).EnsureType<DebianFeedConfig>();

    /// <summary>
    /// Uses an RSA private key packet taken from the feed's stored secret keys and always hashes
    /// with SHA-256; without such a key it throws InvalidOperationException rather than returning
    /// unsigned data.
    /// </summary>
    public byte[] Sign(byte[] data, bool detached)
    {
        var keys = new PgpMessage(this.DebianFeedConfig.SecretKeys);
        if (!keys.TryGetPacket<PgpRsaPrivateKeyPacket>(out var sk))
            throw new InvalidOperationException("No signing key is associated with this feed.");

        // When detached is false, the data is returned clear-text signed. When it is true, only a
        // signature packet is armored as a message.
        if (!detached)
        {
            return AsciiArmor.ClearTextSign(data, sk, PgpHashAlgorithm.SHA256);
        }
        else
        {
            // The detached form wraps a single signature packet in a message and armors that, so
            // the caller must publish the signed data separately.
            var message = PgpMessage.Create(PgpSignaturePacket.Sign(data, sk, PgpHashAlgorithm.SHA256));
            return AsciiArmor.Encode(message.RawBytes.Span, ArmoredDataType.Message);
        }
    }

    /// <summary>
    /// The component becomes the name's group and the architecture goes into an "arch" qualifier
    /// after URI escaping, e.g. "amd64" gives "arch=amd64" and "x+y" gives "arch=x%2By".
    /// </summary>
    public static PackageVersionId CreatePUrl(string? component, string name, string architecture, string version)
    {
        return new PackageVersionId(new PackageNameId(FeedType.Debian, name, component), version, $"arch={Uri.EscapeDataString(architecture)}", null);
    }

    /// <summary>
    /// Loads every version row of the feed, filters by component (case-insensitive, on the table
    /// row) and by architecture (exact match, after conversion). It then groups by component, name
    /// and architecture and sorts each group by descending version. Example: foo 1.0 and 1.2 on
    /// amd64 plus foo 1.0 on i386 give foo 1.2 amd64 and foo 1.0 i386 unless allVersions is true,
    /// which returns all three.
    /// </summary>
    public async Task<IList<DebianPackage>> GetAllPackagesAsync(string? component = null, string? architecture = null, bool allVersions = false, CancellationToken cancellationToken = default)
    {
        var rows = await Privobex.ProGet.Data.DB.FeedPackageVersions_GetPackageVersionsAsync(this.FeedId).ConfigureAwait(false);
        var packages = rows
            .Where(p => component == null || component.Equals(p.PackageGroup_Name, StringComparison.OrdinalIgnoreCase))
            .Select(DebianPackage.FromTable);

        if (architecture != null)
            packages = packages.Where(p => architecture.Equals(p.Architecture));

        var groupedPackages = packages.GroupBy(p => (p.Component, p.Name, p.Architecture))
            .Select(g => g.OrderByDescending(p => p.DebianVersion));

        return (allVersions ? groupedPackages.SelectMany(g => g) : groupedPackages.Select(g => g.First())).ToList();
    }

    /// <summary>
    /// Looks the version up by id, type, group, name, version and qualifier text, using the given
    /// context or the default one; a missing qualifier is passed as null.
    /// </summary>
    public Privobex.ProGet.Data.Tables.FeedPackageVersions_Extended? GetPackageVersion(PackageVersionId packageVersionId, Privobex.ProGet.Data.DB.Context? db = null)
    {
        ArgumentNullException.ThrowIfNull(packageVersionId, nameof(packageVersionId));
        var qualifier = packageVersionId?.Qualifier;
        return (db ?? Privobex.ProGet.Data.DB.Context.Default).FeedPackageVersions_GetPackageVersion(this.FeedId, packageVersionId?.Id, packageVersionId?.Name.Type, packageVersionId?.Name.Group, packageVersionId?.Name.Name, packageVersionId?.Version, qualifier.HasValue ? (string)qualifier.GetValueOrDefault() : null);
    }

    /// <summary>
    /// Returns null when the feed has no matching row. A non-seekable file stream is buffered into
    /// a rewound TemporaryStream and the original is disposed, so a non-null result is seekable
    /// whenever the file system returns one.
    /// </summary>
    public async Task<Stream?> OpenPackageAsync(PackageVersionId packageId, OpenPackageOptions? options)
    {
        var row = this.GetPackageVersion(packageId);
        if (row != null)
        {
            var stream = await this.FileSystem.OpenReadAsync(this.GetStoragePath(row)).ConfigureAwait(false);
            if (stream != null && !stream.CanSeek)
            {
                var ms = new TemporaryStream();
                stream.CopyTo(ms);
                ms.Position = 0;
                stream.Dispose();
                return ms;
            }
            return stream;
        }

        return null;
    }

    /// <summary>
    /// A null component is stored as "main", matching the default ReadPackage applies.
    /// </summary>
    public async Task InstallPackageAsync(string? component, Stream packageStream, InstallPackageOptions options)
    {
        var context = new PackageInstallMetadata {
            DebianComponent = component ?? "main"
        };
        DateTime? publishDate = null;
        var listed = true;

        CancellationToken cancellationToken = default;

        ArgumentNullException.ThrowIfNull(packageStream, nameof(packageStream));

        var source = packageStream;
        try
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            using var sha1 = System.Security.Cryptography.SHA1.Create();
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            using var sha512 = System.Security.Cryptography.SHA512.Create();

            // The package is read twice, once to parse its control data and again from position 0
            // to store and hash it, so a non-seekable input is first copied to a temporary stream.
            if (!packageStream.CanSeek)
            {
                source = new TemporaryStream();

                await packageStream.CopyToAsync(source, cancellationToken).ConfigureAwait(false);
                source.Position = 0;
            }

            (var debianPackage, var manifestBytes) = ReadPackage(source, context);

            var packageId = debianPackage.PUrl;
            // The version is stored in normalized form, but if no row exists under it and one
            // exists under the raw version text, that raw id is reused so the reinstall updates
            // the existing row instead of adding a second one.
            var normalizedVersion = PackageVersion<DebianVersion>.Parse(packageId.Version, null).ToNormalizedUniqueString();
            var myPurl = normalizedVersion == packageId.Version ? packageId : new PackageVersionId(packageId.Name, normalizedVersion, packageId.Qualifier, null);

            var existingPackage = this.GetPackageVersion(myPurl);
            if (existingPackage == null && packageId != myPurl)
            {
                existingPackage = this.GetPackageVersion(packageId);
                if (existingPackage != null)
                    myPurl = packageId;
            }

            // Without CreateOnly, an existing package is overwritten in storage and its row is
            // updated.
            if (existingPackage != null && options.HasFlag(InstallPackageOptions.CreateOnly))
                throw new PackageAlreadyExistsException(debianPackage.Id ?? debianPackage.Name, debianPackage.Version.ToString());

            var storagePath = this.GetStoragePath(myPurl);

            var parentDir = PathEx.GetDirectoryName(storagePath);
            if (!string.IsNullOrEmpty(parentDir))
                await this.FileSystem.CreateDirectoryAsync(parentDir, cancellationToken).ConfigureAwait(false);

            using (var writeStream = await this.FileSystem.CreateFileAsync(storagePath, FileAccessHints.SequentialScan, cancellationToken).ConfigureAwait(false))
            {
                // ReadPackage left the stream at an arbitrary position, so it is rewound; the
                // single copy pass computes MD5, SHA-1, SHA-256 and SHA-512, whose Hash values are
                // stored with the row.
                source.Position = 0;
                await MultiHasher.CopyAndComputeHashesAsync(source, writeStream, null, [md5, sha1, sha256, sha512], cancellationToken).ConfigureAwait(false);
            }

            // The database work runs only after the file is fully written, in one ReadCommitted
            // transaction covering name id, version id, the version row and the latest-version
            // update.
            using var db = new Privobex.ProGet.Data.DB.Context();
            await db.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken).ConfigureAwait(false);

            // The size comes from source, which is the buffered copy when the caller's stream was
            // not seekable; publishDate falls back to the current UTC time.
            var (packageVersionId, packageNameId) = this.ImportPackageIntoDB(myPurl, db, publishDate: publishDate ?? DateTime.UtcNow, packageSize: source.Length, cached: options.HasFlag(InstallPackageOptions.Cache), listed: listed, allow:null,manifest:manifestBytes, md5: md5.Hash, sha1: sha1.Hash, sha256: sha256.Hash, sha512:sha512.Hash, fileName: context.FileName, originUrl: context.OriginUrl);

            await db.CommitTransactionAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Only a temporary copy made here is disposed; the caller's stream is left open for
            // the caller to dispose.
            if (source != packageStream)
                await source.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The row is removed first, with latest versions recomputed, and the file is deleted only if a
    /// row matched, so an unknown id is a no-op. When a context is passed in, its transaction is
    /// left for the caller to commit.
    /// </summary>
    public async Task DeletePackageAsync(PackageVersionId purl, bool purged = false, Privobex.ProGet.Data.DB.Context? db = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(purl, nameof(purl));
        var deletedRow = this.DeleteInternal(purl, db);
        if (deletedRow != null)
        {
            await this.FileSystem.DeleteFileAsync(this.GetStoragePath(deletedRow), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Legacy Debian feeds have no connector type.
    /// </summary>
    internal override Connector GetFeedConnector(Privobex.ProGet.Data.Tables.Connectors c) => throw new NotSupportedException("Legacy Debian feeds do not support connectors.");

    /// <summary>
    /// Deletes each version one by one; a failure is logged and skipped so the remaining packages
    /// are still purged.
    /// </summary>
    internal override async Task PurgeFeedAsync(CancellationToken cancellationToken)
    {
        this.LogDebug("Fetching package list...");
        var allPackages = this.GetPackageVersions().ToList();
        this.LogDebug($"Feed contains {allPackages.Count} packages.");
        foreach (var package in allPackages)
        {
            var purl = package.GetPUrl();
            try
            {
                this.LogDebug($"Deleting {purl}...");
                await this.DeletePackageAsync(purl).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                this.LogError($"Unable to delete {purl}: {ex.Message}");
            }
        }
    }
#nullable disable

    /// <summary>
    /// Each legacy row's version text is parsed into a package version and a package id, and the
    /// row's dates, size, download count, cached flag, metadata and hashes are imported. The helper
    /// below then accumulates per-key summaries from the results.
    /// </summary>
    async Task ILegacyImportableFeed.ImportLegacyPackageDataAsync(ImportLegacyPackageDataContext context, CancellationToken cancellationToken)
    {
        var packages = await Privobex.ProGet.Data.DB.Legacy_GetDebianPackagesAsync(this.FeedId).ConfigureAwait(false);
        await ImportRowsAsync(context, packages, async p =>
        {
            var version = PackageVersion<DebianVersion>.Parse(p.Version_Text);
            var purl = CreatePUrl(p.Component_Name, p.Package_Name, p.Architecture_Name, p.Version_Text);

            if (context.VerboseLogging)
                this.LogInformation($"Importing {purl}...");

            // If the import returns no id, .Value throws, which counts as a failed attempt in the
            // retry loop below.
            var packageVersionId = (await Privobex.ProGet.Data.DB.FeedPackageVersions_ImportDataAsync(this.FeedId, purl.Name.Type, purl.Name.Group, purl.Name.Name, version.ToString(), purl.Qualifier, p.Published_Date, p.Package_Size, p.Download_Count, p.LastDownloaded_Date, p.Cached_Indicator, true, p.PackageMetadata_Bytes, null, null, p.PackageSha256_Bytes, p.PackageSha512_Bytes, null).ConfigureAwait(false)).Value;

            return (packageVersionId, version, (long)p.Download_Count);
        }, cancellationToken).ConfigureAwait(false);

        // Shared driver: imports each old row through importAsync, keeps a PackageImportData per
        // key (the first int importAsync returns), then writes all summaries in one call.
        async Task ImportRowsAsync<TOldRow>(ImportLegacyPackageDataContext context, IEnumerable<TOldRow> oldRows, Func<TOldRow, Task<(int, PackageVersion<DebianVersion>, long)>> importAsync, CancellationToken cancellationToken)
        {
            var latesDebianVersions = new SortedList<int, PackageImportData>();
            int rowCount = 0;

            foreach (var old in oldRows)
            {
                rowCount++;
                // Each row gets up to three attempts, with cancellation checked before each. After
                // the third failure the row is skipped when IgnoreFailedPackages is set; otherwise
                // the exception ends the import before the summary write.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        await ReadRowAsync(old).ConfigureAwait(false);
                        break;
                    }
                    catch (Exception ex)
                    {
                        this.LogWarning("Error reading package: " + ex.Message);
                        if (attempt < 3)
                        {
                            this.LogDebug("Retrying...");
                            continue;
                        }

                        if (context.IgnoreFailedPackages)
                            continue;

                        throw;
                    }
                }
            }

            // rowCount includes rows that failed, so it can exceed the number of rows actually
            // imported.
            if (context.VerboseLogging)
                this.LogDebug($"Read {rowCount} rows into {latesDebianVersions.Count} packages.");

            // One entry per accumulated key, with versions in normalized form so they compare
            // consistently with rows stored by installs.
            await Privobex.ProGet.Data.DB.FeedPackages_UpdatePackageDataAsync(
                this.FeedId,
                latesDebianVersions.Select(p => new Privobex.ProGet.Data.TableTypes.FeedPackageEntry
                {
                    PackageName_Id = p.Key,
                    Latest_Package_Version = p.Value.LatestDebianVersion?.ToNormalizedUniqueString(),
                    LatestStable_Package_Version = p.Value.LatestStableVersion?.ToNormalizedUniqueString(),
                    Total_Download_Count = p.Value.TotalDownloads
                }),
                false
            ).ConfigureAwait(false);

            async Task ReadRowAsync(TOldRow old)
            {
                if (context.VerboseLogging)
                    this.LogDebug($"Reading package #{rowCount}...");

                var (nameId, version, downloads) = await importAsync(old).ConfigureAwait(false);

                if (context.VerboseLogging)
                    this.LogDebug($"Read as (NameId={nameId},Ver={version}).");

                // The first row seen for a key creates its accumulator; later rows with the same
                // key update it.
                if (!latesDebianVersions.TryGetValue(nameId, out var data))
                {
                    data = new PackageImportData();
                    latesDebianVersions[nameId] = data;
                }

                data.Update(version, downloads);
            }
        }
    }

    /// <summary>
    /// Unlike OpenPackageAsync, the stream is returned as the file system gives it, without
    /// buffering into a seekable copy.
    /// </summary>
    internal Task<Stream?> OpenForImportAsync(Privobex.ProGet.Data.Tables.FeedPackageVersions_Extended row, CancellationToken cancellationToken) => this.FileSystem.OpenReadAsync(this.GetStoragePath(row), cancellationToken: cancellationToken);

    /// <summary>
    /// Layout is group/name/arch/name_arch_version.deb, with '%' replaced before ':' so the '%'
    /// introduced by "%3A" is not escaped again. Example: main, foo, amd64, 1:2.0 gives
    /// "main/foo/amd64/foo_amd64_1%3A2.0.deb"; a null group leaves a leading "/".
    /// </summary>
    private string GetStoragePath(PackageVersionId purl) => $"{purl.Name.Group}/{purl.Name.Name}/{purl.Qualifier["arch"]}/{purl.Name.Name}_{purl.Qualifier["arch"]}_{purl.Version}.deb".Replace("%", Uri.HexEscape('%')).Replace(":", Uri.HexEscape(':'));
    private string GetStoragePath(Privobex.ProGet.Data.Tables.FeedPackageVersions_Extended row) => this.GetStoragePath(row.GetPUrl());

    /// <summary>
    /// Callers always pass a non-empty set: ImportPackageIntoDB after writing a row, and
    /// DeleteInternal only when versions remain. The latest non-prerelease value is null when every
    /// version is a prerelease.
    /// </summary>
    private void SetLatesDebianVersions<T>(Privobex.ProGet.Data.DB.Context db, int packageNameId, IEnumerable<T> packageVersions)
        where T : Privobex.ProGet.Data.IFeedPackageVersionTable
    {
        var versions = packageVersions.Select(v => PackageVersion<DebianVersion>.Parse(v.Package_Version)).ToList();
        var latestVersion = versions.Max()!;
        var versionsNonPrerelease = versions.Where(v => !v.IsPrerelease).ToList();
        var latestNonPrereleaseVersion = versionsNonPrerelease.Count > 0 ? versionsNonPrerelease.Max() : null;
        db.FeedPackages_SetLatestVersions(this.FeedId, packageNameId, latestVersion!.ToNormalizedUniqueString(), latestNonPrereleaseVersion?.ToNormalizedUniqueString());

    }
    /// <summary>
    /// With no name id this returns every version in the feed; otherwise only that name's versions,
    /// on the given context or the default one.
    /// </summary>
    private IEnumerable<Privobex.ProGet.Data.Tables.FeedPackageVersions_Extended> GetPackageVersions(PackageNameId packageNameId = null, Privobex.ProGet.Data.DB.Context db = null) => (db ?? Privobex.ProGet.Data.DB.Context.Default).FeedPackageVersions_GetPackageVersions(this.FeedId, packageNameId?.Id, packageNameId?.Type, packageNameId?.Group, packageNameId?.Name);

    /// <summary>
    /// Parses the .deb from the stream's current position; the returned bytes are the control
    /// paragraph stored as the row's manifest.
    /// </summary>
    internal static (DebianPackage, byte[]) ReadPackage(Stream source, PackageInstallMetadata installMetadata)
    {
        var debianPackage = DebianPackage.FromStream(installMetadata.DebianComponent ?? "main", source);
        return (debianPackage, DebianControlWriter.ConvertParagraph(debianPackage));
    }

    /// <summary>
    /// All steps use the caller's context and so share its transaction: get or create the name and
    /// version ids, insert or update the feed row, then recompute latest versions from all of the
    /// name's rows, including the new one.
    /// </summary>
    private (int PackageVersionId, int PackageNameId) ImportPackageIntoDB(PUrl myPurl, Privobex.ProGet.Data.DB.Context db, DateTime? publishDate = null, string publishedBy = null, long? packageSize = null, bool? cached = null, bool? listed = null, bool? allow = null, byte[] manifest = null, byte[] md5 = null, byte[] sha1 = null, byte[] sha256 = null, byte[] sha512 = null, string fileName = null, string originUrl = null)
    {
        var packageNameId = db.PackageNameIds_GetOrCreatePackageNameId(myPurl.PackageType, myPurl.PackageGroupName, myPurl.PackageName, true).Value;
        var packageVersionId = db.PackageVersionIds_GetOrCreatePackageVersionId(packageNameId, myPurl.PackageVersion, myPurl.Qualifier, true).Value;
        db.FeedPackageVersions_CreateOrUpdatePackageVersion(this.FeedId, packageVersionId, publishDate: publishDate, publishedBy: publishedBy, Package_Size: packageSize, cached: cached, listed: listed, allow: allow, manifest: manifest, md5: md5, sha1: sha1, sha256: sha256, sha512: sha512, fileName: fileName, originUrl: originUrl);
        this.SetLatesDebianVersions(db, packageNameId, db.FeedPackageVersions_GetPackageVersions(this.FeedId, packageNameId));
        return (packageVersionId, packageNameId);
    }

    /// <summary>
    /// Without a caller context it opens and owns its own transaction, commits only after the row
    /// is deleted, and disposes the context in every case, including the early null return.
    /// </summary>
    private Privobex.ProGet.Data.Tables.FeedPackageVersions_Extended? DeleteInternal(PackageVersionId id, Privobex.ProGet.Data.DB.Context? db)
    {
        var ownTransaction = false;
        if (db == null)
        {
            db = new Privobex.ProGet.Data.DB.Context();
            db.BeginTransaction();
            ownTransaction = true;
        }

        try
        {
            var packageVersions = this.GetPackageVersions(id.Name, db).ToList();

            // Matches by rebuilding a PackageVersionId from each row of the same name and
            // comparing it with the requested id.
            var packageToDelete = packageVersions.FirstOrDefault(v => PackageVersionId.FromTable(v) == id);
            if (packageToDelete == null)
                return null;

            packageVersions.Remove(packageToDelete);

            // Latest versions are recomputed from the survivors before the row goes; when no
            // versions remain they are left unchanged.
            if (packageVersions.Count > 0)
                this.SetLatesDebianVersions(db, packageToDelete.PackageName_Id, packageVersions);

            db.FeedPackageVersions_DeletePackageVersion(this.FeedId, packageToDelete.PackageVersion_Id);

            if (ownTransaction)
                db.CommitTransaction();

            return packageToDelete;
        }
        finally
        {
            if (ownTransaction)
                db.Dispose();
        }
    }
}

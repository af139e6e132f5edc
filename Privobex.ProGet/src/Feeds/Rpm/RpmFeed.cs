/*
 * Runs an RPM package feed: it stores uploaded .rpm files and publishes the repodata index files
 * (primary, other, filelists and modules) that clients read. Adding or deleting a package, or an
 * index update from a connector, only marks the feed's repository data dirty in the database.
 * EnsureIndexAsync later rebuilds the index under a process-wide lock. The rebuild merges local
 * packages with connector packages, writes gzip files named after their hashes, records those
 * hashes, then deletes any repodata files the database no longer names. The feed configuration is
 * read lazily from the feed's XML, and legacy RPM tables can be imported into the shared package
 * tables.
 */
using System.Buffers;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.FileSystems;
using static Privobex.ProGet.Data.DB;
using static Privobex.ProGet.Data.DB.Outputs;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Rpm.Metadata;
using Privobex.ProGet.Feeds.Rpm.Xml;
using Privobex.Serialization;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Feeds.Rpm;

public sealed class RpmFeed : PackageFeed<FeedPackageVersions_Extended, FullRpmVersion, RpmHeader, IRpmPackage, RpmConnector>, ILegacyImportableFeed
{
    /// <summary>
    /// Static, so one lock is shared by every RpmFeed instance: only one index check or rebuild
    /// runs at a time in the process, across all feeds.
    /// </summary>
    private static readonly SemaphoreSlim buildIndexLock = new(1, 1);

    /// <summary>
    /// Parsed on first use. Empty or whitespace XML, or XML that fails to deserialize (the error is
    /// logged), yields a default RpmFeedData instead of an exception.
    /// </summary>
    private readonly Lazy<RpmFeedData> feedData;

    public RpmFeed(Data.Tables.Feeds feed) : base(feed)
    {
        this.feedData = new(() =>
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(feed.FeedConfiguration_Xml))
                    return Persistence.DeserializeFromPersistedObjectXml<RpmFeedData>(feed.FeedConfiguration_Xml);
            }
            catch (Exception ex)
            {
                this.LogError("Error reading feed data: " + ex.Message, ex);
            }

            return new RpmFeedData();
        });
    }

    public override IEnumerable<string> PackageFileExtensions => [".rpm"];
    public override string? DefaultRootStoragePath => ProGetConfig.Storage.RpmPackagesLibrary;

    /// <summary>
    /// Stored inverted as ManualKeyManagement. The setter writes the whole serialized configuration
    /// back to the feed row at once, so any other changes made to feedData are saved too.
    /// </summary>
    public bool ManageKeysAutomatically
    {
        get => !this.feedData.Value.ManualKeyManagement;
        set
        {
            this.feedData.Value.ManualKeyManagement = !value;

            DB.Feeds_SetFeedProperty(this.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(this.feedData.Value));
        }
    }

    public override bool RequiresCaseSensitiveFileSystem => true;
    /// <summary>
    /// One version can hold several packages, one per architecture, which is why the arch qualifier
    /// is part of each package id.
    /// </summary>
    public override bool HasMultiplePackagesPerVersion => true;

    /// <summary>
    /// A u8 literal, so each access returns a span over constant UTF-8 bytes without allocating.
    /// </summary>
    internal static ReadOnlySpan<byte> BrotliPrefix => "!brotli!"u8;

    public static RpmFeed? GetRpmFeed(int feedId)
    {
        var feed = DB.Feeds_GetFeed(feedId);
        if (feed == null)
            return null;

        return new RpmFeed(feed);
    }
    public static RpmFeed? GetRpmFeed(string feedName)
    {
        var feed = DB.Feeds_GetFeed(feedName: feedName);
        if (feed == null)
            return null;

        return new RpmFeed(feed);
    }
    /// <summary>
    /// The arch goes into the qualifier as "arch=&lt;escaped arch&gt;". For example, arch "x86_64",
    /// name "bash" and version "5.1-2" give the qualifier "arch=x86_64". Escaping keeps characters
    /// such as '&amp;' or '=' from breaking the qualifier.
    /// </summary>
    public static PackageVersionId CreatePUrl(string arch, string name, string version)
    {
        return new(new PackageNameId(FeedType.Rpm, name), version, $"arch={Uri.EscapeDataString(arch)}");
    }

    public async Task<IEnumerable<RpmRepositoryData>> EnsureIndexAsync()
    {
        await buildIndexLock.WaitAsync().ConfigureAwait(false);

        try
        {
            using var db = new Context();
            var repoData = await db.Rpm_GetRepositoryDataAsync(this.FeedId).ConfigureAwait(false);

            // Rebuilds when no rows exist yet, or when any row has been dirty for at least 30
            // seconds. A row marked dirty 10 seconds ago is not rebuilt yet: the current data is
            // returned, so a burst of uploads leads to one later rebuild.
            if (repoData.Count == 0 || repoData.Any(d => d.DirtySince_Date != null && DateTime.UtcNow.Subtract(d.DirtySince_Date.Value) >= TimeSpan.FromSeconds(30)))
            {
                await this.BuildIndexAsync(repoData, db).ConfigureAwait(false);
                // Returns the rows reread after the build rather than repoData, which still holds
                // the pre-build hashes.
                return await this.PurgeOldIndexFilesAsync(db).ConfigureAwait(false);
            }

            return repoData;
        }
        finally
        {
            // Released in finally, so a failed build cannot leave every feed's index blocked.
            buildIndexLock.Release();
        }
    }

    public Task InstallPackageAsync(Stream packageStream, InstallPackageOptions options) => this.AddPackageAsync(packageStream, options);

    public override async Task<IRpmPackage> AddPackageAsync(Stream stream, InstallPackageOptions options = InstallPackageOptions.Default, PackageInstallMetadata? context = null, CancellationToken cancellationToken = default)
    {
        var package = await base.AddPackageAsync(stream, options, context, cancellationToken).ConfigureAwait(false);
        // Reached only if the base add succeeds, so a failed upload leaves the index state
        // unchanged.
        await DB.Rpm_SetRepositoryDataDirtyAsync(this.FeedId).ConfigureAwait(false);

        return package;
    }

    protected override void EnsurePackageInstallMetadata(RpmHeader manifest, ref PackageInstallMetadata installMetadata)
    {
        var version = new FullRpmVersion(manifest.Version, manifest.Release);
        // Builds name-version-release.arch.rpm. For example, name "bash", arch "x86_64" and the
        // unique version string give "bash-<unique version>.x86_64.rpm".
        installMetadata = installMetadata with { FileName = $"{manifest.Name}-{version.ToUniqueString()}.{manifest.Arch}.rpm" };
    }

    public override async Task DeletePackageAsync(PackageVersionId purl, bool purged = false, CancellationToken cancellationToken = default)
    {
        await base.DeletePackageAsync(purl, purged, cancellationToken).ConfigureAwait(false);
        await DB.Rpm_SetRepositoryDataDirtyAsync(this.FeedId).ConfigureAwait(false);
    }

    public Task<IRpmPackage?> GetPackageAsync(string name, PackageVersion<FullRpmVersion> version, string arch) => this.GetPackageAsync(CreatePUrl(arch, name, version.ToNormalizedUniqueString()));

    public async Task<IRpmPackage?> GetLocalPackageFromFileNameAsync(string fileName)
    {
        var row = await DB.FeedPackageVersions_GetPackageFromFileNameAsync(this.FeedId, fileName).ConfigureAwait(false);
        return row == null ? null : new LocalPackage(row);
    }

    /// <summary>
    /// Same pattern as the install file name, but takes the normalized unique version string of a
    /// PackageVersion.
    /// </summary>
    internal static string GetPackageFileName(string name, PackageVersion<FullRpmVersion> version, string arch) => $"{name}-{version.ToNormalizedUniqueString()}.{arch}.rpm";

    internal override Connector GetFeedConnector(Connectors c)
    {
        var connector = new RpmConnector(c);
        // Connector index changes mark this feed's repository data dirty, so EnsureIndexAsync
        // picks them up through the same 30-second rule.
        connector.IndexUpdated += this.Connector_IndexUpdated;
        return connector;
    }

    private void Connector_IndexUpdated(object? sender, EventArgs e) => DB.Rpm_SetRepositoryDataDirty(this.FeedId);

    private async Task BuildIndexAsync(IEnumerable<RpmRepositoryData> dbData, Context db)
    {
        // Keyed by data type name ("primary", "other", "filelists", "modules"). ToDictionary
        // throws if the database returns the same name twice.
        var data = dbData.ToDictionary(d => d.DataType_Name);

        // Interns architecture strings so the many repeats of the same arch share one instance in
        // the dedup set.
        InstancePool<string> arches = new();
        // Dedup key of name, arch and version. Local packages are added first, so a connector
        // package with the same key is skipped and the local copy wins.
        HashSet<(string name, string arch, PackageVersion<FullRpmVersion> version)> written = [];

        using var primary = new PrimaryRpmIndexWriter();
        using var other = new OtherRpmIndexWriter();
        using var filelists = new FileListRpmIndexWriter();
        using var modules = new ModulesMdWriter();

        foreach (var row in this.GetPackageVersions())
        {
            var pkg = new LocalPackage(row);
            if (written.Add((pkg.Name, arches.Intern(pkg.Arch), (PackageVersion<FullRpmVersion>)pkg.Version)))
            {
                primary.WriteLocalPackage(pkg);
                other.WriteLocalPackage(pkg);
                filelists.WriteLocalPackage(pkg);
                modules.WriteLocalPackage(pkg);
            }
        }

        // CallerArgumentExpression turns the argument text into name: WriteAsync(primary) passes
        // "primary". That string is both the database data type key and part of the file name, so
        // renaming the writer variables changes both.
        Task WriteAsync(RpmIndexWriter writer, [CallerArgumentExpression(nameof(writer))] string? name = null) => Task.Run(async () =>
        {
            data.TryGetValue(name!, out var repoData);
            // When ComputeHashes returns false, no file is written and the database row keeps its
            // previous hashes.
            if (!writer.ComputeHashes(repoData?.Open_SHA256_Bytes))
                return;

            // The file name is content-addressed by the compressed hash, for example
            // "repodata/<hex sha256>-primary.xml.gz", so a new index never overwrites the file
            // clients currently reference.
            var fileName = $"repodata/{new HexString(writer.CompressedSHA256)}-{name}.xml.gz";

            using (var stream = await this.FileSystem!.CreateFileAsync(fileName).ConfigureAwait(false))
            {
                writer.WriteCompressed(stream);
                // The four writes run at the same time on the thread pool and share one Context,
                // so database calls are serialized on it.
                lock (db)
                    db.Rpm_SetRepositoryData(this.FeedId, name!, writer.CompressedSHA256, writer.UncompressedSHA256, writer.CompressedLength, writer.UncompressedLength);
            }
        });
        // Handled separately because the modules index uses the .yaml.gz extension and a fixed
        // "modules" key.
        Task WriteModulesAsync() => Task.Run(async () =>
        {
            data.TryGetValue("modules", out var repoData);
            if (!modules.ComputeHashes(repoData?.Open_SHA256_Bytes))
                return;

            var fileName = $"repodata/{new HexString(modules.CompressedSHA256)}-modules.yaml.gz";

            using (var stream = await this.FileSystem!.CreateFileAsync(fileName).ConfigureAwait(false))
            {
                modules.WriteCompressed(stream);
                lock (db)
                    db.Rpm_SetRepositoryData(this.FeedId, "modules", modules.CompressedSHA256, modules.UncompressedSHA256, modules.CompressedLength, modules.UncompressedLength);
            }
        });

        foreach (var connector in this.Connectors)
        {
            await foreach (var connectorPackage in connector.GetPackagesForIndex())
            {
                // Connector packages without primary data are skipped entirely. The other and
                // filelists entries are optional and are written only when present.
                if (connectorPackage.Primary != null && written.Add((connectorPackage.Name, arches.Intern(connectorPackage.Arch), connectorPackage.Version)))
                {
                    primary.WriteRemotePackage(connectorPackage.Name, connectorPackage.Version, connectorPackage.Arch, connectorPackage.Primary);
                    if (connectorPackage.Other != null)
                        other.WriteRemotePackage(connectorPackage.Name, connectorPackage.Version, connectorPackage.Arch, connectorPackage.Other);

                    if (connectorPackage.FileList != null)
                        filelists.WriteRemotePackage(connectorPackage.Name, connectorPackage.Version, connectorPackage.Arch, connectorPackage.FileList);
                }
            }

            // Modules are passed straight to the writer, without the dedup set used for packages.
            await foreach (var module in connector.GetModulesForIndex())
                modules.WriteRemoteModule(module.ModularityLabel, module.Data);
        }

        // Starts only after every local and connector package has been fed to the writers, so each
        // file is hashed and written from complete content.
        await Task.WhenAll(
            WriteAsync(primary),
            WriteAsync(other),
            WriteAsync(filelists),
            WriteModulesAsync()
        );
    }

    private async Task<IEnumerable<RpmRepositoryData>> PurgeOldIndexFilesAsync(Context db)
    {
        // Rereads the table to get the hashes the build just recorded, which define the file names
        // to keep.
        var data = await db.Rpm_GetRepositoryDataAsync(this.FeedId).ConfigureAwait(false);

        try
        {
            // Both .xml.gz and .yaml.gz names are generated for each row, so each current file
            // matches whatever its extension. Matching ignores case.
            var canonicalFileNames = data
                .Select(d => $"{new HexString(d.SHA256_Bytes)}-{d.DataType_Name}.xml.gz")
                .Concat(data.Select(d => $"{new HexString(d.SHA256_Bytes)}-{d.DataType_Name}.yaml.gz"))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Deletes every entry in repodata not named by the current hashes. Any failure is
            // logged and swallowed, so the caller still gets the data.
            await foreach (var item in this.FileSystem!.ListContentsAsync("repodata").Where(i => !canonicalFileNames.Contains(i.Name)))
                await this.FileSystem.DeleteFileAsync("repodata/" + item.Name);
        }
        catch (Exception ex)
        {
            this.LogError("Error purging indexes: " + ex.Message, ex);
        }

        return data;
    }
    public async Task<List<IRpmPackage>> GetPackageVersionAllArchitectures(string name, PackageVersion<FullRpmVersion> version)
    {
        return await this.GetPackagesAsync(
            new PackageNameId(FeedType.Rpm, name), version.ToNormalizedUniqueString()
        ).ToListAsync();
    }
    /// <summary>
    /// Each ':' in the version becomes '$'. For example, version "1:2.0-3" of "bash" for "x86_64"
    /// is stored at "packages/bash-1$2.0-3.x86_64.rpm".
    /// </summary>
    protected override string GetStoragePath(PackageVersionId purl) => $"packages/{purl.Name.Name}-{purl.Version.Replace(':', '$')}.{purl.Qualifier["arch"]}.rpm";

    async Task ILegacyImportableFeed.ImportLegacyPackageDataAsync(ImportLegacyPackageDataContext context, CancellationToken cancellationToken)
    {
        var old = await DB.Legacy_GetRpmPackagesAsync(this.FeedId).ConfigureAwait(false);

        // Inner join on RpmPackage_Id: each legacy version row is paired with its package row to
        // get the name and architecture, and version rows with no match are dropped.
        await this.ImportLegacyPackageDataAsync(context, old.RpmPackageVersions.Join(
            old.RpmPackages,
            v => v.RpmPackage_Id,
            p => p.RpmPackage_Id,
            (v, p) => new { p.Architecture_Name, p.Package_Name, v.Download_Count, v.UniqueVersion_Text, v.LastDownloaded_Date, v.Local_FileName_Text, v.Metadata_Bytes, v.Package_Size, v.Published_Date, v.SHA1_Bytes, v.SHA256_Bytes }),
            async old =>
            {
                var ver = PackageVersion<FullRpmVersion>.Parse(old.UniqueVersion_Text);
                var purl = CreatePUrl(old.Architecture_Name, old.Package_Name, old.UniqueVersion_Text);

                if (context.VerboseLogging)
                    this.LogInformation($"Importing {purl}...");

                // Imported as listed and not cached. The trailing .Value throws if the import
                // returns no id.
                int legacyId = (await DB.FeedPackageVersions_ImportDataAsync(
                    feedId: this.FeedId,
                    PackageType_Name: purl.Name.Type,
                    PackageGroup_Name: purl.Name.Group,
                    packageName: purl.Name.Name,
                    Package_Version: old.UniqueVersion_Text,
                    Qualifier_Text: purl.Qualifier,
                    Published_Date: old.Published_Date,
                    packageSize: old.Package_Size,
                    downloadCount: old.Download_Count,
                    LastDownloaded_Date: old.LastDownloaded_Date,
                    cachedIndicator: false,
                    Listed_Indicator: true,
                    Manifest_Bytes: old.Metadata_Bytes,
                    Hash_SHA1_Bytes: old.SHA1_Bytes,
                    Hash_SHA256_Bytes: old.SHA256_Bytes,
                    FileName_Text: old.Local_FileName_Text
                ).ConfigureAwait(false))!.Value;

                // Gives the base import the new row id, the parsed version and the download count.
                return (legacyId, ver, (long)old.Download_Count);
            },
            cancellationToken
        ).ConfigureAwait(false);
    }

    protected override IRpmPackage GetLocalPackage(FeedPackageVersions_Extended row) => new LocalPackage(row);

    /// <summary>
    /// Wraps a database row and exposes the fields of its stored RPM header for the index writers
    /// and callers.
    /// </summary>
    private sealed class LocalPackage(FeedPackageVersions_Extended row) : LocalPackageMetadata(row), ILocalRpmPackage
    {
        public string Arch => this.Manifest.Arch;
        public string? Url => this.Manifest.Url;
        public string? Packager => this.Manifest.Packager;
        public long? InstalledSize => this.Manifest.InstalledSize;
        public long? ArchiveSize => this.Manifest.ArchiveSize;
        public long HeaderStart => this.Manifest.HeaderStart;
        public long HeaderEnd => this.Manifest.HeaderEnd;
        public DateTime? BuildTime => this.Manifest.BuildTime;
        public string? Vendor => this.Manifest.Vendor;
        public string? Group => this.Manifest.Group;
        public string? BuildHost => this.Manifest.BuildHost;
        public string? SourceRpm => this.Manifest.SourceRpm;
        public IEnumerable<RpmItemInfo> Provides => this.Manifest.Provides;
        public IEnumerable<RpmItemInfo> Requires => this.Manifest.Requires;
        public IEnumerable<RpmItemInfo> Obsoletes => this.Manifest.Obsoletes;
        public IEnumerable<RpmItemInfo> Conflicts => this.Manifest.Conflicts;
        public IEnumerable<RpmFileInfo> Files => this.Manifest.Files;
        public IEnumerable<RpmFileInfo> IncludedFiles => this.Manifest.IncludedFiles;
        public IEnumerable<RpmChangeLogEntry>? ChangeLog => this.Manifest.ChangeLog;
        public string? RawDescription => this.Manifest.Description;
        public string? License => this.Manifest.License;
        public override string? Summary => this.Manifest.Summary;

        /// <summary>
        /// Unlike the install file name, which uses only version and release, this version also
        /// includes the header's epoch.
        /// </summary>
        public override PackageVersion Version => new PackageVersion<FullRpmVersion>(new FullRpmVersion(this.Manifest.Version, this.Manifest.Release, (uint)this.Manifest.Epoch));
    }
}

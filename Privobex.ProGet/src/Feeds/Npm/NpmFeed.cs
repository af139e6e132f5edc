/*
 * Adapts the generic package feed to npm: gzipped tarball files, storage paths keyed by package id
 * and normalized version, and dist-tags kept in database rows beside the packages. Tag reads merge
 * local rows with connector results, keeping the higher version for each tag name. Replication
 * carries tags in two ways: dedicated tag methods, and extra sync entries whose File_Type is
 * "tag", whose Version_Text holds the tag name and whose stream body is the tagged version text.
 * Promotion and repackaging copy the "latest" tag to the target feed when the source's "latest"
 * points at the moved version. Legacy import loads old npm tables, writes version rows, copies
 * files whose version text changed under normalization, and writes tags only after every version
 * has been imported.
 */
#nullable enable
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Feeds.Npm;

public sealed class NpmFeed(Privobex.ProGet.Data.Tables.Feeds f) : PackageFeed<FeedPackageVersions_Extended, SemanticVersion2, NpmPackageManifest, INpmPackage, NpmConnector>(f), IRepackageFeed, IReindexFeed, ILegacyImportableFeed
{
    /// <summary>
    /// Both extensions are accepted as npm package files; the archive itself is always handled as
    /// Tgz.
    /// </summary>
    public override IEnumerable<string> PackageFileExtensions => [".tgz", ".tar.gz"];
    public override string DefaultRootStoragePath => ProGetConfig.Storage.NpmPackagesLibrary;
    /// <summary>
    /// The cast holds because CreateFeedConfig below forces the config to NpmFeedConfig; any other
    /// config type would throw InvalidCastException here.
    /// </summary>
    public NpmFeedConfig FeedConfig => (NpmFeedConfig)base.FeedConfig;

    /// <summary>
    /// Returns null when no feed row matches the id; the name overload below behaves the same way,
    /// looking the row up by name instead.
    /// </summary>
    public static NpmFeed? GetNpmFeed(int feedId)
    {
        var feed = DB.Feeds_GetFeed(feedId, null);
        if (feed == null)
            return null;

        return new NpmFeed(feed);
    }
    public static NpmFeed? GetNpmFeed(string feedName)
    {
        var feed = DB.Feeds_GetFeed(null, feedName);
        if (feed == null)
            return null;

        return new NpmFeed(feed);
    }

    protected override PackageFileArchiveType ArchiveType => PackageFileArchiveType.Tgz;

    public override bool HasMultiplePackagesPerVersion => false;

    /// <summary>
    /// Builds a tag-name to version map, local rows first, then each matching connector. A
    /// connector value replaces an entry only if the tag is missing or the connector version is
    /// strictly higher: with local latest=1.2.0, a connector's 1.3.0 wins, while 1.1.0 or 1.2.0
    /// leaves 1.2.0. Later connectors are compared against the merged map, so across all sources
    /// the highest version per tag is kept.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, PackageVersion<SemanticVersion2>>> GetPackageTagsAsync(PackageNameId packageName, bool includeConnectors = true, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(packageName);

        var tags = new Dictionary<string, PackageVersion<SemanticVersion2>>();

        // Resolves the database name id first; the third argument is false here, whereas the
        // delete-listing methods pass true.
        foreach (var tag in await Privobex.ProGet.Data.DB.Npm_GetPackageTagsAsync(this.FeedId, (await packageName.EnsureDatabaseIdAsync().ConfigureAwait(false)).Id, false))
        {
            // If two rows share a tag name, the later row overwrites the earlier one; an
            // unparseable version text throws here.
            tags[tag.Tag_Name] = PackageVersion<SemanticVersion2>.Parse(tag.Tag_Version);
        }

        if (includeConnectors)
        {
            foreach (var connector in this.Connectors)
            {
                if (connector.IsPackageIncluded(packageName.ToReadableName()))
                {
                    try
                    {
                        var connectorTags = await connector.GetPackageTagsAsync(packageName, cancellationToken).ConfigureAwait(false);
                        foreach (var (tagName, version) in connectorTags)
                        {
                            // An equal version keeps the local entry; the value stored is read
                            // back from connectorTags under the same key, which is the same
                            // version.
                            if (!tags.TryGetValue(tagName, out var currentVersion) || currentVersion < version)
                                tags[tagName] = connectorTags[tagName];
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        this.LogWarning($"Failed to fetch package tags for {packageName.ToReadableName()} from {connector.ConnectorName}.");
                    }
                }
            }
        }

        return tags;
    }

    protected override INpmPackage GetLocalPackage(FeedPackageVersions_Extended feedPackage) => new LocalPackage(feedPackage);
    /// <summary>
    /// The path is the npm id's text, then the normalized version, then the fixed name package.tgz,
    /// so equivalent version spellings share one folder; an unparseable version throws.
    /// </summary>
    protected override string GetStoragePath(PackageVersionId purl) => $"{new NpmPackageId(purl.Name.Name, purl.Name.Group)}/{PackageVersion<SemanticVersion2>.Parse(purl.Version).ToNormalizedUniqueString()}/package.tgz";

    #region Feed replication

    /// <summary>
    /// Lists every live tag in the feed (null name id, deleted flag false) as a purl pointing at
    /// the tagged version, with the modified date converted to UTC.
    /// </summary>
    public override async IAsyncEnumerable<FeedReplicationTag> GetReplicationTags25Async([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var tags = await Privobex.ProGet.Data.DB.Npm_GetPackageTagsAsync(this.FeedId, null, false, true);
        foreach (var tag in tags)
        {
            yield return new()
            {
                Tag = tag.Tag_Name,
                Purl = new PackageVersionId(new(FeedTypes.ToPUrlPackageType(this.FeedType), tag.Package_Name, tag.PackageGroup_Name, tag.PackageName_Id), Version: tag.Tag_Version).ToPurl().ToString(),
                UpdatedDate = tag.Modified_Date.ToUniversalTime()
            };
        }
    }
    /// <summary>
    /// Same shape as the live-tag listing but with the deleted flag set; a row with no Deleted_Date
    /// gets DateTime's default value, and the date is not converted to UTC.
    /// </summary>
    public override async IAsyncEnumerable<FeedReplicationTag> GetReplicationTagDeletes25Async([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var tags = await Privobex.ProGet.Data.DB.Npm_GetPackageTagsAsync(this.FeedId, null, true, true);
        foreach (var tag in tags)
        {
            yield return new()
            {
                Tag = tag.Tag_Name,
                Purl = new PackageVersionId(new(FeedTypes.ToPUrlPackageType(this.FeedType), tag.Package_Name, tag.PackageGroup_Name, tag.PackageName_Id), Version: tag.Tag_Version).ToPurl().ToString(),
                UpdatedDate = tag.Deleted_Date.GetValueOrDefault()
            };
        }
    }

    /// <summary>
    /// Writes one replicated tag inside a read-committed transaction. If no name id comes back, it
    /// logs and returns before commit, so nothing from this call is committed.
    /// </summary>
    public override async Task InstallReplicationTag25Async(FeedReplicationTag tag, CancellationToken cancellationToken)
    {
        // The null-forgiving operator relies on every incoming replication tag carrying a
        // parseable purl.
        var id = tag.GetPurl()!;

        using var db = new DB.Context();
        await db.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, cancellationToken).ConfigureAwait(false);

        var nameId = await db.PackageNameIds_GetOrCreatePackageNameIdAsync("npm", AH.NullIf(id.PackageGroupName, string.Empty), id.PackageName).ConfigureAwait(false);
        if (nameId == null)
        {
            this.LogWarning($"Replication: Cannot create tag {new NpmPackageId(id.PackageName!, id.PackageGroupName)} {id.PackageVersion} => {tag.Tag} because the package does not exist.");
            return;
        }

        // The sender's UpdatedDate is stored as the tag date, so both feeds show the same
        // modification time; commit follows only after this write succeeds.
        await db.Npm_SetTagVersionAsync(this.FeedId, nameId, tag.Tag, id.PackageVersion!, tag.UpdatedDate).ConfigureAwait(false);
        await db.CommitTransactionAsync(cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Deletion is expressed as setting the tag's version to null, without an explicit transaction.
    /// </summary>
    public override async Task DeleteReplicationTag25Async(PackageNameId packageName, string tagName, CancellationToken cancellationToken)
    {
        var nameId = await packageName.EnsureDatabaseIdAsync().ConfigureAwait(false);
        await DB.Npm_SetTagVersionAsync(this.FeedId, nameId.Id, tagName, null).ConfigureAwait(false);
    }

    public override async IAsyncEnumerable<Packages_FeedSync> GetReplicationPackagesAsync(FeedSyncContext context, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var package in base.GetReplicationPackagesAsync(context, cancellationToken).ConfigureAwait(false))
            yield return package;

        // also move tags
        var tags = DB.Context.Default.Npm_GetPackageTags(this.FeedId, null, false, true);
        // Each tag becomes an extra sync entry after the base packages; the "tag" file type is how
        // GetReplicationPackageAsync, InstallReplicationPackageAsync and
        // DeleteReplicationPackageAsync tell tags from real packages.
        foreach (var tag in tags)
        {
            yield return new Packages_FeedSync
            {
                Feed_Id = tag.Feed_Id,
                Group_Name = tag.PackageGroup_Name,
                Package_Name = tag.Package_Name,
                Version_Text = tag.Tag_Name,
                File_Type = "tag", // custom file type
                Updated_Date = tag.Modified_Date,
                Package_Hash = null // just send it regardless
            };
        }
    }
    public override async IAsyncEnumerable<Packages_FeedSync> GetReplicationPackageDeletesAsync(FeedSyncContext context, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var package in base.GetReplicationPackageDeletesAsync(context, cancellationToken).ConfigureAwait(false))
            yield return package;

        // Deleted flag true and a null fourth argument; rows without a Deleted_Date are skipped
        // below because they carry no deletion time to send.
        var tags = DB.Context.Default.Npm_GetPackageTags(this.FeedId, null, true, null);
        foreach (var tag in tags)
        {
            if (tag.Deleted_Date is null)
                continue;

            yield return new Packages_FeedSync
            {
                Feed_Id = tag.Feed_Id,
                Group_Name = tag.PackageGroup_Name,
                Package_Name = tag.Package_Name,
                Version_Text = tag.Tag_Name,
                File_Type = "tag", // custom file type
                Updated_Date = tag.Deleted_Date.GetValueOrDefault(),
                Package_Hash = null // just send it regardless
            };
        }
    }

    /// <summary>
    /// For "tag" entries the payload is the tagged version text as read-only UTF-8 bytes; Version
    /// on the id holds the tag name. Other file types go to the base implementation.
    /// </summary>
    public override async Task<FeedSyncPackageInfo?> GetReplicationPackageAsync(ReplicationPackageId packageId, FeedSyncContext context, CancellationToken cancellationToken)
    {
        if (packageId.FileType == "tag")
        {
            var nameId = await DB.PackageNameIds_GetOrCreatePackageNameIdAsync("npm", AH.NullIf(packageId.Group, string.Empty), packageId.Name);
            if (nameId == null)
                return null;

            var tags = await Privobex.ProGet.Data.DB.Npm_GetPackageTagsAsync(this.FeedId, nameId, false, true).ConfigureAwait(false);
            // The tag name is matched case-insensitively and the first match wins; null is
            // returned if the name or tag is not found.
            var tag = tags.FirstOrDefault(t => t.Tag_Name.Equals(packageId.Version, StringComparison.OrdinalIgnoreCase));

            if (tag == null)
                return null;


            // PublishDate carries the tag's modified date, which the installing side stores as the
            // tag date.
            return new FeedSyncPackageInfo(
                packageId,
                new MemoryStream(PrivobexLib.UTF8Encoding.GetBytes(tag.Tag_Version), writable: false),
                PublishDate: tag.Modified_Date
            );
        }
        else
        {
            return await base.GetReplicationPackageAsync(packageId, context, cancellationToken).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Inverse of GetReplicationPackageAsync: the whole stream is read as the version text, and the
    /// tag is set in a read-committed transaction keyed by group, name and tag name.
    /// </summary>
    public override async Task InstallReplicationPackageAsync(FeedSyncPackageInfo package, FeedSyncContext context, CancellationToken cancellationToken)
    {
        if (package.PackageId.FileType == "tag")
        {
            var id = package.PackageId;
            using var reader = new StreamReader(package.PackageStream, PrivobexLib.UTF8Encoding);
            var tagVersion = reader.ReadToEnd();

            using var db = new DB.Context();
            await db.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, cancellationToken).ConfigureAwait(false);

            var nameId = await db.PackageNameIds_GetOrCreatePackageNameIdAsync("npm", AH.NullIf(id.Group, string.Empty), id.Name).ConfigureAwait(false);
            // Returns before commit, so a missing name id leaves the tag unwritten and only a
            // warning logged.
            if (nameId == null)
            {
                this.LogWarning($"Replication: Cannot create tag {new NpmPackageId(id.Name, id.Group)} {id.Version} => {tagVersion} because the package does not exist.");
                return;
            }

            await db.Npm_SetTagVersionAsync(this.FeedId, nameId, id.Version, tagVersion, package.PublishDate).ConfigureAwait(false);
            await db.CommitTransactionAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await base.InstallReplicationPackageAsync(package, context, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A "tag" entry is removed by setting that tag's version to null; real packages are deleted by
    /// the base class.
    /// </summary>
    public override async Task DeleteReplicationPackageAsync(ReplicationPackageId packageId, FeedSyncContext context, CancellationToken cancellationToken)
    {
        if (packageId.FileType == "tag")
        {
            var nameId = await new PackageNameId(FeedType.Npm, packageId.Name, packageId.Group).EnsureDatabaseIdAsync().ConfigureAwait(false);
            await DB.Npm_SetTagVersionAsync(this.FeedId, nameId.Id, packageId.Version, null).ConfigureAwait(false);
        }
        else
        {
            await base.DeleteReplicationPackageAsync(packageId, context, cancellationToken).ConfigureAwait(false);
        }
    }

    #endregion

    protected override bool IsPackageNameValid(PackageVersionId purl, [NotNullWhen(false)] out PackageVersionId? correctedPurl)
    {
        if (purl.Name.Group is not null && !purl.Name.Group.StartsWith('@'))
        {
            correctedPurl = new PackageVersionId(new PackageNameId(purl.Name.Type, purl.Name.Name, "@" + purl.Name.Group.TrimStart('@')), purl.Version, purl.Qualifier);
            return false;
        }

        correctedPurl = null;
        return true;
    }

    /// <summary>
    /// Guarantees the config object is NpmFeedConfig, which the FeedConfig cast at the top depends
    /// on.
    /// </summary>
    private protected override FeedConfig CreateFeedConfig(Privobex.ProGet.Data.Tables.Feeds feed) => base.CreateFeedConfig(feed).EnsureType<NpmFeedConfig>();

    /// <summary>
    /// After the base promotion, reads only local tags from the source feed; if "latest" equals the
    /// promoted version (e.g. latest=2.0.0 and 2.0.0 is promoted), the target's "latest" is set to
    /// it. Promoting 1.9.0 in that case changes no target tags.
    /// </summary>
    public override async Task PromotePackageAsync(PackageVersionId purl, IPackageFeed toFeed, string promotedBy, string comments, CancellationToken cancellationToken)
    {
        await base.PromotePackageAsync(purl, toFeed, promotedBy, comments, cancellationToken);

        var currentTags = await this.GetPackageTagsAsync(purl.Name, includeConnectors: false, cancellationToken);
        if (currentTags.TryGetValue("latest", out var ver) && ver == PackageVersion<SemanticVersion2>.Parse(purl.Version))
        {
            await DB.Npm_SetTagVersionAsync(toFeed.FeedId, purl.Name.EnsureDatabaseId().Id, "latest", purl.Version, DateTime.UtcNow);
        }
    }
    async Task IRepackageFeed.RepackageAsync(PackageVersionId purl, string newVersion, IRepackageFeed? toFeed, string repackagedBy, string comments, CancellationToken cancellationToken)
    {
        // A missing source file throws InvalidOperationException before anything is added to a
        // feed.
        using var sourceStream = await this.FileSystem.OpenReadAsync(this.GetStoragePath(purl), cancellationToken: cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("Package file not found.");
        using var historyStream = new TemporaryStream();
        // The manifest is rewritten with the new version, and the callback records who repackaged
        // which original name and version.
        var packageStream = NpmPackageManifest.Repackage(sourceStream, newVersion, s => s.WriteRepackageHistory(
            packageName: purl.Name.ToReadableName(),
            version: purl.Version,
            repackagedBy: repackagedBy,
            comments: comments)
        );

        toFeed ??= this; // fallback to self if no feed specified

        var newPackage = await toFeed.AddPackageAsync(packageStream, cancellationToken: cancellationToken).ConfigureAwait(false);

        // A promotion record is written only when the package moves to another feed; repackaging
        // in place records nothing here.
        if (toFeed.FeedId != this.FeedId)
        {
            await DB.Packages_RecordPackagePromotionAsync(purl.Name.Name, purl.Version, purl.Name.Group, this.FeedName, toFeed.FeedName, repackagedBy, comments, newVersion).ConfigureAwait(false);
        }

        // Tags are read from the source feed; if its "latest" points at the original version, the
        // target's "latest" moves to the repackaged version.
        var currentTags = await this.GetPackageTagsAsync(purl.Name, false, cancellationToken).ConfigureAwait(false);
        if (currentTags.TryGetValue("latest", out var ver) && ver == PackageVersion<SemanticVersion2>.Parse(purl.Version))
        {
            // Written to the target feed's id, using the name id and version of the package just
            // added there.
            await DB.Npm_SetTagVersionAsync(toFeed.FeedId, newPackage.PUrl.Name.Id, "latest", newPackage.PUrl.Version, DateTime.UtcNow).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Imports legacy npm rows through the base helper, then writes the tags collected along the
    /// way once all versions exist.
    /// </summary>
    async Task ILegacyImportableFeed.ImportLegacyPackageDataAsync(ImportLegacyPackageDataContext context, CancellationToken cancellationToken)
    {
        var legacyTags = new List<ImportedTag>();
        var oldPackages = await DB.Legacy_GetNpmPackagesAsync(this.FeedId).ConfigureAwait(false);

        // A group join: each version row gets its package's name and scope plus that package's
        // whole tag list, so a package with three versions queues each of its tags three times.
        var oldValues = from v in oldPackages.NpmPackageVersions
                        join p in oldPackages.NpmPackages on v.Package_Id equals p.Package_Id
                        join t in oldPackages.NpmPackageTags on v.Package_Id equals t.Package_Id into tags
                        select new
                        {
                            v.Cached_Indicator,
                            p.Package_Name,
                            p.Scope_Name,
                            v.Version_Text,
                            tags,
                            v.Published_Date,
                            v.Package_Size,
                            v.Download_Count,
                            v.LastDownloaded_Date,
                            v.PackageJson_Bytes,
                            v.PackageHash_Bytes,
                            v.SHA512Hash_Bytes
                        };

        await this.ImportLegacyPackageDataAsync(
            context,
            oldValues,
            async old =>
            {
                // Parsing throws for an unparseable legacy version; the normalized text becomes
                // the stored version.
                var ver = PackageVersion<SemanticVersion2>.Parse(old.Version_Text);
                var canonicalVersion = ver.ToNormalizedUniqueString();

                var purl = new PackageVersionId(new(FeedType.Npm, old.Package_Name, old.Scope_Name), canonicalVersion);
                if (context.VerboseLogging)
                {
                    this.LogInformation($"Importing {purl}...");
                }

                // The import call returns the package name id; the null-forgiving Value assumes a
                // row always comes back.
                var nameId = (await DB.FeedPackageVersions_ImportDataAsync(
                    feedId: this.FeedId,
                    PackageType_Name: purl.Name.Type,
                    PackageGroup_Name: purl.Name.Group,
                    packageName: purl.Name.Name,
                    Package_Version: canonicalVersion,
                    Qualifier_Text: purl.Qualifier,
                    Published_Date: old.Published_Date,
                    packageSize: old.Package_Size,
                    downloadCount: old.Download_Count,
                    LastDownloaded_Date: old.LastDownloaded_Date,
                    cachedIndicator: old.Cached_Indicator,
                    YNIndicator.Yes,
                    Manifest_Bytes: old.PackageJson_Bytes,
                    Hash_MD5_Bytes: null,
                    Hash_SHA1_Bytes: old.PackageHash_Bytes,
                    Hash_SHA256_Bytes: null,
                    Hash_SHA512_Bytes: old.SHA512Hash_Bytes,
                    FileName_Text: null
                ).ConfigureAwait(false))!.Value;
                foreach (var tag in old.tags)
                {
                    // Each queued tag carries the version's publish date; when a tag is queued
                    // once per version, the entry applied last sets the final date.
                    legacyTags.Add(new(nameId, tag.Tag_Name, SemanticVersion2.Parse(tag.Tag_Version).ToString("U"), old.Published_Date));
                }

                // When normalization changed the version text, the file is still stored under the
                // old text. For example, scope "acme", name "x", version "1.0.0+b1" gives the old
                // path "@acme/x/1.0.0+b1/package.tgz", which is copied to the new path.
                if (canonicalVersion != old.Version_Text)
                {
                    this.LogInformation($"{purl} has build metadata in source version; attempting to correct...");
                    var oldPath = old.Package_Name + "/" + old.Version_Text + "/package.tgz";
                    if (!string.IsNullOrEmpty(old.Scope_Name))
                        oldPath = "@" + old.Scope_Name + "/" + oldPath;

                    string newPath = this.GetStoragePath(purl);

                    // The copy is skipped when the new path already exists, so repeated imports
                    // neither overwrite nor fail on an existing file.
                    if (!await this.FileSystem.FileExistsAsync(newPath).ConfigureAwait(false))
                    {
                        this.LogDebug($"Copying {oldPath} to {newPath}...");
                        await this.FileSystem.CopyFileAsync(oldPath, newPath, overwrite: false, cancellationToken: cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        this.LogInformation("Package already exists at " + newPath + ".");
                    }
                }

                // The tuple hands the base helper the name id, parsed version and download count
                // for this row.
                return (nameId, ver, downloadCount: old.Download_Count);
            },
            cancellationToken
        ).ConfigureAwait(false);

        // Tags are applied after the whole import, so every referenced name id has already been
        // created.
        foreach (var tag in legacyTags)
        {
            await DB.Npm_SetTagVersionAsync(this.FeedId, tag.NameId, tag.TagName, tag.TagVersion, tag.Date).ConfigureAwait(false);
        }
    }

    private sealed record ImportedTag(int NameId, string TagName, string TagVersion, DateTime Date);

    /// <summary>
    /// Exposes a stored version row as npm metadata backed by its package.json manifest.
    /// </summary>
    private sealed class LocalPackage(FeedPackageVersions_Extended row) : LocalPackageMetadata(row), INpmPackage
    {
        public JsonElement RawJson => this.Manifest.Data;
        /// <summary>
        /// JsonElement.ToString returns a string property's value unquoted and any other JSON kind
        /// as raw JSON text.
        /// </summary>
        public override string? Summary => this.Manifest.Data.TryGetProperty("description", out var value) ? value.ToString() : null;

        FormattedText? IPackageMetadata.Description
        {
            get
            {
                // The readme is preferred, as Markdown; otherwise a non-blank description becomes
                // plain text; with neither, there is no description.
                if (this.RawJson.TryGetProperty("readme", out var value))
                    return new FormattedText(value.ToString(), TextFormat.Markdown);
                else if (!string.IsNullOrWhiteSpace(this.Summary))
                    return new FormattedText(this.Summary, TextFormat.Text);
                else
                    return null;
            }
        }
    }
}

/*
 * Gives a stored package feed its reads over package-version rows, cache clearing and an integrity
 * health check, with format-specific behaviour left to derived feeds. The health check makes one
 * pass over every version row of the feed and files problem packages into sets capped at 50
 * entries. Each row can be checked for version normalization, missing hashes, invalid names,
 * duplicate IDs, a missing file, a compliance analysis with feed tips, and file hashes. After the
 * pass, feed tips are completed and saved, and the sets are returned as a FeedHealthInfo.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.HealthCheck;
using Privobex.ProGet.Policies;
using Privobex.Serialization;
using Tables = Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Feeds;

public abstract partial class PackageFeed<TPackageVersionRow, TVersion, TManifest, TPackage, TConnector> : Feed<TConnector>, IPackageFeed, IReindexFeed, IPackageQueryableFeed<TPackageVersionRow, TVersion>, IRetentionFeed<StandardRetentionPackage<TVersion>>
    where TPackageVersionRow : class, IFeedPackageVersionTable<TPackageVersionRow>
    where TVersion : IPackageVersion<TVersion>, IParsable<TVersion>, IEquatable<TVersion>, IComparable<TVersion>
    where TManifest : IPackageManifest<TManifest>
    where TPackage : IPackageMetadata
    where TConnector : Connector, IConnector<TPackage, TConnector>
{
    public abstract IEnumerable<string> PackageFileExtensions { get; }

    /// <summary>
    /// Derived feeds inside this assembly build on the given feed table row.
    /// </summary>
    private protected PackageFeed(Tables.Feeds f)
        : base(f)
    {
    }

    /// <summary>
    /// A null nameId enumerates every version row of this feed.
    /// </summary>
    public IEnumerable<TPackageVersionRow> GetPackageVersions(PackageNameId? nameId = null, DB.Context? db = null) => TPackageVersionRow.EnumerateRows(this.FeedId, nameId, null, db);
    public TPackageVersionRow? GetPackageVersion(PackageVersionId id, DB.Context? db = null) => TPackageVersionRow.GetRow(this.FeedId, id, db);
    /// <summary>
    /// Derived feeds may override where a row's file lives; by default the row's package URL
    /// decides.
    /// </summary>
    protected virtual string GetStoragePath(TPackageVersionRow row) => this.GetStoragePath(row.GetPUrl());
    string IPackageFeed.GetStoragePath(PackageVersionId purl) => this.GetStoragePath(purl);
    public override async Task ClearCacheAsync()
    {
        // The list is fully read before any deletion, so deletes never run while the row
        // enumeration is still open.
        var cached = this.GetPackageVersions().Where(p => p.Cached_Indicator).ToList();
        foreach (var package in cached)
            await this.DeletePackageAsync(package.GetPUrl()).ConfigureAwait(false);
    }

    async Task<FeedHealthInfo> IReindexFeed.CheckHealthAsync(ILogSink log, CancellationToken cancellationToken)
    {
        // An explicit None setting is refused, but a null setting is treated as every check
        // enabled (see below).
        if (this.FeedConfig.IntegrityCheck == FeedIntegrityCheckOptions.None)
            throw new InvalidOperationException("This feed's IntegrityCheck is None");

        // With IntegrityCheck null, the null-conditional yields null and null != false is true, so
        // hashing is on; with a value, the HashCheck flag decides.
        bool hashCheck = this.FeedConfig.IntegrityCheck?.HasFlag(FeedIntegrityCheckOptions.HashCheck) != false;
        // File hashes are only verified when the raw storage is a directory file system.
        if (this.RawFileSystem is not Extensions.FileSystems.DirectoryFileSystem)
            hashCheck = false;

        bool compliance = this.FeedConfig.IntegrityCheck?.HasFlag(FeedIntegrityCheckOptions.Compliance) != false;
        if (!compliance)
            log.LogWarning("Compliance checking has been disabled. This should be enabled unless you are facing specific performance issues.");

        ILookup<PackageNameId, PackageVersion>? allPackageVersionsLookup = null;
        FeedTipsEvaluator? feedTipMan = null;
        if (compliance)
        {
            // Every version in the feed, grouped by package name and parsed with the feed's
            // version type, is what the tips evaluator works from.
            allPackageVersionsLookup = DB.Context.Default.FeedPackageVersions_GetPackageVersions(this.FeedId).ToLookup(
                keySelector: n => n.ToPackageName(),
                elementSelector: v => (PackageVersion)PackageVersion<TVersion>.Parse(v.Package_Version, null)
            );
            feedTipMan = new FeedTipsEvaluator(this, allPackageVersionsLookup);
        }

        // The four algorithm instances are created once and reused for every file; their order in
        // the array matches the comparisons after hashing.
        using var md5 = System.Security.Cryptography.MD5.Create();
        using var sha1 = System.Security.Cryptography.SHA1.Create();
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        using var sha512 = System.Security.Cryptography.SHA512.Create();
        var hashes = new System.Security.Cryptography.HashAlgorithm[] { md5, sha1, sha256, sha512 };

        // Each set stops growing at 50 entries, which bounds the report size.
        var nonnormalizedVersions = new HashSet<PackageVersionId>();
        var missingFiles = new HashSet<PackageVersionId>();
        var missingHashes = new HashSet<PackageVersionId>();
        var incorrectHashes = new HashSet<PackageVersionId>();
        var incorrectNames = new HashSet<PackageVersionId>();
        var duplicateVersions = new HashSet<PackageVersionId>();
        var duplicateNames = new HashSet<PackageNameId>();
        // Duplicate IDs are fetched once up front, so each row needs only a set lookup.
        var allDupVers = DB.PackageVersionIds_GetDuplicates().Select(d => d.PackageVersion_Id).ToHashSet();
        var allDupNames = DB.PackageNameIds_GetDuplicates().Select(d => d.PackageName_Id).ToHashSet();

        var analyzer = new PackageAnalyzer(true);

        log.LogDebug("Fetching package list...");
        foreach (var row in this.GetPackageVersions())
        {
            var purl = row.GetPUrl();

            if (nonnormalizedVersions.Count < 50)
            {
                // A row is flagged when its stored version text differs from the normalized string
                // of the parsed version.
                var normalizedVersion = PackageVersion<TVersion>.Parse(row.Package_Version, null).ToNormalizedUniqueString();
                if (normalizedVersion != row.Package_Version)
                    nonnormalizedVersions.Add(purl);
            }

            if (missingHashes.Count < 50)
            {
                // Only rows with all four hashes absent count; a row with any one hash is not
                // listed.
                if (row.Hash_MD5_Bytes == null && row.Hash_SHA1_Bytes == null && row.Hash_SHA256_Bytes == null && row.Hash_SHA512_Bytes == null)
                    missingHashes.Add(purl);
            }

            if (incorrectNames.Count < 50 && !this.IsPackageNameValid(purl, out _))
                incorrectNames.Add(purl);

            // Because of the else, a row already recorded as a duplicate version is not also
            // tested for a duplicate name; names are kept once each.
            if (duplicateVersions.Count < 50 && allDupVers.Contains(row.PackageVersion_Id))
                duplicateVersions.Add(purl);
            else if (duplicateNames.Count < 50 && allDupNames.Contains(row.PackageName_Id))
                duplicateNames.Add(purl.Name);

            // Once both the missing-file and wrong-hash sets hold 50 entries, remaining rows skip
            // file access, compliance analysis and feed tips entirely.
            if (missingFiles.Count < 50 || incorrectHashes.Count < 50)
            {
                var path = this.GetStoragePath(row);
                bool exists = await this.FileSystem.FileExistsAsync(path, cancellationToken);
                if (!exists)
                {
                    if (missingFiles.Count < 50)
                        missingFiles.Add(purl);

                    // A missing file skips compliance and hashing for that row.
                    continue;
                }

                if (compliance)
                {
                    var package = this.GetLocalPackage(row);

                    var analysisReport = await analyzer.AnalyzeAsync(this, package, true, p => null, cancellationToken);
                    // Tips are gathered per package here and finished only after the loop.
                    if (feedTipMan != null)
                        await feedTipMan.SetFeedTipsFromPackageAsync(package, row, cancellationToken);
                }

                if (hashCheck && incorrectHashes.Count < 50)
                {
                    await using var stream = await this.FileSystem.OpenReadAsync(path, FileAccessHints.SequentialScan, cancellationToken);
                    if (stream == null)
                    {
                        // An unopenable file is logged but lands in none of the report sets.
                        log.LogError($"Unable to open package file for {purl}");
                        continue;
                    }

                    await MultiHasher.ComputeHashesAsync(stream, hashes, cancellationToken);
                    // A mismatch in any one of the four digests flags the package.
                    if (md5.Hash.AsSpan().SequenceEqual(row.Hash_MD5_Bytes) == false
                        || sha1.Hash.AsSpan().SequenceEqual(row.Hash_SHA1_Bytes) == false
                        || sha256.Hash.AsSpan().SequenceEqual(row.Hash_SHA256_Bytes) == false
                        || sha512.Hash.AsSpan().SequenceEqual(row.Hash_SHA512_Bytes) == false
                    )
                    {
                        incorrectHashes.Add(purl);
                    }
                }
            }
        }

        // At most 50 orphaned package names are reported, matching the other caps.
        var orphanedNames = DB.FeedPackages_GetOrphaned(this.FeedId)
            .Take(50)
            .Select(n => n.ToPackageName())
            .ToList();

        // General tips are set after all per-package tips, then the whole configuration is saved
        // once.
        if (feedTipMan != null)
        {
            feedTipMan.SetGeneralFeedTips();
            feedTipMan.SaveFeedTipsConfiguration();
        }

        // Each empty set becomes null through ToHealthList.
        return new FeedHealthInfo
        {
            NonnormalizedVersions = ToHealthList(nonnormalizedVersions),
            MissingHashes = ToHealthList(missingHashes),
            IncorrectHashes = ToHealthList(incorrectHashes),
            MissingFiles = ToHealthList(missingFiles),
            IncorrectNames = ToHealthList(incorrectNames),
            OrphanedFeedPackages = ToHealthList(orphanedNames),
            DuplicateNames = ToHealthList(duplicateNames),
            DuplicateVersions = ToHealthList(duplicateVersions),
        };
    }
    /// <summary>
    /// By default a package has no alternate file names; derived feeds may supply some.
    /// </summary>
    protected virtual IEnumerable<string> GetPotentialAlternateFileNames(TPackageVersionRow package) => [];
    /// <summary>
    /// An empty set is stored as null, which the health report reads as nothing found.
    /// </summary>
    private static string[]? ToHealthList<T>(IReadOnlyCollection<T> items) where T : notnull => items.Count > 0 ? items.Select(i => i.ToString()!).ToArray() : null;
    /// <summary>
    /// The latest version of each stored package whose name matches the query, at most
    /// <paramref name="maxCount"/> of them.
    /// </summary>
    protected virtual IEnumerable<TPackage> SearchLatestLocalPackages(string? query, int? maxCount, bool includePrerelease, CancellationToken cancellationToken)
        => TPackageVersionRow.EnumerateLatestVersionRows(this.FeedId, !includePrerelease, query, null).Take(maxCount ?? int.MaxValue).Select(this.GetLocalPackage);
    /// <summary>
    /// True when the query is exactly the package name, ignoring case.
    /// </summary>
    private static bool NameMatches(string? query, string name) => string.Equals(query, name, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The default accepts every name with no correction; an override that returns false must set
    /// correctedPurl to a non-null value.
    /// </summary>
    protected virtual bool IsPackageNameValid(PackageVersionId purl, [NotNullWhen(false)] out PackageVersionId correctedPurl)
    {
        correctedPurl = null;
        return true;
    }
}

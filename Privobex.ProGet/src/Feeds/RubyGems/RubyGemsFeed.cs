/*
 * Implements a RubyGems feed that serves gems stored locally and merges in results from its
 * connectors for the gem index endpoints: spec lists, compact version lists, dependency lists, gem
 * names and search. Local database rows are wrapped in LocalRubyGemPackage, which adds gem-level
 * link URLs read from a separate table. The spec writers share one path: local rows go into a set,
 * a callback lets each connector add to the same set and platform pool, and the set is then
 * written in Ruby Marshal form. Connector failures are swallowed by the spec writers and search,
 * but not by the name, info, compact-version or dependency methods.
 */
using System.Collections;
using System.Collections.Immutable;
using System.IO.Compression;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.RubyGems.Marshal;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
#nullable enable

namespace Privobex.ProGet.Feeds.RubyGems;

/// <summary>
/// HasMultiplePackagesPerVersion is true because one gem version can be stored as several .gem
/// files that differ only in their platform qualifier, as GetStoragePath shows.
/// </summary>
public sealed class RubyGemsFeed(Data.Tables.Feeds f) : PackageFeed<FeedPackageVersions_Extended, RubyGemVersion, RubyGemSpec, IRubyGemPackage, RubyGemsConnector>(f)
{
    public override IEnumerable<string> PackageFileExtensions => [".gem"];
    /// <summary>
    /// Hides the base property with a cast; the cast succeeds because CreateFeedConfig ensures the
    /// config is a RubyGemsFeedConfig.
    /// </summary>
    public RubyGemsFeedConfig FeedConfig => (RubyGemsFeedConfig)base.FeedConfig;
    public override string DefaultRootStoragePath => ProGetConfig.Storage.RubyGemsLibrary;
    public override bool HasMultiplePackagesPerVersion => true;

    private class LocalRubyGemPackage : LocalPackageMetadata, IRubyGemPackage
    {
        /// <summary>
        /// Each instance runs its own gem lookup against the database, so building many of these
        /// (as WriteCompactVersionsAsync does per row) costs one query each; every URL stays null
        /// when no gem row exists.
        /// </summary>
        public LocalRubyGemPackage(FeedPackageVersions_Extended row, RubyGemsFeed feed) : base(row)
        {
            // A row without a platform qualifier is treated as the generic "ruby" platform, so
            // Platform is never null.
            this.Platform = new PUrlQualifier(row.Qualifier_Text)["platform"] ?? "ruby";
            this.Hash = new HexString(row.Hash_SHA256_Bytes);

            var gem = DB.RubyGems_GetGem(feed.FeedId, row.Package_Name);
            this.BugTrackerUrl = gem?.BugTracker_Url;
            this.DocumentationUrl = gem?.Documentation_Url;
            this.HomepageUrl = gem?.Homepage_Url;
            this.MailingListUrl = gem?.MailingList_Url;
            this.ProjectUrl = gem?.Project_Url;
            this.SourceCodeUrl = gem?.SourceCode_Url;
            this.WikiUrl = gem?.Wiki_Url;
            this.TotalDownloadCount = row.Total_Download_Count;
        }

        public RubyGemSpec? GemSpec => this.Manifest;

        public string Platform { get; }
        public long? TotalDownloadCount { get; }

        public string? BugTrackerUrl { get; }
        public string? DocumentationUrl { get; }
        public string? HomepageUrl { get; }
        public string? MailingListUrl { get; }
        public string? ProjectUrl { get; }
        public string? SourceCodeUrl { get; }
        public string? WikiUrl { get; }
        public HexString Hash { get; }
        public override string Summary => this.GemSpec?.Summary ?? base.Summary;

        public IReadOnlyDictionary<string, string>? Metadata => this.GemSpec?.Metadata;

        /// <summary>
        /// Without a manifest this falls back to the current UTC time, so the value changes from
        /// call to call.
        /// </summary>
        public DateTime Created => this.GemSpec?.CreatedDate.DateTime ?? DateTime.UtcNow;

        public FormattedText Description => new(this.GemSpec?.Summary, TextFormat.Text);

        public string? Authors
        {
            get
            {
                var gemSpec = this.GemSpec;
                // An empty author list gives an empty string, which DisplayProperties then skips.
                return gemSpec != null ? string.Join(", ", gemSpec.Authors) : null;
            }
        }

        public string? RubyVersion => this.GemSpec?.RequiredRubyVersion?.ToString();
        public string? RubyGemsVersion => this.GemSpec?.RequiredRubyGemsVersion?.ToString();

        public IEnumerable<RubyGemPackageDependency> RuntimeDependencies => this.GemSpec?.RuntimeDependencies.Select(d => new RubyGemPackageDependency(d)) ?? [];

        public IEnumerable<RubyGemPackageDependency> DevelopmentDependencies => this.GemSpec?.DevelopmentDependencies.Select(d => new RubyGemPackageDependency(d)) ?? [];

        /// <summary>
        /// Rows are added in a fixed order; each URL becomes an HTML anchor whose text is the URL
        /// itself, and blank or whitespace-only URLs are left out.
        /// </summary>
        public IReadOnlyList<TitledItem<FormattedText>> DisplayProperties
        {
            get
            {
                var items = new List<TitledItem<FormattedText>>();
                if (!string.IsNullOrEmpty(this.Authors))
                    items.Add(new("Authors", new(this.Authors, TextFormat.Text)));

                if (!string.IsNullOrWhiteSpace(this.ProjectUrl))
                    items.Add(new("Project", new(new A(this.ProjectUrl, this.ProjectUrl).ToString(), TextFormat.Html)));

                if (!string.IsNullOrWhiteSpace(this.HomepageUrl))
                    items.Add(new("Homepage", new(new A(this.HomepageUrl, this.HomepageUrl).ToString(), TextFormat.Html)));

                if (!string.IsNullOrWhiteSpace(this.BugTrackerUrl))
                    items.Add(new("Bug tracker", new(new A(this.BugTrackerUrl, this.BugTrackerUrl).ToString(), TextFormat.Html)));

                if (!string.IsNullOrWhiteSpace(this.DocumentationUrl))
                    items.Add(new("Documentation", new(new A(this.DocumentationUrl, this.DocumentationUrl).ToString(), TextFormat.Html)));

                if (!string.IsNullOrWhiteSpace(this.SourceCodeUrl))
                    items.Add(new("Source code", new(new A(this.SourceCodeUrl, this.SourceCodeUrl).ToString(), TextFormat.Html)));

                if (!string.IsNullOrWhiteSpace(this.MailingListUrl))
                    items.Add(new("Mailing list", new(new A(this.MailingListUrl, this.MailingListUrl).ToString(), TextFormat.Html)));

                if (!string.IsNullOrWhiteSpace(this.WikiUrl))
                    items.Add(new("Wiki", new(new A(this.WikiUrl, this.WikiUrl).ToString(), TextFormat.Html)));

                return items;
            }
        }

        public IReadOnlyList<TitledItem<FormattedText>> DisplayBlocks => [];
        /// <summary>
        /// For name "rake" and version "13.0.6", platform "x86_64-linux" gives
        /// "rake-13.0.6-x86_64-linux.gem", while "ruby" (in any letter case) or a blank platform
        /// gives "rake-13.0.6.gem".
        /// </summary>
        public string FileName => string.IsNullOrWhiteSpace(this.Platform) || this.Platform.Equals("ruby", StringComparison.OrdinalIgnoreCase)
            ? $"{this.Name}-{this.Version}.gem"
            : $"{this.Name}-{this.Version}-{this.Platform}.gem";
        public string DownloadUrl => "gems/" + this.FileName;
    }

    private protected override FeedConfig CreateFeedConfig(Data.Tables.Feeds f) => base.CreateFeedConfig(f).EnsureType<RubyGemsFeedConfig>();

    protected override IRubyGemPackage GetLocalPackage(FeedPackageVersions_Extended row) => new LocalRubyGemPackage(row, this);

    /// <summary>
    /// The gem-level row is created or updated before the base step runs, inside the same database
    /// context.
    /// </summary>
    protected override async Task AfterPackageIndexedAsync(DB.Context db, int packageNameId, int packageVersionId, RubyGemSpec manifest, PackageInstallMetadata? installMetadata, CancellationToken cancellationToken)
    {
        await db.RubyGems_CreateOrUpdatePackageAsync(
            FeedId: this.FeedId,
            PackageNameId: packageNameId
        );

        await base.AfterPackageIndexedAsync(db, packageNameId, packageVersionId, manifest, installMetadata, cancellationToken);
    }

    /// <summary>
    /// Returns null when no feed row matches; both overloads wrap whatever row is found.
    /// </summary>
    public static RubyGemsFeed? GetRubyGemsFeed(int feedId)
    {
        var feed = DB.Feeds_GetFeed(feedId: feedId);
        return feed == null ? null : new RubyGemsFeed(feed);
    }
    public static RubyGemsFeed? GetRubyGemsFeed(string feedName)
    {
        var feed = DB.Feeds_GetFeed(feedName: feedName);
        return feed == null ? null : new RubyGemsFeed(feed);
    }

    /// <summary>
    /// A purl named "rake", version "13.0.6" with platform "java" maps to
    /// "rake/rake-13.0.6-java.gem"; a missing or "ruby" platform drops the suffix.
    /// </summary>
    protected override string GetStoragePath(PackageVersionId purl)
    {
        string platform = purl.Qualifier.ContainsKey("platform") && !purl.Qualifier["platform"].Equals("ruby", StringComparison.OrdinalIgnoreCase)
            ? "-" + purl.Qualifier["platform"]
            : "";

        return $"{purl.Name.Name}/{purl.Name.Name}-{purl.Version}{platform}.gem";
    }

    /// <summary>
    /// Local versions are added first, then connector entries for names the connector includes.
    /// SortedSet keeps the existing item when a new one compares equal, so a local entry wins over
    /// a connector entry with the same sort key. Throws for a null or empty name.
    /// </summary>
    public async Task<SortedSet<RubyGemInfo>> GetGemInfosAsync(string name, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);

        var rows = new SortedSet<RubyGemInfo>();
        await foreach (var local in this.GetPackagesAsync(new PackageNameId(FeedType.RubyGems, name), cancellationToken: cancellationToken))
        {
            rows.Add(RubyGemInfo.Create(local));
        }

        foreach (var connector in this.Connectors)
        {
            if (!connector.IsPackageIncluded(name))
                continue;

            await foreach (var info in connector.GetGemInfosAsync(name, cancellationToken))
            {
                rows.Add(info);
            }
        }

        return rows;
    }

    public async IAsyncEnumerable<IRubyGemPackage> SearchGemsAsync(string query, int maxCount, bool includePrerelease = true)
    {
        // An empty query becomes null for the row filter, and prerelease filtering of local rows
        // happens in that query; the set, built from local packages first, keeps the local copy
        // when a connector returns an equal package.
        var results = FeedPackageVersions_Extended.EnumerateLatestVersionRows(this.FeedId, !includePrerelease, AH.NullIf(query, string.Empty), null)
            .Select(this.GetLocalPackage)
            .ToHashSet(PackageComparer.Instance);

        var errors = new List<string>();

        foreach (var connector in this.Connectors)
        {
            try
            {
                // Each connector is asked for up to maxCount results, so the combined set can be
                // larger than maxCount before grouping trims it.
                await using var enumerator = connector.SearchPackagesAsync(query, maxCount).ConfigureAwait(false).GetAsyncEnumerator();
                while (await enumerator.MoveNextAsync())
                {
                    var gem = enumerator.Current;
                    // Connector results are filtered for prerelease here because the local query
                    // already did it for local rows.
                    if (!includePrerelease && gem.Version.IsPrerelease)
                        continue;

                    results.Add(gem);
                }
            }
            catch (Exception ex)
            {
                // A failing connector only loses its own results; the messages collected here are
                // not returned to the caller.
                errors.Add(ex.Message);
            }
        }

        // Results are grouped by name ignoring case, a group whose name equals the query sorts
        // first (true before false, with other groups keeping their order), each group is reduced
        // to its highest version and at most maxCount groups are yielded. For query "rails", a
        // group "Rails" comes before "rails-html".
        foreach (var result in results
            .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => isMatch(g.Key))
            .Select(g => g.MaxByGroup(p => p.Version))
            .Take(maxCount))
        {
            yield return result.First();
        }

        // With an empty query every name matches, so the ordering step leaves groups as they are.
        bool isMatch(string name) => string.IsNullOrEmpty(query) || string.Equals(name, query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lists every local version plus every spec each connector reports; a connector that throws is
    /// skipped and the output holds whatever the others returned.
    /// </summary>
    public async Task WriteFullSpecsAsync(Stream stream)
    {
        await WriteSpecsInternalAsync(
            stream,
            this.GetPackageVersions(),
            async (list, platformPool) =>
            {
                foreach (var connector in this.Connectors)
                {
                    try
                    {
                        await connector.FetchAllSpecsAsync((name, version, platform) => list.Add(new(name, version.ParsedVersion, platformPool.Intern(platform)))).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
            }
        );
    }
    public async Task WritePrereleaseSpecsAsync(Stream stream)
    {
        await WriteSpecsInternalAsync(
            stream,
            this.GetPackageVersions().Where(gem => RubyGemVersion.Parse(gem.Package_Version).IsPrerelease),
            async (list, platformPool) =>
            {
                foreach (var connector in this.Connectors)
                {
                    try
                    {
                        await connector.FetchPrereleaseSpecsAsync((name, version, platform) => list.Add(new(name, version.ParsedVersion, platformPool.Intern(platform)))).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
            }
        );
    }
    /// <summary>
    /// Local rows come from the latest-versions query; if a local and a connector latest version
    /// differ for the same name, both rows appear.
    /// </summary>
    public async Task WriteLatestSpecsAsync(Stream stream)
    {

        await WriteSpecsInternalAsync(
            stream,
            DB.FeedPackageVersions_GetLatestPackageVersions(this.FeedId, null, null),
            async (list, platformPool) =>
            {
                foreach (var connector in this.Connectors)
                {
                    try
                    {
                        await connector.FetchLatestSpecsAsync((name, version, platform) => list.Add(new(name, version.ParsedVersion, platformPool.Intern(platform)))).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
            }
        );
    }

    /// <summary>
    /// Local rows are added before the callback runs, so connectors add to the same set and
    /// interning pool; identical rows collapse in the set and repeated platform strings share one
    /// instance.
    /// </summary>
    private static async Task WriteSpecsInternalAsync(Stream stream, IEnumerable<FeedPackageVersions_Extended> gems, Func<HashSet<MarshaledGemRow>, InstancePool<string>, Task> addConnectorPackagesAsync)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var list = new HashSet<MarshaledGemRow>();

        var platformPool = new InstancePool<string>();
        foreach (var gem in gems)
        {
            // Unlike LocalRubyGemPackage, no "ruby" default is applied here, so the platform
            // qualifier value goes to Intern exactly as read, even when absent.
            list.Add(new(gem.Package_Name, PackageVersion<RubyGemVersion>.Parse(gem.Package_Version).ParsedVersion, platformPool.Intern(new PUrlQualifier(gem.Qualifier_Text)["platform"])));
        }

        await addConnectorPackagesAsync(list, platformPool);

        // The set is wrapped so the serializer receives it as a non-generic ICollection.
        RubyMarshal.Serialize(new CollectionWrapper<MarshaledGemRow>(list), stream, RubyGemVersionConverter.Instance);
    }

    /// <summary>
    /// Names compare ignoring case, so "Rake" and "rake" collapse to whichever is added first,
    /// which is the local name when both exist; connector errors propagate to the caller.
    /// </summary>
    public async Task<SortedSet<string>> GetGemNamesAsync()
    {
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var local in this.GetPackageVersions())
        {
            names.Add(local.Package_Name);
        }
        foreach (var connector in this.Connectors)
        {
            await foreach (var name in connector.GetGemNamesAsync())
            {
                names.Add(name);
            }
        }

        return names;
    }

    public async Task WriteCompactVersionsAsync(Stream stream)
    {
        foreach (var connector in this.Connectors)
        {
            // Connectors write their lines straight to the stream before any local line is
            // produced.
            await connector.WriteCompactGemVersionsAsync(stream).ConfigureAwait(false);
        }

        // Local rows are grouped by name ignoring case; the sorted dictionary makes the local
        // lines come out in name order.
        var gemInfos = new SortedDictionary<string, CompactedGemInfo>(StringComparer.OrdinalIgnoreCase);

        foreach (var latest in this.GetPackageVersions())
        {
            var gem = new LocalRubyGemPackage(latest, this);

            if (!gemInfos.TryGetValue(gem.Name, out var c))
            {
                c = new CompactedGemInfo();
                gemInfos[gem.Name] = c;
            }

            var gemInfo = RubyGemInfo.Create(gem);
            // RubyGemInfo.Create may return null, and such a row is simply left out of its group's
            // list.
            if (gemInfo != null)
                c.Add(gemInfo);
        }

        // The writer is created only after connectors finish, so its buffered lines follow theirs;
        // leaveOpen keeps the caller's stream usable, and disposal at the end of the method
        // flushes the local lines.
        using var sw = new StreamWriter(stream, Privobex.PrivobexLib.UTF8Encoding, leaveOpen: true)
        {
            NewLine = "\n"
        };

        foreach (var g in gemInfos)
        {
            sw.WriteLine(g.Value.GetVersionList(g.Key));
        }
    }

    /// <summary>
    /// gems is enumerated here and then handed to each connector, so it must be enumerable more
    /// than once; one database context serves all local lookups.
    /// </summary>
    public async Task WriteDependenciesAsync(Stream stream, IEnumerable<string> gems)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var rows = new HashSet<MarshaledDependencyRow>();

        using (var db = new DB.Context())
        {
            foreach (var gemName in gems)
            {
                foreach (var version in this.GetPackageVersions(new PackageNameId(FeedType.RubyGems, gemName), db))
                {
                    // Versions without stored manifest bytes contribute no dependency row.
                    if (version.Manifest_Bytes == null)
                        continue;

                    var gem = RubyGemSpec.ReadCompressedYaml(version.Manifest_Bytes, (bool?)version.Allow_Indicator);
                    rows.Add(new MarshaledDependencyRow(gem.Name, gem.Version.ToString(), gem.Platform, gem.RuntimeDependencies));
                }
            }
        }

        foreach (var connector in this.Connectors)
        {
            // Only connectors whose IsPublicRepository is false add rows, merged into the same set
            // so duplicates collapse; a connector exception propagates.
            if (!connector.IsPublicRepository)
                rows.UnionWith(await connector.FetchDependenciesAsync(gems).ConfigureAwait(false));
        }

        RubyMarshal.Serialize(new CollectionWrapper<MarshaledDependencyRow>(rows), stream, RubyGemDependency.Marshaller, RubyGemVersionConverter.Instance, RubyGemRequirement.Marshaller);
    }

    /// <summary>
    /// Holds the sorted infos of one gem and caches its compact version list, built from the
    /// versions and an MD5 hash over the infos.
    /// </summary>
    private sealed class CompactedGemInfo
    {
        private readonly SortedSet<RubyGemInfo> infos = new();
        public IReadOnlyCollection<RubyGemInfo> Infos => this.infos;
        public CompactGemVersionList GetVersionList(string name)
        {
            return this.versionList ??= new CompactGemVersionList(name, [.. this.Infos.Select(i => i.Version)], this.Infos.GetInfoMD5Hash());
        }

        private CompactGemVersionList? versionList;

        /// <summary>
        /// Replaces the cached list until the next successful Add discards it.
        /// </summary>
        public void SetVersionList(CompactGemVersionList value) => this.versionList = value;

        /// <summary>
        /// The cached list is dropped only when the set really gains an item; adding an info that
        /// compares equal to an existing one keeps the cache.
        /// </summary>
        public void Add(RubyGemInfo info)
        {
            if (this.infos.Add(info))
                this.versionList = null;
        }
    }

    /// <summary>
    /// Adapts a generic collection to the non-generic ICollection; CopyTo casts the target array to
    /// T[], so an array of any other element type throws InvalidCastException.
    /// </summary>
    private sealed class CollectionWrapper<T> : ICollection
    {
        private readonly ICollection<T> collection;
        public CollectionWrapper(ICollection<T> collection)
        {
            this.collection = collection;
        }

        public int Count => this.collection.Count;
        public bool IsSynchronized => false;
        public object SyncRoot => null!;
        public void CopyTo(Array array, int index) => this.collection.CopyTo((T[])array, index);
        public IEnumerator GetEnumerator() => this.collection.GetEnumerator();
    }
}

/*
 * Connects to a remote RPM repository, keeps a local index file in step with the repository's
 * repomd.xml, and answers package lookups, searches and downloads from that index. Every entry
 * point first calls GetAndUpdateIndexAsync, which opens the index, refreshes any repodata section
 * whose checksum the index says is out of date, and raises IndexUpdated if anything changed. Index
 * rows are wrapped in XmlPackageData, which parses the stored primary XML up front and parses the
 * filelists and other blobs only when Files or ChangeLog is read. The caller owns and disposes
 * each opened index.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using Privobex.IO;
using Privobex.ProGet.Feeds.Rpm.Metadata;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Rpm.Xml;

namespace Privobex.ProGet.Feeds.Rpm;

public sealed class RpmConnector : Connector<FullRpmVersion>, IConnector<IRpmPackage, RpmConnector>, ILocalIndexFileConnector
{
    /// <summary>
    /// Raised only when UpdateIndexAsync reports a change, and synchronously, before the updated
    /// index is handed to the caller.
    /// </summary>
    internal event EventHandler? IndexUpdated;

    /// <summary>
    /// Adapts one indexed package row to IRpmPackage by reading elements of its stored repodata XML
    /// on demand.
    /// </summary>
    private sealed class XmlPackageData : RemotePackage, IRpmPackage
    {
        private static readonly XNamespace ns = XNamespace.Get("http://linux.duke.edu/metadata/common");
        private static readonly XNamespace rpmNs = XNamespace.Get("http://linux.duke.edu/metadata/rpm");

        /// <summary>
        /// The primary XML is parsed once in the constructor. The filelists and other blobs stay as
        /// raw bytes and are parsed again on each access to Files or ChangeLog.
        /// </summary>
        private readonly XElement primary;
        private readonly byte[] fileList;
        private readonly byte[] other;

        public XmlPackageData(IndexedRpmConnectorPackage p, RpmConnector connector)
            : base(connector)
        {
            // The primary bytes are parsed with the common namespace as their default, so the
            // ns-qualified lookups below match unprefixed elements.
            this.primary = RpmXmlHelper.ToXml(p.Primary, "http://linux.duke.edu/metadata/common").Root!;
            this.fileList = p.FileList;
            this.other = p.Other;

            this.Location = p.Location;

            this.Arch = (string?)this.primary.Element(ns + "arch");
            this.Name = (string?)this.primary.Element(ns + "name");

            var v = this.primary.Element(ns + "version")!;
            // The version comes from the ver, rel and epoch attributes. A missing epoch becomes 0.
            this.Version = new(new FullRpmVersion((string?)v.Attribute("ver"), (string?)v.Attribute("rel"), ((uint?)v.Attribute("epoch")).GetValueOrDefault()));
        }

        public override PackageVersionId PUrl => RpmFeed.CreatePUrl(this.Arch, this.Name, this.Version.ToNormalizedUniqueString());

        public override string Name { get; }
        public override PackageVersion<FullRpmVersion> Version { get; }
        public string? Arch { get; }

        public override string? Summary => (string?)this.primary.Element(ns + "summary");
        /// <summary>
        /// A missing or empty description gives null rather than empty formatted text.
        /// </summary>
        public override FormattedText? Description => string.IsNullOrEmpty(this.RawDescription) ? null : new FormattedText(this.RawDescription, TextFormat.PreserveLinebreaks);
        public string? RawDescription => (string?)this.primary.Element(ns + "description");

        /// <summary>
        /// This property and the other Format-based ones rely on the primary having a format
        /// element. Format dereferences that element with !, so without one they throw.
        /// </summary>
        public string? License => (string?)this.Format.Element(rpmNs + "license");

        public string? Url => (string?)this.primary.Element(ns + "url");
        public string? Packager => (string?)this.primary.Element(ns + "packager");
        /// <summary>
        /// Each size is null when the size element or that particular attribute is absent.
        /// </summary>
        public long? PackageSize => (long?)this.primary.Element(ns + "size")?.Attribute("package");
        public long? InstalledSize => (long?)this.primary.Element(ns + "size")?.Attribute("installed");
        public long? ArchiveSize => (long?)this.primary.Element(ns + "size")?.Attribute("archive");
        /// <summary>
        /// The header range has no null fallback. A missing header-range element or attribute
        /// throws.
        /// </summary>
        public long HeaderStart => (long)this.Format.Element(rpmNs + "header-range")!.Attribute("start")!;
        public long HeaderEnd => (long)this.Format.Element(rpmNs + "header-range")!.Attribute("end")!;

        /// <summary>
        /// Build and file times are Unix seconds in UTC. For example, a value of 86400 becomes
        /// midnight one day after DateTime.UnixEpoch.
        /// </summary>
        public DateTime? BuildTime => ToDateTime((long?)this.primary.Element(ns + "time")?.Attribute("build"));
        public DateTime? FileTime => ToDateTime((long?)this.primary.Element(ns + "time")?.Attribute("file"));

        public string? Vendor => (string?)this.Format.Element(rpmNs + "vendor");
        public string? Group => (string?)this.Format.Element(rpmNs + "group");
        public string? BuildHost => (string?)this.Format.Element(rpmNs + "buildhost");
        public string? SourceRpm => (string?)this.Format.Element(rpmNs + "sourcerpm");

        public override byte[]? SHA256
        {
            get
            {
                var checksum = this.primary.Element(ns + "checksum");
                // A hash is returned only when the checksum type is sha256. Any other type gives
                // null, and hex text that isn't valid makes FromHexString throw.
                if (checksum != null && (string?)checksum.Attribute("type") == "sha256")
                    return Convert.FromHexString(checksum.Value);

                return null;
            }
        }

        /// <summary>
        /// A missing dependency section yields an empty sequence, because ReadEntries stops at once
        /// on a null parent.
        /// </summary>
        public IEnumerable<RpmItemInfo> Provides => ReadEntries(this.Format.Element(rpmNs + "provides"));
        public IEnumerable<RpmItemInfo> Requires => ReadEntries(this.Format.Element(rpmNs + "requires"));
        public IEnumerable<RpmItemInfo> Obsoletes => ReadEntries(this.Format.Element(rpmNs + "obsoletes"));
        public IEnumerable<RpmItemInfo> Conflicts => ReadEntries(this.Format.Element(rpmNs + "conflicts"));

        public IEnumerable<RpmFileInfo> Files
        {
            get
            {
                // Packages with no filelists data report no files instead of failing to parse.
                if (fileList == null || fileList.Length == 0)
                    return [];
                var xml = RpmXmlHelper.ToXml(fileList, "http://linux.duke.edu/metadata/filelists").Root;
                return ReadFiles(xml!);
            }
        }
        /// <summary>
        /// Reads the file elements listed directly under the primary's format element. ReadFiles
        /// uses the parent's namespace, so these are matched in the common namespace.
        /// </summary>
        public IEnumerable<RpmFileInfo> IncludedFiles => ReadFiles(this.Format);

        public IEnumerable<RpmChangeLogEntry> ChangeLog
        {
            get
            {
                if (other == null || other.Length == 0)
                    return [];
                // The date attribute is required. The non-nullable long cast throws if it is
                // missing.
                var xml = RpmXmlHelper.ToXml(other, "http://linux.duke.edu/metadata/other").Root!;
                return from e in xml.Elements(XName.Get("changelog", "http://linux.duke.edu/metadata/other"))
                       select new RpmChangeLogEntry((string?)e.Attribute("author"), ToDateTime((long)e.Attribute("date")!)!.Value, (string?)e);
            }
        }

        private XElement Format => this.primary.Element(ns + "format")!;

        public string Location { get; }

        /// <summary>
        /// Converts rpm:entry elements into dependency items. An absent or unrecognised flags value
        /// maps to ItemFlag.None.
        /// </summary>
        private static IEnumerable<RpmItemInfo> ReadEntries(XElement? parent)
        {
            if (parent == null)
                yield break;

            foreach (var e in parent.Elements(rpmNs + "entry"))
            {
                var flags = (string?)e.Attribute("flags") switch
                {
                    "LT" => ItemFlag.LessThan,
                    "GT" => ItemFlag.GreaterThan,
                    "LE" => ItemFlag.LessThanOrEqual,
                    "GE" => ItemFlag.GreaterThanOrEqual,
                    "EQ" => ItemFlag.Equal,
                    _ => ItemFlag.None
                };

                var ver = (string?)e.Attribute("ver");
                var rel = (string?)e.Attribute("rel");

                FullRpmVersion? verIndex = null;

                // A version constraint is kept whenever ver is non-empty; rel may be absent. The entry
                // epoch is ignored and set to 0.
                if (!string.IsNullOrEmpty(ver))
                    verIndex = new FullRpmVersion(ver, rel, 0);
                yield return new RpmItemInfo((string?)e.Attribute("name"), flags, false, verIndex);
            }
        }
        /// <summary>
        /// Only a type attribute of "dir" marks a directory. Entries with any other type, or with
        /// none, are treated as files.
        /// </summary>
        private static IEnumerable<RpmFileInfo> ReadFiles(XElement? parent)
        {
            if (parent == null)
                yield break;

            foreach (var e in parent.Elements(parent.Name.Namespace + "file"))
                yield return new RpmFileInfo((string?)e, (string?)e.Attribute("type") == "dir");
        }

        /// <summary>
        /// Lets callers rely on a non-null result whenever they pass a non-null value, which is why
        /// ChangeLog can use .Value.
        /// </summary>
        [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(value))]
        private static DateTime? ToDateTime(long? value) => value == null ? null : (DateTime?)DateTime.UnixEpoch.Add(TimeSpan.FromSeconds(value.Value));

        /// <summary>
        /// Exposes no extra named properties, so every lookup reports false with a null value.
        /// </summary>
        bool IPackageMetadata.TryGetProperty(string name, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out object? value)
        {
            value = null;
            return false;
        }

        long? IPackageMetadata.Size => this.PackageSize;
        Privobex.ProGet.Licenses.PackageLicenseDeclaration IPackageMetadata.LicenseDeclaration => string.IsNullOrWhiteSpace(this.License) ? new Privobex.ProGet.Licenses.PackageLicenseDeclaration.None() : new Privobex.ProGet.Licenses.PackageLicenseDeclaration.Spdx([this.License]);
        DateTime? IPackageMetadata.Published => this.FileTime;
    }

    public RpmConnector(Privobex.ProGet.Data.Tables.Connectors data)
        : base(data)
    {
    }
    public RpmConnector(string url)
        : base(url, FeedType.Rpm)
    {
    }

    /// <summary>
    /// Package metadata for this connector is read from the local index file rather than from a
    /// metadata cache.
    /// </summary>
    public override bool SupportsMetadataCaching => false;

    /// <summary>
    /// Declaring the index with using inside the iterator keeps it open until enumeration finishes
    /// or the enumerator is disposed.
    /// </summary>
    internal async IAsyncEnumerable<IndexedRpmConnectorPackage> GetPackagesForIndex()
    {
        using var index = await this.GetAndUpdateIndexAsync().ConfigureAwait(false);
        foreach (var package in index.GetPackages())
        {
            yield return package;
        }
    }

    internal async IAsyncEnumerable<IndexedRpmModule> GetModulesForIndex()
    {
        using var index = await this.GetAndUpdateIndexAsync().ConfigureAwait(false);
        foreach (var module in index.GetModules())
        {
            yield return module;
        }
    }

    /// <summary>
    /// If another holder has the exclusive lock, this returns false without touching the index.
    /// </summary>
    private async Task<bool> UpdateIndexAsync(RpmConnectorIndex localIndex)
    {
        if (!localIndex.RequestExclusiveLock("Updating index..."))
            return false;

        // Finds the repomd data element of the given type. The required flag decides whether a
        // missing section or location throws or is simply skipped.
        static async ValueTask<bool> UpdateAsync(XDocument indexElement, XNamespace ns, RpmConnectorIndex localIndex, RpmConnector connector, string indexName, Action<XmlReader, string> update, bool required = false)
        {
            var dataElement = indexElement.Root!.Elements(ns + "data").FirstOrDefault(e => (string?)e.Attribute("type") == indexName);
            if (dataElement == null)
            {
                if (required)
                    throw new FormatException($"Connector is missing {indexName} index.");
                return false;
            }

            var checksum = (string?)dataElement.Element(ns + "checksum");
            // A missing checksum throws even for optional sections, because the checksum is what
            // IsUpdateNeeded compares against.
            if (string.IsNullOrEmpty(checksum))
                throw new FormatException($"Connector index {indexName} is missing checksum.");
            if (!localIndex.IsUpdateNeeded(indexName, checksum))
                return false;

            var location = (string?)dataElement.Element(ns + "location")?.Attribute("href");
            if (string.IsNullOrEmpty(location))
            {
                if (required)
                    throw new FormatException($"Connector does not specify {indexName} index location.");
                return false;
            }

            using var response = await connector.GetDirectResponseAsync(connector.ResolveUrl(location));
            // Xz is chosen by content type or a .xz suffix, then zstd by content type or a .zst
            // suffix, and gzip otherwise. Only the xz and zstd paths wrap the response in a
            // PositionStream with the content length.
            Stream decompressed = response.ContentType == "application/x-xz" || location.EndsWith(".xz") ? new SharpCompress.Compressors.Xz.XZStream(new PositionStream(response.GetContentStream(), response.ContentLength)) :
                                  response.ContentType == "application/zstd" || location.EndsWith(".zst") ? new ZstdSharp.DecompressionStream(new PositionStream(response.GetContentStream(), response.ContentLength)) :
                                  new GZipStream(response.GetContentStream(), CompressionMode.Decompress);

            using (decompressed)
            using (var xmlReader = XmlReader.Create(decompressed, new XmlReaderSettings { IgnoreWhitespace = true }))
            {
                update(xmlReader, checksum);
                return true;
            }
        }
        // Follows the same steps as UpdateAsync for the modules section, but never throws for a
        // missing section or location. The data goes to the index as UTF-8 text instead of through
        // an XmlReader.
        static async ValueTask<bool> UpdateModules(XDocument indexElement, XNamespace ns, RpmConnectorIndex localIndex, RpmConnector connector)
        {
            var indexName = "modules";

            var dataElement = indexElement.Root!.Elements(ns + "data").FirstOrDefault(e => (string?)e.Attribute("type") == indexName);
            if (dataElement == null)
            {
                return false;
            }

            var checksum = (string?)dataElement.Element(ns + "checksum");
            if (string.IsNullOrEmpty(checksum))
                throw new FormatException("Connector modules index is missing checksum.");
            if (!localIndex.IsUpdateNeeded("modules", checksum))
                return false;

            var location = (string?)dataElement.Element(ns + "location")?.Attribute("href");
            if (string.IsNullOrEmpty(location))
            {
                return false;
            }

            using var response = await connector.GetDirectResponseAsync(connector.ResolveUrl(location));
            Stream decompressed = response.ContentType == "application/x-xz" || location.EndsWith(".xz") ? new SharpCompress.Compressors.Xz.XZStream(new PositionStream(response.GetContentStream(), response.ContentLength)) :
                                  response.ContentType == "application/zstd" || location.EndsWith(".zst") ? new ZstdSharp.DecompressionStream(new PositionStream(response.GetContentStream(), response.ContentLength)) :
                                  new GZipStream(response.GetContentStream(), CompressionMode.Decompress);

            using (decompressed)
            using (var reader = new StreamReader(decompressed, Privobex.PrivobexLib.UTF8Encoding))
            {
                localIndex.UpdateModules(reader, checksum);
                return true;
            }
        }

        using var repomdReader = await this.GetCachedTextReaderAsync(this.ResolveUrl("repodata/repomd.xml"));
        var xdoc = await XDocument.LoadAsync(repomdReader, LoadOptions.None, default);
        var ns = XNamespace.Get("http://linux.duke.edu/metadata/repo");

        bool changed = false;
        // Primary is required and fetched first. The |= operator doesn't short-circuit, so every
        // section is still checked after an earlier one has changed.
        changed |= await UpdateAsync(xdoc, ns, localIndex, this, "primary", localIndex.UpdatePrimary, true);
        changed |= await UpdateAsync(xdoc, ns, localIndex, this, "other", localIndex.UpdateOther);
        changed |= await UpdateAsync(xdoc, ns, localIndex, this, "filelists", localIndex.UpdateFileLists);
        changed |= await UpdateModules(xdoc, ns, localIndex, this);

        // The lock is released with the combined change flag after all four sections have been
        // processed.
        localIndex.ReleaseExclusiveLock(changed);

        return changed;
    }

    private RpmConnectorIndex GetIndex() => CachedIndexFileMan.OpenIndexFile<RpmConnector, RpmConnectorIndex>(this);
    /// <summary>
    /// Returns an open index that the caller must dispose. If the update fails, the index is
    /// disposed here before the exception is rethrown.
    /// </summary>
    private async Task<RpmConnectorIndex> GetAndUpdateIndexAsync()
    {
        var index = this.GetIndex();
        try
        {
            bool updated = await this.UpdateIndexAsync(index).ConfigureAwait(false);
            if (updated)
                this.IndexUpdated?.Invoke(this, EventArgs.Empty);

            return index;
        }
        catch
        {
            index.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The purl must carry an arch qualifier. Returns null when the index has no matching row.
    /// </summary>
    async Task<IRpmPackage?> IConnector<IRpmPackage, RpmConnector>.GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken)
    {
        using var index = await this.GetAndUpdateIndexAsync().ConfigureAwait(false);
        var package = index.GetPackage(purl.Name.Name, purl.Version, purl.Qualifier["arch"]!);
        return package != null ? new XmlPackageData(package, this) : null;
    }
    async IAsyncEnumerable<IRpmPackage> IConnector<IRpmPackage, RpmConnector>.GetPackagesAsync(PackageNameId name, string? version, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var index = await this.GetAndUpdateIndexAsync().ConfigureAwait(false);
        // A null or empty version lists every version of the name. Otherwise only rows matching
        // that version are listed.
        foreach (var package in string.IsNullOrEmpty(version) ? index.GetPackages(name.Name) : index.GetPackages(name.Name, version))
        {
            yield return new XmlPackageData(package, this);
        }
    }
    async Task<Stream?> IConnector<IRpmPackage, RpmConnector>.DownloadPackageAsync(IRpmPackage package, CancellationToken cancellationToken)
    {
        // Only packages produced by this connector carry a Location, so any other IRpmPackage
        // yields null.
        if (package is not XmlPackageData xml)
            return null;

        var response = await this.GetDirectResponseAsync(this.ResolveUrl(xml.Location), cancellationToken).ConfigureAwait(false);
        // The content stream is handed to the caller, who is responsible for disposing it.
        return response.GetContentStream();
    }

    async IAsyncEnumerable<IRpmPackage> IConnector<IRpmPackage, RpmConnector>.SearchPackagesAsync(string query, int? maxCount, int? skip, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var index = await this.GetAndUpdateIndexAsync().ConfigureAwait(false);

        // A null maxCount means no limit. The skip argument is applied to the index results.
        int skipCount = Math.Max(skip ?? 0, 0);
        // The index is asked for skip plus maxCount rows, and the first skip rows are then
        // dropped. For example, maxCount 10 and skip 20 give a limit of 30, leaving 10 results.
        // The long arithmetic caps the sum at int.MaxValue, and a negative skip counts as 0.
        int limit = maxCount.HasValue ? (int)Math.Min((long)maxCount.Value + skipCount, int.MaxValue) : int.MaxValue;
        foreach (var result in index.SearchPackages(query, limit).Skip(skipCount))
            yield return new XmlPackageData(result, this);
    }

    async Task ILocalIndexFileConnector.UpdateIndexAsync(CancellationToken cancellationToken)
    {
        // Opening the index runs the update. The index is disposed straight away, since only the
        // refresh is wanted.
        using var index = await this.GetAndUpdateIndexAsync().ConfigureAwait(false);
    }


    /// <summary>
    /// Static factories let generic connector code build an RpmConnector from a URL or a stored
    /// row. The feedType argument is ignored because the URL constructor always passes
    /// FeedType.Rpm.
    /// </summary>
    static RpmConnector IConnector<IRpmPackage, RpmConnector>.Create(string url, FeedType feedType) => new(url);
    static RpmConnector IConnector<IRpmPackage, RpmConnector>.Create(Connectors data) => new(data);
}

/*
 * Mirrors a Debian-style remote repository as a connector. It reads the distro's Release file,
 * picks one Packages index per component and architecture, and loads that index's stanzas into a
 * local index file, which then answers package lookups, searches and state fingerprints. Most
 * operations go through GetAndUpdateIndexAsync, which refreshes the local index first unless an
 * index poll rate is configured. Updates run only while holding the local index's exclusive lock.
 * Package downloads stream the file straight from the remote Filename path.
 */
using System.Collections;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.Web;
using SharpCompress.Compressors.Xz;
using TableTypes = Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.Feeds.Debian2;

public sealed partial class Debian2Connector : Connector<Debian2Version>, IConnector<IDebian2Package, Debian2Connector>, ILocalIndexFileConnector
{
    /// <summary>
    /// An empty Components array means no component filter, so every component listed in the
    /// Release file is indexed.
    /// </summary>
    public Debian2Connector(string url, string distro) : base(url, FeedType.Debian2)
    {
        this.Distro = distro;
        this.Components = [];
    }

    public Debian2Connector(TableTypes.Connectors data) : base(data)
    {
        this.Distro = this.Config.Distro;
        // Components come from a space-separated setting, e.g. "main contrib" gives ["main",
        // "contrib"]; a null setting gives an empty array and so no filter.
        this.Components = [.. (this.Config.Components ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
    }

    public string Distro { get; }

    public ImmutableArray<string> Components { get; }

    public override bool SupportsMetadataCaching => false;

    /// <summary>
    /// Builds a fingerprint of the indexed content. Each state's component, architecture and hash
    /// is written in sorted order, so the SHA-256 digest does not depend on the order the index
    /// returns its states in.
    /// </summary>
    public async Task<byte[]> GetStateAsync()
    {
        using var temp = new MemoryStream();

        // leaveOpen is true so the memory stream stays usable after the writer is disposed, and
        // that disposal flushes the written bytes before hashing.
        using (var writer = new BinaryWriter(temp, PrivobexLib.UTF8Encoding, true))
        {
            using var index = await this.GetAndUpdateIndexAsync().ConfigureAwait(false);

            foreach (var state in index.GetStates()
                .OrderBy(s => s.Component)
                .ThenBy(s => s.Architecture))
            {
                writer.Write(state.Component);
                writer.Write(state.Architecture);
                writer.Write(state.Hash);
            }
        }

        // Rewinds the stream, since hashing reads from the current position.
        temp.Position = 0;
        using var sha256 = HashFactory.GetSHA256();
        return sha256.ComputeHash(temp);
    }

    /// <summary>
    /// Returns a list of all indexed (i.e. available) component names and architectures (e.g. “main”/“amd64”).
    /// </summary>
    public IEnumerable<(string Component, string Architecture)> GetIndexedComponentsAndArchitectures()
    {
        using var index = this.GetIndex();
        foreach (var state in index.GetStates())
        {
            // States with no packages are left out, so only pairs that actually hold packages are
            // reported.
            if (state.PackageCount > 0)
            {
                yield return (state.Component, state.Architecture);
            }
        }
    }

    /// <summary>
    /// The index stays open while the caller enumerates and is disposed when the enumeration ends
    /// or is abandoned.
    /// </summary>
    internal async IAsyncEnumerable<IndexedPackageStanza> GetIndexAsync(string component, string architecture)
    {
        using var index = await this.GetAndUpdateIndexAsync().ConfigureAwait(false);

        foreach (var package in index.GetIndex(component, architecture))
        {
            yield return package;
        }
    }

    private async Task UpdateIndexAsync(Debian2ConnectorIndex localIndex)
    {
        // If another holder has the lock, this call returns at once without checking for updates.
        if (!localIndex.RequestExclusiveLock($"Updating indexes from {this.ConnectorUrl}"))
        {
            return;
        }

        this.LogDebug($"Checking {this.ConnectorUrl} for updates...");

        using var s = await this.GetCachedTextReaderAsync(this.ResolveUrl($"dists/{this.Distro}/Release"));
        var header = DebianControlHelper.Read(s);
        // The hash field is taken in the order SHA256, SHA1, MD5Sum; any of them fits the hex
        // pattern that ReleaseSHA256Lines parses.
        var hashes = header.GetValueOrDefault("SHA256") ?? header.GetValueOrDefault("SHA1") ?? header.GetValueOrDefault("MD5Sum") ?? throw new FormatException("Connector has no package hashes.");
        // For each component and architecture, the lowest CompressionPriority wins. If Release
        // lists Packages, Packages.gz and Packages.xz for main/amd64, their priorities are 2, 1
        // and 0, so Packages.xz is fetched. Extensions with priority -1, such as .bz2, are dropped
        // first.
        var index = ReleaseSHA256Lines(hashes)
            .Where(r => r.CompressionPriority >= 0)
            .Where(r => this.Components.Length == 0 || this.Components.Contains(r.Component))
            .GroupBy(r => (r.Component, r.Arch))
            .Select(g => g.MinBy(r => r.CompressionPriority))!;

        var updated = false;

        foreach (var r in index)
        {
            // The non-short-circuit |= makes every row get its update call, even after one has
            // reported a change.
            updated |= await localIndex.UpdateIndexAsync(r.Component, r.Arch, r.Hash, () => this.GetReleaseStanzasAsync(r));
        }

        // The lock is released before the vacuum step, which runs only when some index changed.
        localIndex.ReleaseExclusiveLock(true);

        if (updated)
        {
            this.LogDebug($"Index updated; cleaning up local database...");
            localIndex.Vacuum();
            this.LogDebug("Cleanup completed.");
        }
        else
        {
            this.LogDebug($"Index update check completed with no changes detected.");
        }
    }

    /// <summary>
    /// Parses each Release hash line into a row. "abc1 2048 main/binary-amd64/Packages.xz" gives
    /// hash bytes from "abc1", component "main", arch "amd64" and compression ".xz"; without an
    /// extension the compression is "". Lines for other files do not match and are skipped.
    /// </summary>
    private static IEnumerable<ReleaseIndexRow> ReleaseSHA256Lines(string hashes)
    {
        foreach (var line in hashes.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var match = ReleasePackageRegex().Match(line);
            if (match.Success)
            {
                yield return new ReleaseIndexRow(
                    Convert.FromHexString(match.Groups[1].ValueSpan),
                    match.Groups[2].Value,
                    match.Groups[3].Value,
                    match.Groups[4].Value
                );
            }
        }
    }

    private sealed record ReleaseIndexRow(byte[] Hash, string Component, string Arch, string Compression)
    {
        /// <summary>
        /// Lower values are preferred; -1 marks a compression this connector cannot read, and such
        /// rows are filtered out.
        /// </summary>
        public int CompressionPriority => this.Compression switch
        {
            ".xz" => 0,
            ".gz" => 1,
            null or "" => 2,
            _ => -1
        };
    }

    /// <summary>
    /// Downloads one Packages file and yields its stanzas. Automatic decompression is turned off
    /// because the stream is decompressed here, chosen by the row's extension.
    /// </summary>
    private async IAsyncEnumerable<ReadOnlyMemory<byte>> GetReleaseStanzasAsync(ReleaseIndexRow row)
    {
        var request = await this.CreateWebRequestAsync(this.ResolveUrl($"dists/{this.Distro}/{row.Component}/binary-{row.Arch}/Packages{row.Compression}"));
        request.AutomaticDecompression = DecompressionMethods.None;
        request.AllowReadStreamBuffering = true;

        using var response = await getResponseAsync().ConfigureAwait(false);
        if (response is null)
        {
            // A missing Packages file (HTTP 404) yields no stanzas rather than failing the whole
            // update.
            yield break;
        }

        using var responseStream = row.Compression switch
        {
            ".xz" => new XZStream(response.GetResponseStream()),
            ".gz" => new GZipStream(response.GetResponseStream(), CompressionMode.Decompress),
            _ => response.GetResponseStream()
        };

        foreach (var stanza in DebianControlHelper.GetStanzas(responseStream, 128 * 1024))
        {
            yield return stanza;
        }

        // Only a 404 response becomes null; every other web error propagates to the caller.
        async Task<WebResponse?> getResponseAsync()
        {
            try
            {
                return await request.GetResponseAsync().ConfigureAwait(false);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }
    }

    public async Task UpdateIndexAsync()
    {
        using var index = this.GetIndex();
        await this.UpdateIndexAsync(index).ConfigureAwait(false);
    }

    /// <summary>
    /// The returned index is owned by the caller, which must dispose it.
    /// </summary>
    private Debian2ConnectorIndex GetIndex() => CachedIndexFileMan.OpenIndexFile<Debian2Connector, Debian2ConnectorIndex>(this);

    /// <summary>
    /// Returns an index the caller must dispose. If the update throws, the index is disposed here
    /// before the exception is rethrown, so it does not stay open.
    /// </summary>
    private async Task<Debian2ConnectorIndex> GetAndUpdateIndexAsync()
    {
        // If a poll rate is configured, we skip UpdateIndexAsync() during normal connector operations.
        var index = this.GetIndex();
        if (this.Config.IndexPollRate > 0) return index;

        try
        {
            await this.UpdateIndexAsync(index).ConfigureAwait(false);
            return index;
        }
        catch
        {
            index.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Matches a hex hash, a size that is ignored, a single-segment component, the architecture
    /// after "binary-" and an optional extension after "Packages". A component containing "/" does
    /// not match, so such entries are never indexed.
    /// </summary>
    [GeneratedRegex(@"^\s*(?'1'[0-9a-fA-F]+)\s+\d+\s+(?'2'[^/]+)/binary-(?'3'[^/]+)/Packages(?'4'\.\S+)?\s*$", RegexOptions.ExplicitCapture | RegexOptions.Compiled)]
    private static partial Regex ReleasePackageRegex();

    async Task<IDebian2Package?> IConnector<IDebian2Package, Debian2Connector>.GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken)
    {
        // A package whose distro qualifier differs from this connector's distro is never found
        // here.
        if (this.Distro != purl.Qualifier["distro"])
        {
            return null;
        }

        using var index = await this.GetAndUpdateIndexAsync().ConfigureAwait(false);

        // An empty or missing component qualifier falls back to "main".
        var stanza = index.GetPackageFile(AH.CoalesceString(purl.Qualifier["component"], "main"), purl.Qualifier["arch"]!, purl.Name.Name, purl.Version);
        return stanza is null ? null : new RemotePackage(stanza, this);
    }

    async IAsyncEnumerable<IDebian2Package> IConnector<IDebian2Package, Debian2Connector>.GetPackagesAsync(PackageNameId name, string? version, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var index = await this.GetAndUpdateIndexAsync().ConfigureAwait(false);

        foreach (var stanza in index.GetPackage(name.Name))
        {
            // A null or empty version returns every version of the named package.
            if (!string.IsNullOrEmpty(version) && stanza.Version != version)
            {
                continue;
            }

            yield return new RemotePackage(stanza, this);
        }
    }

    async Task<Stream?> IConnector<IDebian2Package, Debian2Connector>.DownloadPackageAsync(IDebian2Package package, CancellationToken cancellationToken)
    {
        // Only packages created by this connector carry a remote file name; anything else yields
        // null.
        if (package is not RemotePackage rp || string.IsNullOrEmpty(rp.RemoteFileName))
        {
            return null;
        }

        var request = await this.CreateWebRequestAsync(this.ResolveUrl(rp.RemoteFileName)).ConfigureAwait(false);
        request.AutomaticDecompression = DecompressionMethods.None;
        // Read buffering is off so the package body streams to the caller, who owns the returned
        // stream.
        request.AllowReadStreamBuffering = false;

        var response = await request.GetResponseAsync();
        return response.GetResponseStream();
    }

    async IAsyncEnumerable<IDebian2Package> IConnector<IDebian2Package, Debian2Connector>.SearchPackagesAsync(string query, int? maxCount, int? skip, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var index = await this.GetAndUpdateIndexAsync().ConfigureAwait(false);

        // A blank query lists packages instead of searching; either way at most maxCount results
        // are requested.
        IEnumerable<IndexedDebianConnectorPackage> packages = string.IsNullOrWhiteSpace(query)
            ? index.ListPackages(maxCount) : index.SearchPackages(query, maxCount);
        foreach (var pkg in packages)
        {
            yield return new RemotePackage(pkg, this);
        }
    }

    /// <summary>
    /// A URL alone cannot supply the distro this connector needs, so this creation path always
    /// throws.
    /// </summary>
    static Debian2Connector IConnector<IDebian2Package, Debian2Connector>.Create(string url, FeedType feedType) => throw new NotSupportedException("Debian connector must specify a distro.");
    static Debian2Connector IConnector<IDebian2Package, Debian2Connector>.Create(TableTypes.Connectors data) => new Debian2Connector(data);
    async Task ILocalIndexFileConnector.UpdateIndexAsync(CancellationToken cancellationToken)
    {
        using var index = this.GetIndex();
        await this.UpdateIndexAsync(index).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses the stanza's control text once into a header dictionary; Size, SHA256, Summary and
    /// Description are all read from it.
    /// </summary>
    private sealed class RemotePackage : Connector<Debian2Version>.RemotePackage, IDebian2Package
    {
        private readonly Dictionary<string, string> header;

        public RemotePackage(IndexedDebianConnectorPackage p, Debian2Connector connector) : base(connector)
        {
            this.header = DebianControlHelper.Read(p.Control);

            this.Component = p.Component;
            this.Architecture = p.Arch;
            this.Distro = connector.Distro;
            this.RemoteFileName = p.Filename;
            this.Name = p.Name;
            this.Version = PackageVersion<Debian2Version>.Parse(p.Version);
        }

        public string Component { get; }
        public string Architecture { get; }
        public string Distro { get; }
        public string RemoteFileName { get; }
        public override string Name { get; }
        public override PackageVersion Version { get; }

        public override PackageVersionId PUrl => Debian2Feed.GetPUrl(this.Name, this.Version.ToNormalizedUniqueString(), this.Architecture, this.Distro, this.Component);

        /// <summary>
        /// Null when the Size field is missing or is not a valid integer.
        /// </summary>
        public long? Size => this.TryGetProperty("Size", out var value) && long.TryParse(value, out var size) ? size : null;
        /// <summary>
        /// Null when the SHA256 field is missing; a present value must be valid hex or
        /// Convert.FromHexString throws.
        /// </summary>
        public override byte[]? SHA256 => this.TryGetProperty("SHA256", out var value) ? Convert.FromHexString(value) : null;

        public override string? Summary => IDebian2Package.GetSummary(this.header);
        public override FormattedText? Description => IDebian2Package.GetDescription(this.header);
        /// <summary>
        /// Always null for packages from this connector.
        /// </summary>
        DateTime? IPackageMetadata.Published => null;

        public bool TryGetProperty(string name, [MaybeNullWhen(false)] out string? value) => this.header.TryGetValue(name, out value);
    }
}

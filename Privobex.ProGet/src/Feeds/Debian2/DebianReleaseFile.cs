/*
 * Builds a Debian Release file for one distro of a feed, plus a plain and a gzip Packages index
 * for each component and architecture pair. BuildAsync records the feed state number and each
 * matching connector's state. It then writes each index to a temporary stream, hashes it, gzips it
 * into a second temporary stream and hashes that too, and sorts the indexes. The Release text is
 * rendered on first request and kept as bytes. IsValidAsync checks the recorded states against the
 * live feed so a caller can tell when to rebuild, and Release disposes every index's stream and
 * lock.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using Privobex.ExecutionEngine.Executer;
using Privobex.IO;
using Privobex.Web;
using Microsoft.AspNetCore.WebUtilities;

namespace Privobex.ProGet.Feeds.Debian2;

public sealed class DebianReleaseFile
{
    private readonly int feedId;
    private readonly int feedStateNumber;
    /// <summary>
    /// Maps connector ID to the state bytes captured at build time, for connectors whose Distro
    /// matches this one; IsValidAsync compares the live states against these.
    /// </summary>
    private readonly SortedDictionary<int, byte[]> connectorStates = [];
    private readonly List<PackageIndex> indexes;
    /// <summary>
    /// Rendered once on first use; the default Lazy mode lets concurrent first callers share one
    /// array.
    /// </summary>
    private readonly Lazy<byte[]> releaseFile;
    private readonly Dictionary<string, string?>? additionalHeaders;

    /// <summary>
    /// Set when the object is constructed, so the Release Date header shows build time rather than
    /// the time of first rendering.
    /// </summary>
    public DateTime Generated { get; } = DateTime.UtcNow;

    private DebianReleaseFile(int feedId, string distro, int feedState, SortedDictionary<int, byte[]> connectorStates, List<PackageIndex> indexes, Dictionary<string, string?>? additionalHeaders)
    {
        this.Distro = distro;
        this.feedId = feedId;
        this.feedStateNumber = feedState;
        this.connectorStates = connectorStates;
        this.indexes = indexes;
        this.additionalHeaders = additionalHeaders;
        this.releaseFile = new(() =>
        {
            using var stream = new MemoryStream();
            this.WriteReleaseFile(stream);
            return stream.ToArray();
        });
    }

    public string Distro { get; }

    public bool IsEmpty => this.indexes.Count == 0;

    /// <summary>
    /// Each caller gets its own read-only stream and position over the shared cached bytes.
    /// </summary>
    public Stream OpenReleaseFile() => new MemoryStream(this.releaseFile.Value, false);
    public ReadOnlyMemory<byte> GetReleaseFile() => this.releaseFile.Value;
    public async ValueTask<bool> IsValidAsync(Debian2Feed feed)
    {
        // A null state number counts as 0, the same as in BuildAsync, so a feed that never had one
        // still validates.
        if ((feed.Data.FeedState_Number ?? 0) != this.feedStateNumber)
            return false;

        var matched = 0;
        foreach (var connector in feed.Connectors)
        {
            if (string.Equals(connector.Distro, this.Distro, StringComparison.OrdinalIgnoreCase))
            {
                // A matching connector with no recorded state was added after the build, so the
                // file is stale.
                if (!this.connectorStates.TryGetValue(connector.ConnectorId, out var storedState))
                    return false;

                matched++;

                var curState = await connector.GetStateAsync().ConfigureAwait(false);
                // Byte-by-byte comparison of the recorded state against the current state.
                if (!storedState.SequenceEqual(curState))
                    return false;
            }
        }

        // A connector removed after the build leaves a stored state with no match.
        return matched == this.connectorStates.Count;
    }

    /// <summary>
    /// Linear, case-insensitive search; because the list is sorted and each pair is built once, the
    /// first hit is the only one.
    /// </summary>
    public bool TryGetPackageIndex(string component, string architecture, [MaybeNullWhen(false)] out PackageIndex index)
    {
        foreach (var i in this.indexes)
        {
            if (string.Equals(i.Component, component, StringComparison.OrdinalIgnoreCase)
                && string.Equals(i.Architecture, architecture, StringComparison.OrdinalIgnoreCase))
            {
                index = i;
                return true;
            }
        }

        index = null;
        return false;
    }

    public static async Task<DebianReleaseFile> BuildAsync(Debian2Feed feed, string distro)
    {
        var items = new List<PackageIndex>();
        var feedState = feed.Data.FeedState_Number ?? 0;

        var connectorStates = new SortedDictionary<int, byte[]>();
        foreach (var connector in feed.Connectors)
        {
            if (string.Equals(connector.Distro, distro, StringComparison.OrdinalIgnoreCase))
                connectorStates[connector.ConnectorId] = await connector.GetStateAsync().ConfigureAwait(false);
        }

        foreach (var (component, arch) in feed.GetComponentsAndArchitectures(distro))
        {
            // On success this stream is handed to the PackageIndex, which owns it until Release;
            // it is disposed here only on failure.
            var gzipStorage = new TemporaryStream();

            try
            {
                using (var tempUncompressed = new TemporaryStream())
                {
                    await feed.WritePackageIndexAsync(tempUncompressed, distro, component, arch).ConfigureAwait(false);
                    // ComputeHashes rewinds the stream itself, so the writer's final position does
                    // not matter.
                    var uncompressedHash = ComputeHashes(tempUncompressed);

                    // Disposing the GZipStream writes the gzip trailer while leaveOpen keeps
                    // gzipStorage usable; the hash must come after this block or the trailer would
                    // be missing.
                    using (var gzip = new GZipStream(gzipStorage, CompressionLevel.Optimal, leaveOpen: true))
                    {
                        // Hashing read the stream to its end, so it is rewound before copying.
                        tempUncompressed.Position = 0;
                        tempUncompressed.CopyTo(gzip);
                    }

                    var gzipHash = ComputeHashes(gzipStorage);

                    items.Add(new(component, arch, gzipHash, uncompressedHash, gzipStorage));
                }
            }
            catch
            {
                gzipStorage.Dispose();
                throw;
            }
        }

        // Sorting gives a stable line order in the hash sections; for example (main, amd64),
        // (contrib, i386), (main, arm64) become contrib/i386, main/amd64, main/arm64.
        items.Sort((a, b) =>
        {
            var cc = string.Compare(a.Component, b.Component, StringComparison.OrdinalIgnoreCase);
            return cc == 0 ? string.Compare(a.Architecture, b.Architecture, StringComparison.OrdinalIgnoreCase) : cc;
        });

        return new DebianReleaseFile(feed.FeedId, distro, feedState, connectorStates, items, feed.FeedConfig.AdditionalHeaders);
    }

    internal void Release()
    {
        foreach (var index in this.indexes)
            index.Release();
    }

    private void WriteReleaseFile(Stream output)
    {
        // The Release format uses "\n" line ends, whatever the platform default.
        using (var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, leaveOpen: true) { NewLine = "\n" })
        {
            writer.WriteLine("Suite: " + this.Distro);
            writer.WriteLine("Codename: " + this.Distro);
            // Renders day name, comma, two-digit day, month abbreviation, year, 24-hour time and a
            // literal UTC, with invariant culture so the names are English.
            writer.WriteLine(FormattableString.Invariant($"Date: {this.Generated:ddd', 'dd' 'MMM' 'yyyy' 'HH':'mm':'ss' UTC'}"));

            // Headers are written verbatim, so a null value produces "Key: ".
            if (this.additionalHeaders?.Count > 0)
            {
                foreach (var pair in this.additionalHeaders)
                    writer.WriteLine($"{pair.Key}: {pair.Value}");
            }

            // Distinct keeps the first spelling seen, in the sorted index order.
            writer.WriteLine("Architectures: " + string.Join(' ', this.indexes
                .Select(i => i.Architecture)
                .Distinct(StringComparer.OrdinalIgnoreCase)));
            writer.WriteLine("Components: " + string.Join(' ', this.indexes
                .Select(i => i.Component)
                .Distinct(StringComparer.OrdinalIgnoreCase)));

            // The description is read from FeedCache when the text is first rendered, not at build
            // time; line endings become spaces so the field stays on one line.
            var feedDescription = FeedCache.GetFeed(this.feedId)?.Feed_Description;
            if (!string.IsNullOrWhiteSpace(feedDescription))
                writer.WriteLine("Description: " + feedDescription.ReplaceLineEndings(" "));

            WriteHashes("MD5Sum:", i => i.MD5);
            WriteHashes("SHA1:", i => i.SHA1);
            WriteHashes("SHA256:", i => i.SHA256);
            WriteHashes("SHA512:", i => i.SHA512);

            // Each section lists two lines per index, a lowercase hex digest, the byte length
            // right-aligned to 16 characters and a path relative to the distro.
            void WriteHashes(string name, Func<IndexHashData, byte[]> getHash)
            {
                writer.WriteLine(name);

                foreach (var index in this.indexes)
                {
                    writer.WriteLine($" {Convert.ToHexString(getHash(index.Uncompressed)).ToLowerInvariant()} {index.Uncompressed.Length,16} {index.Component}/binary-{index.Architecture}/Packages");
                    writer.WriteLine($" {Convert.ToHexString(getHash(index.GZip)).ToLowerInvariant()} {index.GZip.Length,16} {index.Component}/binary-{index.Architecture}/Packages.gz");
                }
            }
        }
    }

    /// <summary>
    /// All four digests come from one pass over the stream, and Length is the stream's total size.
    /// </summary>
    private static IndexHashData ComputeHashes(Stream stream)
    {
        using var md5 = HashFactory.GetMD5();
        using var sha1 = HashFactory.GetSHA1();
        using var sha256 = HashFactory.GetSHA256();
        using var sha512 = HashFactory.GetSHA512();

        stream.Position = 0;
        MultiHasher.ComputeHashes(stream, [md5, sha1, sha256, sha512]);
        return new IndexHashData(md5.Hash!, sha1.Hash!, sha256.Hash!, sha512.Hash!, stream.Length);
    }

    /// <summary>
    /// Holds one built index and its gzip bytes, shared by concurrent readers until Release.
    /// </summary>
    public sealed class PackageIndex
    {
        private readonly TemporaryStream stream;
        private readonly SemaphoreSlim syncLock = new(1, 1);

        public PackageIndex(string component, string arch, IndexHashData gzip, IndexHashData uncompressed, TemporaryStream stream)
        {
            this.Component = component;
            this.Architecture = arch;
            this.GZip = gzip;
            this.Uncompressed = uncompressed;
            this.stream = stream;
        }

        public string Component { get; }
        public string Architecture { get; }

        public IndexHashData GZip { get; }
        public IndexHashData Uncompressed { get; }

        public async Task WriteAsync(Stream output, CancellationToken cancellationToken)
        {
            var buffer = ArrayPool<byte>.Shared.Rent(81920);
            try
            {
                var pos = 0L;
                // The offset is kept per call, so several WriteAsync calls on one index each
                // stream from their own position until a read returns 0.
                while (await this.ReadChunkAsync(buffer, pos, cancellationToken).ConfigureAwait(false) is > 0 and var length)
                {
                    await output.WriteAsync(buffer.AsMemory(0, length), cancellationToken).ConfigureAwait(false);
                    pos += length;
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        internal void Release()
        {
            this.stream.Dispose();
            this.syncLock.Dispose();
        }

        private async ValueTask<int> ReadChunkAsync(Memory<byte> buffer, long pos, CancellationToken cancellationToken)
        {
            // The stream's position is shared, so the seek and read must happen together under the
            // lock; otherwise two readers could interleave and read from each other's offsets.
            await this.syncLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                this.stream.Position = pos;
                return await this.stream.ReadAsync(buffer, cancellationToken);
            }
            finally
            {
                this.syncLock.Release();
            }
        }
    }

    public sealed record IndexHashData(byte[] MD5, byte[] SHA1, byte[] SHA256, byte[] SHA512, long Length);
}

/*
 * Parses the leading part of an RPM package into a manifest, and converts it to and from a compact
 * stored form. Load checks the lead, reads the signature header, aligns to an 8-byte boundary,
 * then reads the metadata header. The two RpmHeaderReader instances it builds back every property.
 * Each property access reads its tag again rather than using a cached value. On ingest, the bytes
 * from the stream start through HeaderEnd are Brotli-compressed behind a prefix and a 4-byte
 * length. When a stored row is read back, either that form or a plain deflate stream is
 * decompressed and passed to Load again.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO.Compression;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Rpm.Metadata;

public sealed class RpmHeader : IPackageManifest<RpmHeader>
{
    private readonly RpmHeaderReader signatureHeader;
    private readonly RpmHeaderReader metadataHeader;
    /// <summary>
    /// When true, Arch reports "src" regardless of the stored architecture tag; callers set it from
    /// the package URL's arch qualifier or from the file name.
    /// </summary>
    private readonly bool sourcePackage;

    private RpmHeader(RpmHeaderReader signatureHeader, RpmHeaderReader metadataHeader, long headerStart, long headerEnd, bool sourcePackage)
    {
        this.signatureHeader = signatureHeader;
        this.metadataHeader = metadataHeader;
        this.HeaderStart = headerStart;
        this.HeaderEnd = headerEnd;
        this.sourcePackage = sourcePackage;
    }

    public string? Name => this.metadataHeader.ReadString(1000);
    public string? Version => this.metadataHeader.ReadString(1001);
    public string? Release => this.metadataHeader.ReadString(1002);
    public string? Arch => this.sourcePackage ? "src" : this.metadataHeader.ReadString(1022);
    /// <summary>
    /// A missing or Null-typed epoch tag yields 0 rather than null.
    /// </summary>
    public int Epoch => this.metadataHeader.ReadInt32(1003) ?? 0;
    public string? Summary => this.metadataHeader.ReadString(1004);
    public string? Description => this.metadataHeader.ReadString(1005);
    public string? License => this.metadataHeader.ReadString(1014);
    public string? Url => this.metadataHeader.ReadString(1020);
    public string? Packager => this.metadataHeader.ReadString(1015);

    public long? InstalledSize => this.metadataHeader.ReadInt64(1009);
    public long? ArchiveSize => this.metadataHeader.ReadInt64(1046);
    /// <summary>
    /// HeaderStart is the absolute stream offset of the metadata header after 8-byte alignment.
    /// HeaderEnd is the offset just past its data store, so bytes 0 to HeaderEnd cover the lead,
    /// signature and metadata but no payload.
    /// </summary>
    public long HeaderStart { get; }
    public long HeaderEnd { get; }
    public DateTime? BuildTime
    {
        get
        {
            var value = this.metadataHeader.ReadInt64(1006);
            // The tag holds seconds counted from the Unix epoch, so a stored value of 86400 yields
            // exactly one day after the epoch.
            return value == null ? null : new DateTime(1970, 1, 1) + TimeSpan.FromTicks(value.Value * TimeSpan.TicksPerSecond);
        }
    }
    public string? Vendor => this.metadataHeader.ReadString(1011);
    public string? Group => this.metadataHeader.ReadString(1016);
    public string? BuildHost => this.metadataHeader.ReadString(1007);
    public string? SourceRpm => this.metadataHeader.ReadString(1044);
    public string? ModularityLabel => this.metadataHeader.ReadString(5096);
    public string? Compressor => this.metadataHeader.ReadString(1125);


    public IEnumerable<RpmItemInfo> Provides => EnumerateItems(1047, 1112, 1113);
    public IEnumerable<RpmItemInfo> Requires
    {
        get
        {
            var providesNames = new HashSet<string>(this.metadataHeader.ReadStringArray(1047) ?? []);
            // The provides set is built once when the getter runs, but the requires entries are
            // read and filtered only when the result is enumerated.
            return EnumerateItems(1049, 1048, 1050).Where(item =>
            {
                // never include rpmlib dependencies. these are special dependencies that rpm itself
                // handles when packages are installed.
                if (item.Name.StartsWith("rpmlib("))
                    return false;

                // check if an item provides the same thing it requires. this usually happens if a package
                // provides a feature but doesn't really require anything. if we don't check for this, we'll
                // cause forever feedback loops where we try to load newly-discovered dependencies later on
                if (providesNames.Contains(item.Name))
                    return false;

                return true;
            });
        }
    }
    public IEnumerable<RpmItemInfo> Obsoletes => EnumerateItems(1090, 1114, 1115);
    public IEnumerable<RpmItemInfo> Conflicts => EnumerateItems(1054, 1053, 1055);
    public IEnumerable<RpmFileInfo> Files
    {
        get
        {
            var dirNames = this.metadataHeader.ReadStringArray(1118); // DIRNAMES
            var dirIndexes = this.metadataHeader.ReadUInt32Array(1116); // DIRINDEXES
            var baseNames = this.metadataHeader.ReadStringArray(1117); // BASENAMES
            var sizes = this.metadataHeader.ReadUInt32Array(1028); // FILESIZES
            var modes = this.metadataHeader.ReadUInt32Array(1030); // FILEMODES

            // dirNames may be absent, which leaves each file's directory null; without any of the
            // other four arrays no files are listed.
            if (dirIndexes == null || baseNames == null || sizes == null || modes == null)
                yield break;

            // The arrays are parallel and driven by baseNames: entry i pairs baseNames[i] with
            // dirNames[dirIndexes[i]]. For example, dirNames ["/usr/bin/","/etc/"], dirIndexes [1]
            // and baseNames ["a.conf"] give directory "/etc/" for "a.conf".
            for (int i = 0; i < baseNames.Length; i++)
                yield return new RpmFileInfo(baseNames[i], dirNames?[dirIndexes[i]], sizes[i], modes[i]);
        }
    }
    /// <summary>
    /// Keeps only files whose full name falls under the fixed system paths checked by
    /// IsFileIncludedInPrimary.
    /// </summary>
    public IEnumerable<RpmFileInfo> IncludedFiles => this.Files.Where(f => IsFileIncludedInPrimary(f.FullName));
    public IEnumerable<RpmChangeLogEntry> ChangeLog
    {
        get
        {
            var names = this.metadataHeader.ReadStringArray(1081); // CHANGELOGNAME
            var times = this.metadataHeader.ReadUInt32Array(1080); // CHANGELOGTIME
            var texts = this.metadataHeader.ReadStringArray(1082); // CHANGELOGTEXT

            if (names == null || times == null || texts == null)
                yield break;

            var baseDate = new DateTime(1970, 1, 1);
            // The entry count follows names, with times and texts read at the same index. Each
            // time is seconds since the Unix epoch; the cast to long keeps the multiplication by
            // TicksPerSecond in 64 bits.
            for (int i = 0; i < names.Length; i++)
            {
                yield return new RpmChangeLogEntry(names[i], baseDate + TimeSpan.FromTicks((long)times[i] * TimeSpan.TicksPerSecond), texts[i]);
            }
        }
    }

    /// <summary>
    /// Builds the identifier from the name, a version string combining version, release and epoch,
    /// and an escaped arch qualifier. Version and Arch are assumed non-null. The epoch's bit
    /// pattern is reinterpreted as uint, so a negative epoch wraps rather than throwing.
    /// </summary>
    public PackageVersionId PUrl => new(
        new PackageNameId(FeedType.Rpm, this.Name, null, null),
        new FullRpmVersion(this.Version!, this.Release, unchecked((uint)this.Epoch)).ToUniqueString(),
        "arch=" + Uri.EscapeDataString(this.Arch!),
        null
    );

    /// <summary>
    /// Always reports no declaration; the raw license text is exposed only through License.
    /// </summary>
    public PackageLicenseDeclaration LicenseDeclaration => new PackageLicenseDeclaration.None();

    /// <summary>
    /// Zips three parallel header arrays into items, with names driving the count. A missing or
    /// shorter flags or versions array gives a null flag or version at the unmatched positions. For
    /// example, 3 names with 2 flags leave the third item's flag null.
    /// </summary>
    private IEnumerable<RpmItemInfo> EnumerateItems(uint namesTag, uint flagsTag, uint versionsTag)
    {
        var names = this.metadataHeader.ReadStringArray(namesTag);
        if (names == null || names.Length <= 0)
            yield break;

        var flags = this.metadataHeader.ReadUInt32Array(flagsTag);
        var versions = this.metadataHeader.ReadStringArray(versionsTag);

        for (int i = 0; i < names.Length; i++)
        {
            uint? flag = null;
            string? version = null;

            if (flags != null && i < flags.Length)
                flag = flags[i];

            if (versions != null && i < versions.Length)
                version = versions[i];

            yield return new RpmItemInfo(names[i], flag, version);
        }
    }

    /// <summary>
    /// Returns null only when the lead magic does not match; a malformed signature or metadata
    /// header throws from RpmHeaderReader.Open instead. The stream must be positioned at the
    /// package start.
    /// </summary>
    public static RpmHeader? Load(Stream stream, bool sourcePackage)
    {
        var reader = new BigEndianBinaryReader(stream, true);
        var lead = Lead.Read(reader);
        if (lead == null)
            return null;

        var signatures = RpmHeaderReader.Open(reader);

        // The metadata header begins on an 8-byte boundary after the signature store. For example,
        // position 1234 has remainder 2, so 6 bytes are skipped to reach 1240, while a position of
        // 1240 is left as is.
        long headerStart = stream.Position;
        if (headerStart % 8 != 0)
            headerStart += 8 - headerStart % 8;

        stream.Position = headerStart;

        var metadata = RpmHeaderReader.Open(reader);
        // The stream position after the metadata store has been read becomes HeaderEnd.
        return new RpmHeader(signatures, metadata, headerStart, stream.Position, sourcePackage);
    }

    public IEnumerable<KeyValuePair<uint, object?>> ReadAllValues() => this.metadataHeader.ReadAllValues();

    /// <summary>
    /// Only absolute paths under these five prefixes pass. For example, "/usr/bin/tool" is kept,
    /// but "/usr/lib/libx.so" and "usr/bin/tool" are not. The ordinal comparison makes the match
    /// case-sensitive.
    /// </summary>
    private static bool IsFileIncludedInPrimary(string fileName)
    {
        if (string.IsNullOrEmpty(fileName) || fileName[0] != '/')
            return false;

        return fileName.StartsWith("/etc/", StringComparison.Ordinal)
            || fileName.StartsWith("/bin/", StringComparison.Ordinal)
            || fileName.StartsWith("/sbin/", StringComparison.Ordinal)
            || fileName.StartsWith("/usr/bin/", StringComparison.Ordinal)
            || fileName.StartsWith("/usr/sbin/", StringComparison.Ordinal);
    }

    static (RpmHeader, byte[]) IPackageManifest<RpmHeader>.ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata installMetadata)
    {
        // The package URL's arch qualifier takes precedence over the file-name suffix; with
        // neither available, the package is treated as binary.
        var sourcePackage = false;
        if (installMetadata.PUrl is not null)
            sourcePackage = installMetadata.PUrl.Qualifier["arch"] == "src";
        else if (installMetadata.FileName is not null)
            sourcePackage = installMetadata.FileName.EndsWith(".src.rpm");

        var manifest = RpmHeader.Load(packageStream, sourcePackage) ?? throw new InvalidPackageException("Package does not have a valid rpm header.");

        // Rewinds so the stored blob starts at the lead. This relies on Load having started at
        // offset 0, because HeaderEnd is an absolute position that is used here as a byte count.
        packageStream.Position = 0;
        var compressed = CompressHeader(packageStream, unchecked((int)manifest.HeaderEnd));
        return (manifest, compressed);
    }

    static RpmHeader IPackageManifest<RpmHeader>.ReadMetadataFromDataRow(IFeedPackageVersionTable row)
    {
        // Here, source status comes only from the arch qualifier stored with the row.
        var q = new PUrlQualifier(row.Qualifier_Text);
        var sourcePackage = q["arch"] == "src";

        var headerBytes = row.Manifest_Bytes;

        // Two stored layouts are accepted. One is the prefix, a 4-byte little-endian uncompressed
        // length and Brotli data, as written by CompressHeader. Anything else is treated as a raw
        // deflate stream.
        if (headerBytes.AsSpan().StartsWith(RpmFeed.BrotliPrefix))
        {
            var packedSize = BinaryPrimitives.ReadInt32LittleEndian(headerBytes.AsSpan(RpmFeed.BrotliPrefix.Length));
            // A zero or negative length is rejected before a buffer of that size is rented.
            if (packedSize <= 0)
                throw new InvalidDataException("Corrupt metadata header.");

            var buffer = ArrayPool<byte>.Shared.Rent(packedSize);
            try
            {
                // A rented buffer can be larger than requested, so success also requires the
                // decoded size to equal the stored length exactly.
                if (!BrotliDecoder.TryDecompress(headerBytes.AsSpan(RpmFeed.BrotliPrefix.Length + 4), buffer, out var written) || written != packedSize)
                    throw new InvalidDataException("Could not decompress metadata header.");

                // Load must finish inside the try, because this stream wraps the pooled buffer
                // that the finally block returns to the pool.
                using var stream = new Privobex.IO.ReadOnlyMemoryStream(buffer.AsMemory(0, written));
                return Load(stream, sourcePackage) ?? throw new InvalidDataException("Package does not have a valid rpm header.");
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        // This fallback handles blobs without the Brotli prefix: the whole blob is inflated into
        // memory before it is parsed.
        using var deflate = new DeflateStream(new MemoryStream(headerBytes, false), CompressionMode.Decompress);
        using var decompressed = new MemoryStream();
        deflate.CopyTo(decompressed);
        decompressed.Position = 0;

        return Load(decompressed, sourcePackage) ?? throw new InvalidDataException("Package does not have a valid rpm header.");
    }

    /// <summary>
    /// No named properties are exposed, so callers always get false and a null value.
    /// </summary>
    public bool TryGetProperty(string name, out object? value)
    {
        value = null;
        return false;
    }

    /// <summary>
    /// Reads exactly length bytes from the current position and returns the prefix, then the length
    /// as a 4-byte little-endian int, then the Brotli output. For example, a 5000-byte header gives
    /// the prefix, 5000, then the compressed bytes. The output buffer is sized with
    /// GetMaxCompressedLength plus the prefix and length fields.
    /// </summary>
    private static byte[] CompressHeader(Stream source, int length)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(length);
        var bufferOut = ArrayPool<byte>.Shared.Rent(BrotliEncoder.GetMaxCompressedLength(length) + RpmFeed.BrotliPrefix.Length + 4);

        try
        {
            var data = buffer[..length];
            // ReadExactly throws if the stream ends before length bytes are available.
            source.ReadExactly(data);

            RpmFeed.BrotliPrefix.CopyTo(bufferOut);
            BinaryPrimitives.WriteInt32LittleEndian(bufferOut.AsSpan(RpmFeed.BrotliPrefix.Length), length);

            if (!BrotliEncoder.TryCompress(data, bufferOut.AsSpan(RpmFeed.BrotliPrefix.Length + 4), out var written))
                throw new InvalidOperationException("Metadata compression error.");

            // Only the used part of the pooled output is copied into a new array, since both
            // rented arrays go back to the pool in finally.
            return bufferOut.AsSpan(0, written + RpmFeed.BrotliPrefix.Length + 4).ToArray();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(bufferOut);
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Fixed-size lead that precedes the signature header. Counting the four magic bytes, the reads
    /// here consume 96 bytes, which leaves the stream positioned at the signature header.
    /// </summary>
    private sealed class Lead
    {
        private Lead(BigEndianBinaryReader reader)
        {
            this.Major = reader.ReadByte();
            this.Minor = reader.ReadByte();
            this.Type = reader.ReadUInt16();
            this.Arch = reader.ReadUInt16();
            var nameBytes = reader.ReadBytes(66);
            int nameLength = nameBytes.Length;
            // The name field is a 66-byte zero-padded area: the string ends at the first zero
            // byte, or spans all 66 bytes if none occurs.
            for (int i = 0; i < nameBytes.Length; i++)
            {
                if (nameBytes[i] == 0)
                {
                    nameLength = i;
                    break;
                }
            }

            this.Name = System.Text.Encoding.UTF8.GetString(nameBytes, 0, nameLength);
            this.OS = reader.ReadUInt16();
            this.SignatureType = reader.ReadUInt16();
            _ = reader.ReadUInt64(); // reserved
            _ = reader.ReadUInt64(); // reserved
        }

        /// <summary>
        /// Checks the four magic bytes one at a time and returns null at the first mismatch,
        /// leaving the stream just past the bytes consumed so far. The remaining lead fields are
        /// read only after all four match.
        /// </summary>
        public static Lead? Read(BigEndianBinaryReader reader)
        {
            byte b = reader.ReadByte();
            if (b != 0xED)
                return null;

            b = reader.ReadByte();
            if (b != 0xAB)
                return null;

            b = reader.ReadByte();
            if (b != 0xEE)
                return null;

            b = reader.ReadByte();
            if (b != 0xDB)
                return null;

            return new Lead(reader);
        }

        public byte Major { get; }
        public byte Minor { get; }
        public ushort Type { get; }
        public ushort Arch { get; }
        public string Name { get; }
        public ushort OS { get; }
        public ushort SignatureType { get; }
    }
}

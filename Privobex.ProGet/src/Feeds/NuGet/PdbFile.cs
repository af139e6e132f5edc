using System.Buffers.Binary;
using System.Reflection.Metadata;
using System.Text;

namespace Privobex.ProGet.Feeds.NuGet;

/// <summary>
/// A symbol file read for the names of the source files it was built from: a portable PDB
/// (metadata "BSJB") or a Windows PDB (MSF container).
/// </summary>
public sealed class PdbFile : IDisposable
{
    private static ReadOnlySpan<byte> MsfMagic => "Microsoft C/C++ MSF 7.00\r\n\u001ADS\0\0\0"u8;

    private readonly byte[] data;
    private readonly MetadataReaderProvider? portableProvider;

    private PdbFile(byte[] data)
    {
        this.data = data;
        if (data.AsSpan().StartsWith("BSJB"u8))
            this.portableProvider = MetadataReaderProvider.FromPortablePdbImage(System.Collections.Immutable.ImmutableArray.Create(data));
        else if (!data.AsSpan().StartsWith(MsfMagic))
            throw new InvalidDataException("The file is not a PDB.");
    }

    public bool IsPortable => this.portableProvider != null;

    /// <summary>
    /// Reads the whole stream from its current position; the stream is left open.
    /// </summary>
    public static PdbFile Open(Stream stream)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return new PdbFile(buffer.ToArray());
    }

    /// <summary>
    /// The source file paths as the compiler recorded them, each once.
    /// </summary>
    public IEnumerable<string> GetSourceFileNames()
    {
        if (this.portableProvider != null)
        {
            var reader = this.portableProvider.GetMetadataReader();
            return reader.Documents
                .Select(d => reader.GetString(reader.GetDocument(d).Name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        return ReadDbiSourceFileNames(this.data);
    }

    public void Dispose() => this.portableProvider?.Dispose();

    /// <summary>
    /// Returns the contents of stream <paramref name="index"/> of an MSF file, or null when the
    /// file has no such stream. The superblock gives the block size and the block holding the list
    /// of directory blocks; the directory holds the stream count, each stream's size (-1 for an
    /// unused stream), then each stream's block numbers in order.
    /// </summary>
    internal static byte[]? ReadMsfStream(ReadOnlySpan<byte> data, int index)
    {
        var blockSize = BinaryPrimitives.ReadInt32LittleEndian(data[32..]);
        var directorySize = BinaryPrimitives.ReadInt32LittleEndian(data[44..]);
        var blockMapBlock = BinaryPrimitives.ReadInt32LittleEndian(data[52..]);
        if (blockSize <= 0 || directorySize <= 0)
            return null;

        var directoryBlockCount = (directorySize + blockSize - 1) / blockSize;
        var directory = new byte[directoryBlockCount * blockSize];
        for (int i = 0; i < directoryBlockCount; i++)
        {
            var block = BinaryPrimitives.ReadInt32LittleEndian(data[(blockMapBlock * blockSize + i * 4)..]);
            data.Slice(block * blockSize, blockSize).CopyTo(directory.AsSpan(i * blockSize));
        }

        var streamCount = BinaryPrimitives.ReadInt32LittleEndian(directory);
        if (index >= streamCount)
            return null;

        int blockCount(int size) => size > 0 ? (size + blockSize - 1) / blockSize : 0;

        var blockListOffset = 4 + streamCount * 4;
        for (int i = 0; i < index; i++)
            blockListOffset += blockCount(BinaryPrimitives.ReadInt32LittleEndian(directory.AsSpan(4 + i * 4))) * 4;

        var streamSize = Math.Max(BinaryPrimitives.ReadInt32LittleEndian(directory.AsSpan(4 + index * 4)), 0);
        var stream = new byte[streamSize];
        for (int i = 0; i < blockCount(streamSize); i++)
        {
            var block = BinaryPrimitives.ReadInt32LittleEndian(directory.AsSpan(blockListOffset + i * 4));
            var length = Math.Min(blockSize, streamSize - i * blockSize);
            data.Slice(block * blockSize, length).CopyTo(stream.AsSpan(i * blockSize));
        }

        return stream;
    }

    /// <summary>
    /// The DBI stream (stream 3) starts with a 64-byte header whose sizes locate its substreams:
    /// module info, section contributions, section map, then the file info substream. File info
    /// holds the module count, a (16-bit, unreliable) file count, each module's first file index
    /// and file count, one name offset per file, then the null-terminated names.
    /// </summary>
    private static List<string> ReadDbiSourceFileNames(byte[] data)
    {
        var dbi = ReadMsfStream(data, 3);
        if (dbi == null || dbi.Length < 64)
            return [];

        var fileInfoOffset = 64
            + BinaryPrimitives.ReadInt32LittleEndian(dbi.AsSpan(24))
            + BinaryPrimitives.ReadInt32LittleEndian(dbi.AsSpan(28))
            + BinaryPrimitives.ReadInt32LittleEndian(dbi.AsSpan(32));
        var fileInfoSize = BinaryPrimitives.ReadInt32LittleEndian(dbi.AsSpan(36));
        var fileInfo = dbi.AsSpan(fileInfoOffset, fileInfoSize);

        var moduleCount = BinaryPrimitives.ReadUInt16LittleEndian(fileInfo);
        var fileCount = 0;
        for (int i = 0; i < moduleCount; i++)
            fileCount += BinaryPrimitives.ReadUInt16LittleEndian(fileInfo[(4 + moduleCount * 2 + i * 2)..]);

        var offsetsStart = 4 + moduleCount * 4;
        var names = fileInfo[(offsetsStart + fileCount * 4)..];
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < fileCount; i++)
        {
            var name = names[BinaryPrimitives.ReadInt32LittleEndian(fileInfo[(offsetsStart + i * 4)..])..];
            var end = name.IndexOf((byte)0);
            result.Add(Encoding.UTF8.GetString(end >= 0 ? name[..end] : name));
        }

        return [.. result];
    }
}

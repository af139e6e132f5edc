/*
 * Reads an RPM Packages database stored in Berkeley DB hash format and yields each package header
 * blob as a block of bytes. The metadata page at offset 0 sets the byte order, the page size and
 * the last page number. Every page is then scanned: hash pages list key/data offsets, each data
 * item may name an overflow-page chain, and that chain's payloads are joined in a MemoryStream.
 * Local functions share the captured stream, page size and byte-order flag, and each one seeks or
 * reads from the current position, so the order of calls decides where every read lands.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Privobex.ProGet.Feeds.Docker.BlobScanner;

/// <summary>
/// Scans RPM PackageSet indexes which use Berkeley DB formatting.
/// </summary>
internal sealed class RpmBdbScanner : RpmScanner
{
    /// <summary>
    /// Page type codes, compared with byte 25 of a page header or byte 0 of an off-page record.
    /// </summary>
    private const byte PageTypeHashoffIndex = 3;
    private const byte PageTypeOverflow = 7;
    private const byte PageTypeMeta = 8;
    private const byte PageTypeHash = 13;

    public override string IndexTypeDisplayName => "RPM (bdb)";

    public override bool IsMaybePackageIndexFile(string name)
    {
        // Only the path ending is checked, so any directory holding a file named Packages matches.
        return name.EndsWith("/Packages");
    }

    protected override IEnumerable<ReadOnlyMemory<byte>> ReadRpmIndexes(Stream source)
    {
        // 512 bytes is the smallest accepted page size, so this buffer holds at least the metadata
        // page's header.
        byte[] pageHeader = new byte[512];

        ReadBlock(source, pageHeader);

        // The magic is read as little-endian; seeing it byte-swapped means the file is big-endian,
        // and ReadUInt32/ReadUInt16 use this flag for every later field.
        bool bigEndian = BinaryPrimitives.ReadUInt32LittleEndian(pageHeader.AsSpan(12)) switch
        {
            0x00061561 => false,
            0x61150600 => true,
            _ => throw new InvalidDataException(),
        };

        // verify this is a hash package
        if (pageHeader[24] != 0x00 || pageHeader[25] != PageTypeMeta)
            throw new InvalidDataException();

        // Page size turns page numbers into byte offsets; anything not a power of two of at least
        // 512 is rejected.
        uint pageSize = ReadUInt32(pageHeader.AsSpan(20, 4));
        if (!BitOperations.IsPow2(pageSize) || pageSize < 512)
            throw new InvalidDataException();

        uint lastPageNumber = ReadUInt32(pageHeader.AsSpan(32, 4));

        // The range is inclusive; page 0 is the metadata page and is skipped by its type.
        for (uint pageNumber = 0; pageNumber <= lastPageNumber; pageNumber++)
        {
            HashPageHeader header = ReadHashPageHeader(pageNumber);

            if (header.Type != PageTypeHash)
            {
                // not a hash page, skip it
                continue;
            }
            else if (header.Entries % 2 != 0)
            {
                throw new InvalidDataException("Odd number of entries in page.");
            }

            // each element is made up of two HashEntry segments which is the Key and Data
            // pairs of data/key internally are sequential, but only the Data fields are "real"
            uint numberOfEntries = header.Entries / 2u;

            // Offsets are gathered first because the loop below seeks away from the index.
            List<ushort> dataOffsets = new List<ushort>();

            // The stream sits just past the 26-byte page header, where the 2-byte item offsets
            // begin; each 4-byte read takes one key and one data offset, so 10 entries give 5
            // reads.
            for (uint i = 0; i < numberOfEntries; i++)
            {
                HashEntry keyEntry = ReadHashEntry(source);
                dataOffsets.Add(keyEntry.Data);
            }

            foreach (ushort dataOffset in dataOffsets)
            {
                // Offsets are relative to the page start: page 3 with page size 4096 and offset
                // 4000 seeks to 16288.
                source.Position = (pageNumber * pageSize) + dataOffset;

                HashOffpageHeader dataEntry = ReadHashOffpageHeader(source);
                if (dataEntry.Type != PageTypeHashoffIndex)
                {
                    // not an offpage header index, skip it
                    continue;
                }

                // One page-sized buffer is reused for every fragment and is returned in finally,
                // even if enumeration stops after a yield.
                byte[] rentedBuffer = ArrayPool<byte>.Shared.Rent((int)pageSize);

                try
                {
                    using MemoryStream model = new MemoryStream();

                    HashSet<uint> visitedPages = new HashSet<uint>();

                    uint fragmentPageNumber = dataEntry.PageNumber;
                    while (fragmentPageNumber != 0)
                    {
                        // The bounds check and visited set stop chains that loop or point past the
                        // last page.
                        if (fragmentPageNumber > lastPageNumber || !visitedPages.Add(fragmentPageNumber))
                            throw new InvalidDataException("Invalid overflow page chain.");

                        var fragmentHeader = ReadHashPageHeader(fragmentPageNumber);
                        // Reading the header first leaves the stream just past it, at the start of
                        // the overflow payload.
                        fragmentPageNumber = fragmentHeader.NextPageNumber;

                        if (fragmentHeader.Type == PageTypeOverflow)
                        {
                            // note the next pages are what change how much we should read
                            // this doesn't always occur in order, but we just dump everything into the memory
                            // stream anyway
                            Span<byte> fragment = rentedBuffer.AsSpan(0, (int)(fragmentHeader.NextPageNumber == 0 ? Math.Clamp(dataEntry.Length - model.Length, 0, pageSize - 26) : pageSize - 26));
                            // Each overflow page carries pageSize - 26 bytes, except the last,
                            // which takes only what remains of the record length. With length
                            // 10000 and page size 4096, that gives 4070, 4070, then 1860.
                            ReadBlock(source, fragment);

                            model.Write(fragment);
                        }
                    }

                    // The segment covers only the bytes written, not the stream's spare capacity.
                    if (model.TryGetBuffer(out ArraySegment<byte> arraySegment))
                    {
                        yield return arraySegment.AsMemory();
                    }
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(rentedBuffer);
                }
            }
        }

        uint ReadUInt32(ReadOnlySpan<byte> buffer)
        {
            return bigEndian
                ? BinaryPrimitives.ReadUInt32BigEndian(buffer)
                : BinaryPrimitives.ReadUInt32LittleEndian(buffer);
        }

        ushort ReadUInt16(ReadOnlySpan<byte> buffer)
        {
            return bigEndian
                ? BinaryPrimitives.ReadUInt16BigEndian(buffer)
                : BinaryPrimitives.ReadUInt16LittleEndian(buffer);
        }

        HashPageHeader ReadHashPageHeader(uint page)
        {
            source.Position = page * pageSize;

            // 26-byte header: page numbers at bytes 8, 12 and 16, entry count at 20, type at 25.
            Span<byte> buffer = stackalloc byte[1 + 1 + 8 + 4 + 4 + 2 + 1 + 1 + 4];
            ReadBlock(source, buffer);

            return new HashPageHeader(
                PageNumber: ReadUInt32(buffer[8..]),
                PreviousPageNumber: ReadUInt32(buffer[12..]),
                NextPageNumber: ReadUInt32(buffer[16..]),
                Entries: ReadUInt16(buffer[20..]),
                Type: buffer[25]);
        }

        HashEntry ReadHashEntry(Stream stream)
        {
            Span<byte> buffer = stackalloc byte[2 + 2];
            ReadBlock(stream, buffer);

            return new HashEntry(
                Key: ReadUInt16(buffer),
                Data: ReadUInt16(buffer[2..]));
        }

        HashOffpageHeader ReadHashOffpageHeader(Stream stream)
        {
            // Record layout: type byte, three unused bytes, first page number at 4, total length
            // at 8.
            Span<byte> buffer = stackalloc byte[1 + 3 + 4 + 4];
            ReadBlock(stream, buffer);

            return new HashOffpageHeader(
                Type: buffer[0],
                PageNumber: ReadUInt32(buffer[4..]),
                Length: ReadUInt32(buffer[8..]));
        }
    }

    /// <summary>
    /// Fills the buffer completely from the stream.
    /// </summary>
    private static void ReadBlock(Stream stream, Span<byte> buffer)
    {
        // Stream.Read may return fewer bytes than asked, so reading repeats until the span is
        // full; a zero return means a truncated file.
        while (!buffer.IsEmpty)
        {
            int len = stream.Read(buffer);
            if (len == 0)
                throw new EndOfStreamException();

            buffer = buffer[len..];
        }
    }

    private readonly record struct HashPageHeader(uint PageNumber, uint PreviousPageNumber, uint NextPageNumber, ushort Entries, byte Type);
    private readonly record struct HashEntry(ushort Key, ushort Data);
    private readonly record struct HashOffpageHeader(byte Type, uint PageNumber, uint Length);
}

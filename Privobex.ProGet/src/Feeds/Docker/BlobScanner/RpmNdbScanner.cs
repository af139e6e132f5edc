using System.Buffers.Binary;

namespace Privobex.ProGet.Feeds.Docker.BlobScanner;

/// <summary>
/// Scans RPM databases in the ndb format (Packages.db): a slot table of 16-byte entries after a
/// 32-byte header, each slot pointing at a blob (in 16-byte blocks) that holds one package header.
/// All values are little-endian.
/// </summary>
internal sealed class RpmNdbScanner : RpmScanner
{
    private const uint HeaderMagic = 'R' | 'p' << 8 | 'm' << 16 | 'P' << 24;
    private const uint SlotMagic = 'S' | 'l' << 8 | 'o' << 16 | 't' << 24;
    private const uint BlobMagic = 'B' | 'l' << 8 | 'b' << 16 | 'S' << 24;
    private const int PageSize = 4096;
    private const int BlockSize = 16;

    public override string IndexTypeDisplayName => "RPM (ndb)";

    public override bool IsMaybePackageIndexFile(string name) => name.EndsWith("/Packages.db");

    protected override IEnumerable<ReadOnlyMemory<byte>> ReadRpmIndexes(Stream source)
    {
        // Slots refer to blobs anywhere in the file, so the whole file is read first.
        using var buffer = new MemoryStream();
        source.CopyTo(buffer);
        var data = buffer.GetBuffer().AsMemory(0, (int)buffer.Length);

        if (data.Length < 32 || BinaryPrimitives.ReadUInt32LittleEndian(data.Span) != HeaderMagic || BinaryPrimitives.ReadUInt32LittleEndian(data.Span[4..]) != 0)
            yield break;

        var slotPages = BinaryPrimitives.ReadUInt32LittleEndian(data.Span[12..]);
        var slotEnd = (int)Math.Min((long)slotPages * PageSize, data.Length);

        for (int offset = 32; offset + 16 <= slotEnd; offset += 16)
        {
            var slot = data.Span.Slice(offset, 16);
            var pkgIndex = BinaryPrimitives.ReadUInt32LittleEndian(slot[4..]);
            if (BinaryPrimitives.ReadUInt32LittleEndian(slot) != SlotMagic || pkgIndex == 0)
                continue;

            var blobOffset = (long)BinaryPrimitives.ReadUInt32LittleEndian(slot[8..]) * BlockSize;
            if (blobOffset + 16 > data.Length)
                continue;

            var blobHeader = data.Span.Slice((int)blobOffset, 16);
            var blobLength = BinaryPrimitives.ReadUInt32LittleEndian(blobHeader[12..]);
            if (BinaryPrimitives.ReadUInt32LittleEndian(blobHeader) != BlobMagic || BinaryPrimitives.ReadUInt32LittleEndian(blobHeader[4..]) != pkgIndex || blobOffset + 16 + blobLength > data.Length)
                continue;

            yield return data.Slice((int)blobOffset + 16, (int)blobLength);
        }
    }
}

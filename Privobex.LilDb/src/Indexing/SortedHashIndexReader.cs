/*
 * Reads a sorted hash index from a memory-mapped view. The constructor parses the header once into
 * 256 bucket ranges and the offset width; lookups dispatch on that width to entries of a hash plus
 * a 4- or 8-byte row offset.
 */
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Privobex.LilDb.Schemas;

namespace Privobex.LilDb.Indexing;

internal sealed partial class SortedHashIndexReader<THash> : IIndexReader
    where THash : struct, IIndexHashValue<THash>
{
    private readonly MemoryMappedViewAccessor view;
    private readonly BucketInfo[] buckets;
    private readonly bool useLongOffsets;
    private readonly int headerSize;
    private bool disposed;

    public SortedHashIndexReader(MemoryMappedViewAccessor view)
    {
        var header = view.AsSpan(0);

        var buckets = new BucketInfo[256];
        // Bit 0 of the Int32 at byte 4 selects 8-byte offsets; bucket counts start at byte 8.
        this.useLongOffsets = (BinaryPrimitives.ReadInt32LittleEndian(header[4..]) & 1) != 0;
        int bpos = 8;
        var itemSize = this.useLongOffsets ? Unsafe.SizeOf<HashEntry<long>>() : Unsafe.SizeOf<HashEntry<uint>>();
        int off = 0;
        for (int i = 0; i < buckets.Length; i++)
        {
            // sz is the bucket's entry count and size the bytes its encoding took. With 12-byte
            // entries and counts 3, 0, 2, buckets become (0, 36), (36, 0), (36, 24).
            int sz = header[bpos..].Read7BitEncodedInt(out var size);

            buckets[i] = new BucketInfo(off * itemSize, sz * itemSize);

            bpos += size;
            off += sz;
        }

        this.headerSize = bpos;
        this.view = view;
        this.buckets = buckets;
    }

    public IEnumerable<RowReference> GetValues<TKey>(TKey key)
        where TKey : IIndexKey<TKey>, IEquatable<TKey>
    {
        ObjectDisposedException.ThrowIf(this.disposed, this);

        return this.useLongOffsets ? this.GetValues<long, TKey>(key) : this.GetValues<uint, TKey>(key);
    }

    public void Dispose()
    {
        if (!this.disposed)
        {
            this.view.Dispose();
            this.disposed = true;
        }
    }

    /// <summary>
    /// Pack = 1 leaves no padding, so an entry is exactly hash size plus offset size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private readonly struct HashEntry<TOffset>(THash hash) : IComparable<HashEntry<TOffset>>
        where TOffset : unmanaged, IBinaryInteger<TOffset>
    {
        public readonly THash Hash = hash;
        public readonly TOffset Offset;

        /// <summary>
        /// Ordering ignores the hash's low byte by zeroing it on both sides.
        /// </summary>
        public int CompareTo(HashEntry<TOffset> other) => this.Hash.WithFirstByte(0).CompareTo(other.Hash.WithFirstByte(0));
    }

    private readonly record struct BucketInfo(int Offset, int Items);
}

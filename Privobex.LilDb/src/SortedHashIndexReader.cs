/*
 * Reads a sorted hash index from a memory-mapped view laid out as described below. The constructor
 * parses the settings word and the 256 per-bucket item counts once. For each bucket it records
 * where its entries start and how many bytes they span within the entries section, and it also
 * records where that section begins. TryGetValue chooses a generic lookup over 32-bit or 64-bit
 * offset entries based on the settings bit. Lookups throw once Dispose has released the view.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO.MemoryMappedFiles;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Privobex.LilDb;

internal sealed partial class SortedHashIndexReader<TKey, THash> : IIndexReader<TKey>, IDisposable
    where TKey : IIndexKey<TKey>, IEquatable<TKey>
    where THash : struct, IIndexHashValue<THash>
{
    /*
     * Layout:
     * [4 bytes for magic+version]
     * [4 bytes for settings]          1 bit for useLongOffsets
     * [256x varints for # of items]   Number of items present in each bucket
     * [hash+offset entries]
     *   256 groups of hash+offset (using either 32- or 64-bit row offsets depending on the setting, hashes using the 1st byte for sorting), sorted by hash
     */

    private readonly MemoryMappedViewAccessor view;
    private readonly BucketInfo[] buckets;
    private readonly bool useLongOffsets;
    private readonly int headerSize;
    private bool disposed;
    private byte[] buffer = new byte[4096];

    public SortedHashIndexReader(MemoryMappedViewAccessor view)
    {
        var span = view.AsSpan();

        // Only bit 0 of the settings word at byte 4 is read; any other bits are ignored.
        this.useLongOffsets = (BinaryPrimitives.ReadInt32LittleEndian(span[4..]) & 0x1) != 0;
        var buckets = new BucketInfo[256];

        var offset = 8; // skip magic + version + settings
        // Entries are packed with Pack = 1, so an entry's size is the hash size plus 8 or 4 bytes.
        // For example, a 64-bit hash with 32-bit offsets gives 12 bytes.
        var hashTypeSize = this.useLongOffsets ? Unsafe.SizeOf<HashEntry<long>>() : Unsafe.SizeOf<HashEntry<uint>>();
        var totalItems = 0;
        for (var i = 0; i < buckets.Length; i++)
        {
            // Counts are varints, so the header length varies; bytesRead moves past each count.
            var items = span[offset..].Read7BitEncodedInt(out var bytesRead);
            // Both fields are byte amounts. For example, counts 3 and 5 with 12-byte entries give
            // (0, 36) and (36, 60).
            buckets[i] = new BucketInfo(
                Offset: totalItems * hashTypeSize,
                Items: items * hashTypeSize
            );

            offset += bytesRead;
            totalItems += items;
        }

        // The entries section begins right after the last varint.
        this.headerSize = offset;

        this.view = view;
        this.buckets = buckets;
    }

    public bool TryGetValue<TRow>(TKey key, Func<long, TRow> getValue, [MaybeNullWhen(false)] out TRow row) where TRow : IIndexedDataRow<TKey>
    {
        ObjectDisposedException.ThrowIf(this.disposed, this);

        if (this.useLongOffsets)
            return this.TryGetValue<long, TRow>(key, getValue, out row);
        else
            return this.TryGetValue<uint, TRow>(key, getValue, out row);
    }

    public void Dispose()
    {
        if (!this.disposed)
        {
            this.view.Dispose();
            this.disposed = true;
        }
    }

    private readonly record struct BucketInfo(int Offset, int Items);

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private readonly struct HashEntry<TOffset> : IComparable<HashEntry<TOffset>> where TOffset : unmanaged, IBinaryInteger<TOffset>
    {
        public readonly THash Hash;
        public readonly TOffset Offset;

        public HashEntry(THash hash)
        {
            this.Hash = hash;
            this.Offset = default;
        }

        /// <summary>
        /// Clearing the low byte of both hashes means entries are ordered and matched by the
        /// remaining bits only.
        /// </summary>
        public int CompareTo(HashEntry<TOffset> other) => this.Hash.WithFirstByte(0).CompareTo(other.Hash.WithFirstByte(0));
    }
}

using System.Buffers;
using System.Buffers.Binary;

namespace Privobex.LilDb.Indexing;

internal sealed partial class SortedHashIndexWriter<TKey, THash>
{
    /*
     * Layout:
     * [4 bytes for index type]        read by DataReaderMan before the index reader is made
     * [4 bytes for settings]          1 bit for useLongOffsets
     * [256x varints for # of items]   Number of items present in each bucket
     * [hash+offset entries]
     *   256 groups of hash+offset (using either 32- or 64-bit row offsets depending on the setting, hashes using the 1st byte for collision flags), sorted by hash
     */

    public long Complete()
    {
        var useLongOffsets = this.rootBuckets.Any(b => b is not null && b.Values.Any(pairs => pairs.Any(p => p.Value > uint.MaxValue)));
        var offsetSize = useLongOffsets ? 8 : 4;

        var writer = new BinaryWriter(this.stream);
        writer.Write((int)(typeof(THash) == typeof(AhXxHash3) ? IndexType.SortedXxHash3 : IndexType.SortedXxHash3_32));
        writer.Write(useLongOffsets ? 1 : 0);

        foreach (var bucket in this.rootBuckets)
            writer.Write7BitEncodedInt(bucket?.Values.Sum(pairs => pairs.Length) ?? 0);

        Span<byte> entry = stackalloc byte[THash.Size + offsetSize];
        foreach (var bucket in this.rootBuckets)
        {
            if (bucket is null)
                continue;

            // Every row under a hash gets its own entry; the low byte tells whether the hash is shared.
            foreach (var (hash, pairs) in bucket)
            {
                hash.WithFirstByte((byte)(pairs.Length > 1 ? BucketFlags.Collision : BucketFlags.None)).Write(entry);
                foreach (var (_, offset) in pairs)
                {
                    if (useLongOffsets)
                        BinaryPrimitives.WriteInt64LittleEndian(entry[THash.Size..], offset);
                    else
                        BinaryPrimitives.WriteUInt32LittleEndian(entry[THash.Size..], (uint)offset);

                    writer.Write(entry);
                }
            }
        }

        writer.Flush();
        return this.stream.Length;
    }

    /// <summary>
    /// Hashes the bytes the key writes; also used by SortedHashIndexReader for lookups.
    /// </summary>
    internal static THash ComputeHash(TKey key)
    {
        Span<byte> buffer = stackalloc byte[256];
        var writer = new LilKeyWriter(buffer);
        key.Write(ref writer);

        byte[]? rented = null;
        int length;
        while (!writer.TryCopyTo(buffer, out length))
        {
            if (rented is not null)
                ArrayPool<byte>.Shared.Return(rented);
            buffer = rented = ArrayPool<byte>.Shared.Rent(buffer.Length * 2);
        }

        var hash = THash.ComputeHash(buffer[..length]);
        if (rented is not null)
            ArrayPool<byte>.Shared.Return(rented);

        return hash;
    }
}

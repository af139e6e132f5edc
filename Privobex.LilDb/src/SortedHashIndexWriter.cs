using System.Collections.Immutable;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Privobex.LilDb;

internal sealed partial class SortedHashIndexWriter<TKey, THash> : IIndexWriter<TKey>, IDisposable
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

    private enum BucketFlags : byte
    {
        None = 0,
        Collision = 1
    }

    private readonly TempStream stream = new();
    /// <summary>
    /// Indexed by the hash's low byte; each bucket is created on its first Add and is kept sorted
    /// by hash.
    /// </summary>
    private readonly SortedDictionary<THash, KeyValuePair<TKey, long>[]>[] rootBuckets = new SortedDictionary<THash, KeyValuePair<TKey, long>[]>[256];
    private byte[] buffer = new byte[4096];

    public void Add(TKey key, long offset)
    {
        // The hash's low byte selects the bucket, so all entries in a bucket share the same low
        // byte.
        var paddedHash = ComputeHash(key);

        ref var bucket = ref this.rootBuckets[paddedHash.FirstByte];
        bucket ??= [];
        // A matching hash does not prove the keys are equal, so every key already stored under
        // that hash is compared.
        if (bucket.TryGetValue(paddedHash, out var value))
        {
            // collision, check manually
            foreach (var (existingKey, _) in value)
            {
                // Duplicate keys are rejected and leave the index unchanged.
                if (existingKey.Equals(key))
                    throw new ArgumentException($"Key {key} has already been added to the index.");
            }

            // The array is copied with the new pair appended, so insertion order is kept within a
            // hash.
            bucket[paddedHash] = [.. value, KeyValuePair.Create(key, offset)];
        }
        else
        {
            bucket[paddedHash] = [KeyValuePair.Create(key, offset)];
        }
    }

    /// <summary>
    /// Writes the length-prefixed index data to the stream.
    /// </summary>
    public void CopyTo(Stream stream)
    {
        // The length prefix is a 32-bit int, so an index of 2 GiB or more throws
        // OverflowException.
        new BinaryWriter(stream).Write(checked((int)this.stream.Length));
        this.stream.Position = 0;
        this.stream.CopyTo(stream);
    }

    public void Dispose()
    {
        this.stream.Dispose();
    }
}

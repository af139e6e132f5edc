/*
 * Collects key and offset pairs for a hash index before they are written out. Add hashes each key
 * and uses the hash's first byte to pick one of 256 buckets. Each bucket is a dictionary kept
 * sorted by hash. Each hash maps to an array of pairs, so distinct keys whose hashes collide share
 * one entry. CopyTo copies the temporary stream into a target stream, starting from its beginning.
 */
using System.Collections.Immutable;

namespace Privobex.LilDb.Indexing;

internal sealed partial class SortedHashIndexWriter<TKey, THash> : IIndexWriter<TKey>
    where TKey : IIndexKey<TKey>, IEquatable<TKey>
    where THash : struct, IIndexHashValue<THash>
{
    private readonly TempStream stream;
    /// <summary>
    /// Indexed by the hash's first byte (0 to 255); each slot stays null until a key first lands in
    /// it.
    /// </summary>
    private readonly SortedDictionary<THash, KeyValuePair<TKey, long>[]>[] rootBuckets;
    private readonly bool unique;

    public SortedHashIndexWriter(bool unique)
    {
        this.stream = new TempStream();
        this.rootBuckets = new SortedDictionary<THash, KeyValuePair<TKey, long>[]>[256];
        this.unique = unique;
    }

    public void Add(TKey key, long offset)
    {
        var hash = ComputeHash(key);
        var rootBucketIndex = hash.FirstByte;

        SortedDictionary<THash, KeyValuePair<TKey, long>[]> bucket;
        if (this.rootBuckets[rootBucketIndex] is null)
            this.rootBuckets[rootBucketIndex] = bucket = [];
        else
            bucket = this.rootBuckets[rootBucketIndex];

        if (bucket.TryGetValue(hash, out var existing))
        {
            // A matching hash alone is not a duplicate; only an equal key throws, so distinct
            // colliding keys still share the entry.
            if (this.unique)
            {
                foreach (var item in existing)
                {
                    if (item.Key.Equals(key))
                        throw new ArgumentException($"Key {key} has already been added to the index.");
                }
            }

            // Replaces the array with a new one that has the pair appended, so two stored pairs
            // become three.
            bucket[hash] = [.. existing, KeyValuePair.Create(key, offset)];
        }
        else
        {
            bucket[hash] = [KeyValuePair.Create(key, offset)];
        }
    }

    public void CopyTo(Stream stream)
    {
        // Rewinding first means the whole stream is copied, whatever its position was left at.
        this.stream.Position = 0;
        this.stream.CopyTo(stream);
    }

    public void Dispose()
    {
        stream.Dispose();
    }

    private enum BucketFlags : byte
    {
        None = 0,
        Collision = 1
    }
}

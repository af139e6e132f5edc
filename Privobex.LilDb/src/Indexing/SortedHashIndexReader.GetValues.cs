using System.Numerics;
using System.Runtime.InteropServices;

namespace Privobex.LilDb.Indexing;

internal sealed partial class SortedHashIndexReader<THash>
{
    /// <summary>
    /// Finds one entry with the key's hash by binary search in its bucket, then takes the entries
    /// next to it that share the hash (collisions and non-unique keys).
    /// </summary>
    private List<RowReference> GetValues<TOffset, TKey>(TKey key)
        where TOffset : unmanaged, IBinaryInteger<TOffset>
        where TKey : IIndexKey<TKey>, IEquatable<TKey>
    {
        var hash = SortedHashIndexWriter<TKey, THash>.ComputeHash(key);
        var bucket = this.buckets[hash.FirstByte];
        var entries = MemoryMarshal.Cast<byte, HashEntry<TOffset>>(this.view.AsSpan(this.headerSize + bucket.Offset)[..bucket.Items]);

        var probe = new HashEntry<TOffset>(hash);
        var results = new List<RowReference>();
        var index = entries.BinarySearch(probe);
        if (index < 0)
            return results;

        while (index > 0 && probe.CompareTo(entries[index - 1]) == 0)
            index--;

        for (; index < entries.Length && probe.CompareTo(entries[index]) == 0; index++)
            results.Add(new RowReference(long.CreateTruncating(entries[index].Offset)));

        return results;
    }
}

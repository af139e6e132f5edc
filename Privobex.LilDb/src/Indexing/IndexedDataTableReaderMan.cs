/*
 * Looks up rows by key in a memory-mapped table through its first index. The index yields
 * candidate row references, and each candidate row is read and accepted only if its stored key
 * equals the requested one.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.MemoryMappedFiles;
using Privobex.LilDb.Schemas;

namespace Privobex.LilDb.Indexing;

public sealed class IndexedDataTableReaderMan<TRow, TKey> : DataTableReaderMan<TRow>
    where TRow : ILilDataRow<TRow>, IIndexedDataRow<TKey>
    where TKey : IIndexKey<TKey>, IEquatable<TKey>
{
    private readonly IIndexReader index;

    internal IndexedDataTableReaderMan(TableReaderInitializer initializer)
        : base(initializer)
    {
        // Only the first index is used, so the initializer must carry at least one.
        this.index = initializer.Indexes[0];
    }

    public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TRow value)
    {
        foreach (var offset in this.index.GetValues(key))
        {
            var row = this[offset];
            // The first candidate with an equal key wins; later ones are not read.
            if (row.Key.Equals(key))
            {
                value = row;
                return true;
            }
        }

        value = default;
        return false;
    }

    public override void Dispose()
    {
        this.index.Dispose();
        base.Dispose();
    }
}

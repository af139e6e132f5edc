/*
 * Reads rows of a schema table and looks them up through any of its indexes, chosen by position.
 * GetFullRowsWithIndex is the core: the other lookups wrap it, and it yields every candidate from
 * the index whose stored key equals the requested key.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using Privobex.LilDb.Indexing;

namespace Privobex.LilDb.Schemas;

public sealed class SchemaDataTableReaderMan<TRow> : DataTableReaderMan<TRow>, ISchemaTableReader<TRow>
    where TRow : ILilDataRowWithSchema<TRow>
{
    private readonly ImmutableArray<IIndexReader> indexes;

    internal SchemaDataTableReaderMan(TableReaderInitializer initializer)
        : base(initializer)
    {
        this.indexes = initializer.Indexes;
    }

    public override void Dispose()
    {
        // The reader owns every index and disposes them before the base view.
        foreach (var i in this.indexes)
            i.Dispose();

        base.Dispose();
    }

    public IEnumerable<RowWithReference<TRow>> GetFullRowsWithIndex<TKey, TIndexRow>(int index, TKey key)
        where TKey : IIndexKey<TKey>, IEquatable<TKey>
        where TIndexRow : TRow, IIndexedDataRow<TKey>
    {
        // Runs lazily, so a bad index number throws only when enumeration starts.
        foreach (var rr in this.indexes[index].GetValues(key))
        {
            // Throws InvalidCastException if the stored row is not a TIndexRow.
            var row = (TIndexRow)this[rr];
            if (row.Key.Equals(key))
                yield return new(rr, row);
        }
    }

    public IEnumerable<TRow> GetRowsWithIndex<TKey, TIndexRow>(int index, TKey key)
        where TKey : IIndexKey<TKey>, IEquatable<TKey>
        where TIndexRow : TRow, IIndexedDataRow<TKey>
    {
        foreach (var r in this.GetFullRowsWithIndex<TKey, TIndexRow>(index, key))
            yield return r.Row;
    }

    public bool TryGetFullRowWithIndex<TKey, TIndexRow>(int index, TKey key, out RowWithReference<TRow> row)
        where TKey : IIndexKey<TKey>, IEquatable<TKey>
        where TIndexRow : TRow, IIndexedDataRow<TKey>
    {
        // Returns the first match and stops enumerating; with no match row is default.
        foreach (var r in this.GetFullRowsWithIndex<TKey, TIndexRow>(index, key))
        {
            row = r;
            return true;
        }

        row = default;
        return false;
    }

    public bool TryGetRowWithIndex<TKey, TIndexRow>(int index, TKey key, [MaybeNullWhen(false)] out TRow row)
        where TKey : IIndexKey<TKey>, IEquatable<TKey>
        where TIndexRow : TRow, IIndexedDataRow<TKey>
    {
        if (this.TryGetFullRowWithIndex<TKey, TIndexRow>(index, key, out var r))
        {
            row = r.Row;
            return true;
        }

        row = default;
        return false;
    }
}

/*
 * Builds per-row index writers: the static factory picks a hash index writer from the index type,
 * and the base class without a key type lets a table writer hold all indexers for one row type
 * whatever their keys. Each call forwards to the wrapped IIndexWriter.
 */
using System.Runtime.CompilerServices;
using Privobex.LilDb.Indexing;

namespace Privobex.LilDb.Schemas;

public static class RowIndexer
{
    public static RowIndexer<TRow> Create<TRow, TKey>(IndexType indexType, bool unique)
        where TRow : ILilDataRowWithSchema<TRow>, IIndexedDataRow<TKey>
        where TKey : IIndexKey<TKey>, IEquatable<TKey>
    {
        // SortedXxHash3 stores 64-bit hashes and SortedXxHash3_32 the truncated 32-bit ones; any
        // other value throws ArgumentOutOfRangeException.
        var writer = indexType switch
        {
            IndexType.SortedXxHash3 => (IIndexWriter<TKey>)new SortedHashIndexWriter<TKey, AhXxHash3>(unique),
            IndexType.SortedXxHash3_32 => (IIndexWriter<TKey>)new SortedHashIndexWriter<TKey, AhXxHash3_32>(unique),
            _ => throw new ArgumentOutOfRangeException(nameof(indexType))
        };

        return new RowIndexer<TRow, TKey>(writer, indexType);
    }
}

public abstract class RowIndexer<TRow> : IDisposable
    where TRow : ILilDataRow<TRow>
{
    /// <summary>
    /// Kept so the table writer can record the type in each index header.
    /// </summary>
    internal abstract IndexType IndexType { get; }

    public abstract void WriteToIndex(TRow row, long offset);
    public abstract long Complete();
    public abstract void CopyTo(Stream stream);
    public abstract void Dispose();
}

internal sealed class RowIndexer<TRow, TKey> : RowIndexer<TRow>
    where TRow : ILilDataRowWithSchema<TRow>, IIndexedDataRow<TKey>
    where TKey : IIndexKey<TKey>, IEquatable<TKey>
{
    private readonly IIndexWriter<TKey> indexWriter;

    public RowIndexer(IIndexWriter<TKey> indexWriter, IndexType indexType)
    {
        this.indexWriter = indexWriter;
        this.IndexType = indexType;
    }

    internal override IndexType IndexType { get; }

    /// <summary>
    /// The key comes from the row itself; offset is the row's position in the table data.
    /// </summary>
    public override void WriteToIndex(TRow row, long offset) => this.indexWriter.Add(row.Key, offset);

    public override long Complete() => this.indexWriter.Complete();

    public override void CopyTo(Stream stream) => this.indexWriter.CopyTo(stream);

    public override void Dispose() => this.indexWriter.Dispose();
}

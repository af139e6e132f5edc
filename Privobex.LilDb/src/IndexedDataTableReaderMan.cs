using System.Diagnostics.CodeAnalysis;
using System.IO.MemoryMappedFiles;

namespace Privobex.LilDb;

/// <summary>
/// Provides read access to a sequence of <typeparamref name="TRow"/> data in a file via a memory-mapped file.
/// Supports retrieving individual rows by key.
/// </summary>
public sealed class IndexedDataTableReaderMan<TRow, TKey> : DataTableReaderMan<TRow>
    where TRow : ILilDataRow<TRow>, IIndexedDataRow<TKey>
    where TKey : IIndexKey<TKey>, IEquatable<TKey>
{
    /// <summary>
    /// Disposed together with this reader.
    /// </summary>
    private readonly IIndexReader<TKey> index;

    internal IndexedDataTableReaderMan(MemoryMappedViewAccessor dataView, int rowCount, IIndexReader<TKey> index) : base(dataView, rowCount)
    {
        this.index = index;
    }

    /// <summary>
    /// The index supplies a row offset and ReadRow materialises the row at that offset; returns
    /// false when the key is absent.
    /// </summary>
    public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TRow value)
    {
        return this.index.TryGetValue<TRow>(key, this.ReadRow, out value);
    }

    public override void Dispose()
    {
        // The index is released before the base data view.
        this.index.Dispose();
        base.Dispose();
    }
}

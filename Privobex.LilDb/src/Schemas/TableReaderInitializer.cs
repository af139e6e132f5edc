/*
 * Immutable bundle of what a table reader needs: the memory-mapped view, row count, flags, index
 * readers and column metadata. The readers take over the indexes and dispose them; the keyed
 * reader uses only the first.
 */
using System.Collections.Immutable;
using System.IO.MemoryMappedFiles;
using Privobex.LilDb.Indexing;

namespace Privobex.LilDb.Schemas;

internal sealed class TableReaderInitializer
{
    public TableReaderInitializer(MemoryMappedViewAccessor view, int rowCount, SchemaTableFlags flags, ImmutableArray<IIndexReader> indexes, LilDataRowTableMetadata metadata)
    {
        this.RowCount = rowCount;
        this.Flags = flags;
        this.Indexes = indexes;
        this.Metadata = metadata;
        this.View = view;
    }

    public int RowCount { get; }
    public SchemaTableFlags Flags { get; }
    public ImmutableArray<IIndexReader> Indexes { get; }
    public LilDataRowTableMetadata Metadata { get; }
    public MemoryMappedViewAccessor View { get; }
}

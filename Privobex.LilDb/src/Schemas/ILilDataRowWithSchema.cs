/*
 * Rows that carry table metadata, serialize through reader and writer structs, and supply their
 * own indexers, on top of the span-based row contract.
 */
using System.Collections.Immutable;

namespace Privobex.LilDb.Schemas;

public interface ILilDataRowWithSchema<TSelf> : ILilDataRow<TSelf>
    where TSelf : ILilDataRowWithSchema<TSelf>
{
    static abstract LilDataRowTableMetadata Metadata { get; }

    static abstract TSelf Read(ref LilBinaryReader reader);
    void Write(ref LilBinaryWriter writer);

    static abstract IEnumerable<RowIndexer<TSelf>> GetIndexers();
}

/*
 * Writes rows through the base table writer and records each row's key and offset in an index
 * writer. Complete must run before CopyTo, because Complete finalizes the index and stores the
 * size that CopyTo writes.
 */
using Privobex.LilDb.Schemas;

namespace Privobex.LilDb.Indexing;

public class IndexedDataTableWriterMan<TRow, TKey> : DataTableWriterMan<TRow>
    where TRow : ILilDataRow<TRow>, IIndexedDataRow<TKey>
    where TKey : IIndexKey<TKey>, IEquatable<TKey>
{
    private readonly IIndexWriter<TKey> indexWriter;
    private long indexSize;

    internal IndexedDataTableWriterMan(string name, DataWriterMan owner, IIndexWriter<TKey> indexWriter)
        : base(name, owner, SchemaTableFlags.None)
    {
        this.indexWriter = indexWriter;
    }

    public override RowReference WriteRow(TRow value)
    {
        var rr = base.WriteRow(value);

        this.indexWriter.Add(value.Key, rr.Offset);

        return rr;
    }

    internal override long Complete()
    {
        this.indexSize = this.indexWriter.Complete();

        // The added 4 is the Int32 index-length field written by CopyTo.
        return base.Complete()
            + this.indexSize
            + 4;
    }

    internal override void CopyTo(Stream stream)
    {
        stream.WriteByte(1);
        // BitConverter uses machine byte order, and checked throws OverflowException for an index
        // longer than int.MaxValue bytes.
        stream.Write(BitConverter.GetBytes(checked((int)this.indexSize)));

        this.indexWriter.CopyTo(stream);

        this.dataStream.Position = 0;
        this.dataStream.CopyTo(stream);
    }
}

namespace Privobex.LilDb;

/// <summary>
/// Provides sequential writing of table rows, adding each row's key and offset to an index.
/// Presently used internally by <see cref="DataWriterMan"/>.
/// </summary>
public class IndexedDataTableWriterMan<TRow, TKey> : DataTableWriterMan<TRow>
    where TRow : ILilDataRow<TRow>, IIndexedDataRow<TKey>
    where TKey : IIndexKey<TKey>, IEquatable<TKey>
{
    private readonly IIndexWriter<TKey> indexWriter;

    internal IndexedDataTableWriterMan(string name, DataWriterMan owner, IIndexWriter<TKey> indexWriter) : base(name, owner)
    {
        this.indexWriter = indexWriter;
    }

    public override void WriteRow(TRow value)
    {
        // The position is taken before writing, so the index records where this row starts.
        this.indexWriter.Add(value.Key, this.dataStream.Position);
        base.WriteRow(value);
    }

    /// <summary>
    /// The total is the data length plus the index length.
    /// </summary>
    internal override long Complete()
    {
        var indexLength = this.indexWriter.Complete();
        return base.Complete() + indexLength;
    }

    internal override void CopyTo(Stream stream)
    {
        // A leading 1 marks that an index follows, and the length-prefixed index precedes the row
        // data.
        stream.WriteByte(1);
        this.indexWriter.CopyTo(stream);
        // The data stream is rewound because writing left it at its end.
        this.dataStream.Position = 0;
        this.dataStream.CopyTo(stream);
    }
}

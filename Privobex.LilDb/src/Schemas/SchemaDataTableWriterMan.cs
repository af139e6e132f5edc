/*
 * Writes a schema table: rows go to the base data stream and each row is fed to every indexer
 * declared by its type. Complete finalizes the indexes and builds their headers, so it must run
 * before CopyTo, which emits the flags, the schema record, the index count, each index header with
 * its body, then the row data.
 */
using System.Text;

namespace Privobex.LilDb.Schemas;

internal sealed class SchemaDataTableWriterMan<TRow> : DataTableWriterMan<TRow>
    where TRow : ILilDataRowWithSchema<TRow>
{
    private readonly RowIndexer<TRow>[] indexers;
    private readonly long[] indexSizes;
    private readonly MemoryStream[] indexHeaders;
    private readonly MemoryStream schemaHeader;

    /// <summary>
    /// Takes the indexes and column schema from the row type. The schema is stored as
    /// LilDataRowTableMetadata.Read expects it: a 7-bit length, then the column count, each column
    /// and the first column offset.
    /// </summary>
    internal SchemaDataTableWriterMan(string name, DataWriterMan owner, SchemaTableFlags flags)
        : base(name, owner, flags)
    {
        this.indexers = [.. TRow.GetIndexers()];
        this.indexSizes = new long[this.indexers.Length];
        this.indexHeaders = [.. this.indexers.Select(_ => new MemoryStream())];
        this.schemaHeader = new MemoryStream();

        var metadata = TRow.Metadata;
        using var body = new MemoryStream();
        var bodyWriter = new BinaryWriter(body, new UTF8Encoding(false));
        bodyWriter.Write7BitEncodedInt(metadata.Columns.Length);
        foreach (var column in metadata.Columns)
            column.Write(bodyWriter);
        bodyWriter.Write7BitEncodedInt(metadata.FirstColumnOffset);

        // The length goes first so a reader can seek to the record's end.
        new BinaryWriter(this.schemaHeader).Write7BitEncodedInt((int)body.Length);
        body.WriteTo(this.schemaHeader);
    }

    public override RowReference WriteRow(TRow value)
    {
        var rr = base.WriteRow(value);

        // Every indexer receives the offset of the row just written.
        foreach (var indexer in this.indexers)
            indexer.WriteToIndex(value, rr.Offset);

        return rr;
    }

    internal override long Complete()
    {
        for (int i = 0; i < this.indexers.Length; i++)
        {
            var indexSize = this.indexers[i].Complete();

            var headerWriter = new BinaryWriter(this.indexHeaders[i], new UTF8Encoding(false), true);
            headerWriter.Write7BitEncodedInt(4); // 'header' size
            headerWriter.Write((int)this.indexers[i].IndexType);
            // For a 300-byte index of type 1 the header is 04, 01 00 00 00, AC 02: seven bytes.
            headerWriter.Write7BitEncodedInt64(indexSize);

            this.indexSizes[i] = indexSize;
        }

        return base.Complete()
            + this.indexSizes.Sum()
            + this.indexHeaders.Sum(h => h.Length)
            + this.schemaHeader.Length
            + 4;
    }

    internal override void CopyTo(Stream stream)
    {
        var writer = new BinaryWriter(stream, new UTF8Encoding(false), true);

        writer.Write((int)this.flags);

        this.schemaHeader.Position = 0;
        this.schemaHeader.CopyTo(stream);

        writer.Write((byte)this.indexers.Length);
        for (int i = 0; i < this.indexers.Length; i++)
        {
            this.indexHeaders[i].Position = 0;
            this.indexHeaders[i].CopyTo(stream);
            this.indexers[i].CopyTo(stream);
        }

        // Rewind, since writing rows leaves the stream at its end.
        this.dataStream.Position = 0;
        this.dataStream.CopyTo(stream);
    }

    internal override void InternalDispose()
    {
        // Disposes indexers and header streams before the base.
        foreach (var i in this.indexers)
            i.Dispose();
        foreach (var i in this.indexHeaders)
            i.Dispose();
        this.schemaHeader.Dispose();

        base.InternalDispose();
    }
}

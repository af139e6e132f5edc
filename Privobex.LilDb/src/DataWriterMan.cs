/*
 * Writes a database file in a single pass plus a final patch. The constructor writes the header
 * with a zeroed hash slot, tables buffer their rows until Dispose, and Dispose commits the table
 * directory and data, then computes and stores the hash. The stream must be seekable, because
 * commit goes back to fill in table offsets and the hash. Tables are written in the order they
 * were added, and each table writer is disposed only after the commit has copied it.
 */
using System.Security.Cryptography;
using System.Text;
using Privobex.LilDb.Indexing;
using Privobex.LilDb.Schemas;

namespace Privobex.LilDb;

public sealed class DataWriterMan : DataMan
{
    private readonly Stream stream;
    private readonly bool leaveOpen;
    private readonly List<DataTableWriterMan> tables = [];
    private bool disposed;

    internal DataWriterMan(Stream stream, bool leaveOpen = false)
    {
        this.stream = stream;
        // The header is 64 bytes: GUID at 0, creation ticks at 16, hash at 24, version at 56 and
        // options at 60; the reader hashes from byte 56 on.
        this.stream.Write(LilDbId.ToByteArray());
        this.stream.Write(BitConverter.GetBytes(DateTime.UtcNow.Ticks));
        this.stream.Write(new byte[32]); // placeholder for hash
        this.stream.Write(BitConverter.GetBytes(1)); // version 1
        this.stream.Write(BitConverter.GetBytes(0)); // no options flags currently
        this.leaveOpen = leaveOpen;
    }

    public DataTableWriterMan<TRow> AddTable<TRow>(string name) where TRow : ILilDataRow<TRow>
    {
        ObjectDisposedException.ThrowIf(this.disposed, this);

        var newTable = new DataTableWriterMan<TRow>(name, this);
        this.tables.Add(newTable);
        return newTable;
    }

    public IndexedDataTableWriterMan<TRow, TKey> AddIndexedTable<TRow, TKey>(string name, IndexType indexType) where TRow : ILilDataRow<TRow>, IIndexedDataRow<TKey> where TKey : IIndexKey<TKey>, IEquatable<TKey>
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ObjectDisposedException.ThrowIf(this.disposed, this);

        // Any other IndexType value throws ArgumentOutOfRangeException before a table is added.
        IIndexWriter<TKey> indexWriter = indexType switch
        {
            IndexType.SortedXxHash3 => new SortedHashIndexWriter<TKey, AhXxHash3>(true),
            IndexType.SortedXxHash3_32 => new SortedHashIndexWriter<TKey, AhXxHash3_32>(true),
            _ => throw new ArgumentOutOfRangeException(nameof(indexType))
        };

        var newTable = new IndexedDataTableWriterMan<TRow, TKey>(name, this, indexWriter);
        this.tables.Add(newTable);
        return newTable;
    }

    /// <summary>
    /// The row type supplies the column schema and the indexes; flags can turn on row compression.
    /// </summary>
    public DataTableWriterMan<TRow> AddSchemaTable<TRow>(string name, SchemaTableFlags flags = SchemaTableFlags.None) where TRow : ILilDataRowWithSchema<TRow>
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ObjectDisposedException.ThrowIf(this.disposed, this);

        var newTable = new SchemaDataTableWriterMan<TRow>(name, this, flags);
        this.tables.Add(newTable);
        return newTable;
    }

    /// <summary>
    /// Commit runs on the first dispose only. If it throws, the tables and stream are not disposed
    /// and disposed stays false.
    /// </summary>
    public override void Dispose()
    {
        if (!this.disposed)
        {
            this.Commit();
            foreach (var file in this.tables)
                file.InternalDispose();
            if (!this.leaveOpen)
                this.stream.Dispose();
            this.disposed = true;
        }
    }

    private void Commit()
    {
        ObjectDisposedException.ThrowIf(this.disposed, this);

        var tableOffsets = new Queue<long>();
        var writer = new BinaryWriter(this.stream, new UTF8Encoding(false));

        // Each directory entry is the name, the row count, an int64 offset written as 0 for now,
        // and the table's byte length from Complete. The position of the offset field is queued so
        // the second pass can patch it.
        writer.Write7BitEncodedInt(this.tables.Count);
        foreach (var table in this.tables)
        {
            var dataLength = table.Complete();
            writer.Write(table.Name); // table name
            writer.Write(table.RowCount); // row count
            tableOffsets.Enqueue(this.stream.Position);
            writer.Write((long)0);
            writer.Write(dataLength);
        }
        // Tables are appended after the directory in the same order, so each dequeue pairs a table
        // with its own offset slot. Each offset is the absolute file position where that table's
        // bytes begin.
        foreach (var table in this.tables)
        {
            var offset = this.stream.Position;
            this.stream.Position = tableOffsets.Dequeue();
            writer.Write(offset);
            this.stream.Position = offset;
            table.CopyTo(this.stream);
        }

        // Hashing from byte 56 to the end covers the version, options, directory and all table
        // data, because HashData reads until the stream ends.
        this.stream.Position = 56; // skip to start of table data for hash calculation
        var hash = SHA256.HashData(this.stream);

        // The hash goes into the 32-byte slot after the 16-byte GUID and 8-byte timestamp, at byte
        // 24.
        this.stream.Position = DataMan.LilDbId.ToByteArray().Length + 8; // skip GUID and creation timestamp
        this.stream.Write(hash);
    }
}

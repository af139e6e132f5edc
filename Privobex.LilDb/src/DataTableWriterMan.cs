/*
 * Buffers one table's rows in a temporary stream while the database is being written, then reports
 * the table's size and copies it into the file when the owning writer commits. Each row is
 * serialized into a pooled buffer, optionally Brotli-compressed, and stored as a 7-bit length
 * prefix followed by its bytes. The returned RowReference is the row's offset within the buffered
 * data. Complete must give the exact number of bytes CopyTo will write, because the writer records
 * that size in the table directory before copying.
 */
using System.Buffers;
using System.IO.Compression;
using Privobex.LilDb.Schemas;

namespace Privobex.LilDb;

public abstract class DataTableWriterMan
{
    private protected DataTableWriterMan(string name, DataWriterMan owner)
    {
        this.Name = name;
        this.Owner = owner;
    }

    public string Name { get; }
    public DataWriterMan Owner { get; }
    public abstract int RowCount { get; }

    internal abstract long Complete();
    internal abstract void CopyTo(Stream stream);

    internal abstract void InternalDispose();
}

public class DataTableWriterMan<TRow> : DataTableWriterMan where TRow : ILilDataRow<TRow>
{
    /// <summary>
    /// Rows shorter than this are never compressed, so a compressed row's first header byte, the
    /// 7-bit encoding of a length of at least 32, is never 0.
    /// </summary>
    private const int MinSizeForCompression = 32;

    private protected readonly TempStream dataStream = new();
    private protected readonly BinaryWriter binaryWriter;
    private protected readonly SchemaTableFlags flags;
    private int rowCount;

    internal DataTableWriterMan(string name, DataWriterMan owner, SchemaTableFlags flags = SchemaTableFlags.None) : base(name, owner)
    {
        this.flags = flags;
        this.binaryWriter = new BinaryWriter(this.dataStream);
    }

    public override int RowCount => this.rowCount;

    public virtual RowReference WriteRow(TRow value)
    {
        // The offset is taken before the length prefix is written, so a reference points at the
        // prefix.
        var reference = new RowReference(this.dataStream.Position);

        int length;
        var buffer = ArrayPool<byte>.Shared.Rent(1024);
        // TryGetBytes is retried with doubled buffers until the row fits; a rented array may be
        // larger than the size requested.
        while (!value.TryGetBytes(buffer, out length))
        {
            // buffer too small, keep trying with larger sizes
            var newSize = buffer.Length * 2;
            ArrayPool<byte>.Shared.Return(buffer);
            buffer = ArrayPool<byte>.Shared.Rent(newSize);
        }

        if (this.flags.HasFlag(SchemaTableFlags.BrotliCompression))
        {
            // Five extra bytes hold the longest 7-bit encoding of an int32 length.
            var compressBuffer = ArrayPool<byte>.Shared.Rent(length + 5);
            var headerSize = compressBuffer.AsSpan().Write7BitEncodedInt(length);
            // A compressed row is its uncompressed length as a 7-bit int followed by Brotli data
            // at quality 11 with a 24-bit window, and it is kept only if it saves at least 8
            // bytes. Example: a 100-byte row that compresses to 92 bytes is kept, but one that
            // compresses to 93 bytes is stored raw.
            if (length >= MinSizeForCompression &&
                BrotliEncoder.TryCompress(buffer.AsSpan(0, length), compressBuffer.AsSpan(headerSize), out var compressedLength, 11, 24)
                && compressedLength <= length - 8)
            {
                // compression succeeded and saves space, replace buffer
                // header already written into compressBuffer
                length = headerSize + compressedLength;
                compressBuffer.AsSpan(0, length).CopyTo(buffer);
            }
            else
            {
                // compression failed or increases size, write original
                // shift original data by 1 byte to prepend discriminator
                if (length >= buffer.Length)
                {
                    var newSize = buffer.Length * 2;
                    var newBuffer = ArrayPool<byte>.Shared.Rent(newSize);
                    buffer.AsSpan(0, length).CopyTo(newBuffer);
                    ArrayPool<byte>.Shared.Return(buffer);
                    buffer = newBuffer;
                }
                buffer.AsSpan(0, length).CopyTo(buffer.AsSpan(1));
                buffer[0] = 0;
                length++;
            }

            ArrayPool<byte>.Shared.Return(compressBuffer);
        }

        // Flushing the BinaryWriter before writing directly to the stream keeps the length prefix
        // ahead of the row bytes.
        this.binaryWriter.Write7BitEncodedInt(length);
        this.binaryWriter.Flush();
        this.dataStream.Write(buffer.AsSpan(0, length));

        ArrayPool<byte>.Shared.Return(buffer);

        this.rowCount++;

        return reference;
    }

    internal override long Complete()
    {
        return this.dataStream.Length + 1; // + 1 byte for index type count
    }

    internal override void CopyTo(Stream stream)
    {
        stream.WriteByte(0); // index type count
        this.dataStream.Position = 0;
        this.dataStream.CopyTo(stream);
    }

    internal override void InternalDispose()
    {
        this.dataStream.Dispose();
    }
}

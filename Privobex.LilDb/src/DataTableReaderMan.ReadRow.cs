using System.Buffers;
using System.IO.Compression;
using Privobex.LilDb.Schemas;

namespace Privobex.LilDb
{
    public partial class DataTableReaderMan<TRow>
    {
        /// <summary>
        /// rowLength covers the length prefix and the stored bytes, so offset + rowLength is the next
        /// row.
        /// </summary>
        private protected TRow ReadRow(long offset, out int rowLength)
        {
            var span = this.view.AsSpan(offset);
            var storedLength = span.Read7BitEncodedInt(out var prefixLength);
            rowLength = prefixLength + storedLength;
            var data = span.Slice(prefixLength, storedLength);

            if (!this.flags.HasFlag(SchemaTableFlags.BrotliCompression))
                return TRow.Read(data);

            // A leading 0 marks a row stored raw; otherwise the uncompressed length comes first.
            if (data[0] == 0)
                return TRow.Read(data[1..]);

            var length = data.Read7BitEncodedInt(out var headerSize);
            var buffer = ArrayPool<byte>.Shared.Rent(length);
            try
            {
                if (!BrotliDecoder.TryDecompress(data[headerSize..], buffer.AsSpan(0, length), out var written) || written != length)
                    throw new InvalidDataException("Compressed row could not be decoded.");

                return TRow.Read(buffer.AsSpan(0, length));
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
    }
}

/*
 * Holds a user ID string as packet tag 13: decoding reads the whole body as UTF-8, and encoding
 * writes UTF-8 with no byte order mark.
 */
using System;
using System.Buffers;
using System.Text;

namespace Privobex.LilPgp
{
    public sealed class PgpUserIdPacket : IPgpPacket<PgpUserIdPacket>
    {
        static int IPgpPacket.Tag => 13;

        public required string UserId { get; init; }

        static PgpUserIdPacket IPgpPacket<PgpUserIdPacket>.Decode(ReadOnlySpan<byte> data)
        {
            return new PgpUserIdPacket
            {
                UserId = Encoding.UTF8.GetString(data)
            };
        }

        public void Encode(IBufferWriter<byte> writer)
        {
            var utf8 = new UTF8Encoding(false);
            // Asks for the worst-case byte count, then advances only by the bytes actually
            // written.
            var span = writer.GetSpan(utf8.GetMaxByteCount(this.UserId.Length));
            int n = utf8.GetBytes(this.UserId.AsSpan(), span);
            writer.Advance(n);
        }
    }
}

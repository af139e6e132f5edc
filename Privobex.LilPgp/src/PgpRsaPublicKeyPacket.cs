/*
 * Reads a version 4 RSA public key packet body. The body holds a version byte, a four-byte
 * big-endian creation time in Unix seconds and an algorithm byte, then the modulus and exponent as
 * MPIs. Encoding passes the work to the base class's public-data writer.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;

namespace Privobex.LilPgp
{
    public sealed class PgpRsaPublicKeyPacket : PgpRsaKeyPacket, IPgpPacket<PgpRsaPublicKeyPacket>
    {
        public static int Tag => 6;

        public static PgpRsaPublicKeyPacket Decode(ReadOnlySpan<byte> data)
        {
            if (data[0] != 4)
                throw new NotSupportedException("Only private key packet v4 is supported.");
            data = data[1..];

            uint createdTimestamp = BinaryPrimitives.ReadUInt32BigEndian(data);
            data = data[4..];

            if (data[0] != 1)
                throw new NotSupportedException("Only RSA algorithm is supported.");
            data = data[1..];

            // ReadMPI moves data past each integer, so n must be read before e.
            var n = PgpRsaPrivateKeyPacket.ReadMPI(ref data);
            var e = PgpRsaPrivateKeyPacket.ReadMPI(ref data);

            return new PgpRsaPublicKeyPacket
            {
                CreationTime = DateTimeOffset.FromUnixTimeSeconds(createdTimestamp).UtcDateTime,
                N = n,
                E = e
            };
        }

        void IPgpPacket.Encode(IBufferWriter<byte> writer)
        {
            this.WritePublicData(writer);
        }
    }
}

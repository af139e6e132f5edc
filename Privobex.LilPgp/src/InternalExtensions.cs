using System.Buffers;
using System.Buffers.Binary;
using System.Numerics;

namespace Privobex.LilPgp;

internal static class InternalExtensions
{
    public static void WriteByte(this IBufferWriter<byte> writer, byte value)
    {
        var span = writer.GetSpan(1);
        span[0] = value;
        writer.Advance(1);
    }

    public static void WriteMPI(this IBufferWriter<byte> writer, BigInteger bigInt)
    {
        // Per RFC 9580 3.2.1: "MPI consists of a two-octet scalar that is the length of the MPI in bits ...";
        //  in other words, unlike general 'bit length,' which omits leading zeroes, division to determine by
        //  the byte length always yields an integer.

        var bitLength = bigInt.GetBitLength();
        // The MPI length prefix is two octets, so bit lengths above 65535 cannot be written.
        if (bitLength > ushort.MaxValue)
            throw new ArgumentException("MPI is too large.");

        var length = (ushort)bitLength;

        // The two extra bytes are for the bit-length prefix; the number is written big-endian with
        // no sign byte.
        var dataSpan = writer.GetSpan(bigInt.GetByteCount(isUnsigned: true) + 2); //pad up to account for MSB

        BinaryPrimitives.WriteUInt16BigEndian(dataSpan, length);

        if (!bigInt.TryWriteBytes(dataSpan[2..], out var bytesWritten, isUnsigned: true, isBigEndian: true))
            throw new InvalidOperationException();

        writer.Advance(bytesWritten + 2);
    }

    public static void WriteLength(this IBufferWriter<byte> writer, int length)
    {
        // Per RFC 9580 4.2.1.3
        // < 192           : 1 octet
        // 192 to 8383     : 2 octets
        // > 8 383         : 5 octets
        // We currently don't support >= 4 GiB packet lengths

        if (length < 192)
            writer.WriteByte((byte)length);
        else if (length <= 8383)
        {
            // Two-octet form; for example, a length of 1000 gives len 808, written as 0xC3 0x28.
            int len = length - 192;
            var buffer = writer.GetSpan(2);
            buffer[0] = (byte)((len >>> 8) + 192);
            buffer[1] = (byte)len;
            writer.Advance(2);
        }
        else
        {
            var buffer = writer.GetSpan(5);
            buffer[0] = 0xFF;
            // 0xFF marks the five-octet form; negative lengths are not rejected here.
            BinaryPrimitives.WriteInt32BigEndian(buffer[1..], length);
            writer.Advance(5);
        }
    }

    public static void WriteDateTime(this IBufferWriter<byte> writer, DateTimeOffset dateTimeOffset)
    {
        // write 4-byte timestamp
        var dataSpan = writer.GetSpan(4);
        // Four-octet Unix seconds; times before 1970 or after 2106 do not fit and wrap.
        BinaryPrimitives.WriteUInt32BigEndian(dataSpan, (uint)dateTimeOffset.ToUnixTimeSeconds());
        writer.Advance(4);
    }

    public static BigInteger ModInverse(this BigInteger a, BigInteger m)
    {
        // Fermat inverse, which is only correct when m is prime.
        return BigInteger.ModPow(a, (m - 2), m);
    }
}

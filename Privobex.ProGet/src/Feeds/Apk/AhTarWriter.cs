/*
 * Builds the pieces of a tar archive on a stream: 512-byte header blocks for entries, all-zero
 * blocks, and zero padding after entry data up to the next 512-byte boundary. A header from
 * WriteEntry is itself one whole block, so writing header, then the data, then CompleteEntry with
 * the data length keeps the stream block-aligned. Each method rents a scratch buffer from the
 * shared ArrayPool and returns it after the write.
 */
using System.Buffers;

namespace Privobex.ProGet.Feeds.Apk;

internal static class AhTarWriter
{
    private static ReadOnlySpan<byte> DefaultFileMode => "644"u8;

    public static void WriteEntry(Stream stream, string name, long fileSize, DateTime timestamp, ReadOnlySpan<byte> fileMode = default, uint owner = 0, uint group = 0)
    {
        // The name field is the first 100 bytes of the header; ASCII encoding gives one byte per
        // character, so a character count is enough for the check.
        if (name.Length > 100)
            throw new ArgumentException("File name cannot exceed 100 characters.");

        if (fileMode.IsEmpty)
            fileMode = DefaultFileMode;

        byte[] entryData = ArrayPool<byte>.Shared.Rent(512);
        var span = entryData.AsSpan(0, 512);
        span.Clear();
        System.Text.Encoding.ASCII.GetBytes(name.AsSpan(), span);

        // The mode field is 7 digits at offset 100, right-aligned with leading zeros, so "644"
        // becomes "0000644"; fileMode may be at most 7 bytes.
        var modeSlice = span.Slice(100, 7);
        modeSlice.Fill((byte)'0');
        fileMode.CopyTo(modeSlice.Slice(modeSlice.Length - fileMode.Length));

        WriteOctal(span.Slice(108, 7), owner);
        WriteOctal(span.Slice(116, 7), group);
        WriteOctal(span.Slice(124, 11), (ulong)fileSize);
        // Seconds since the Unix epoch, in octal.
        WriteOctal(span.Slice(136, 11), (ulong)(timestamp - DateTime.UnixEpoch).Ticks / TimeSpan.TicksPerSecond);
        // The checksum field must count as spaces while the sum is taken.
        span.Slice(148, 8).Fill((byte)' ');
        span[156] = (byte)'0';
        "ustar  "u8.CopyTo(span.Slice(257));

        // The sum of all 512 bytes is at most 130560, which fits in 6 octal digits.
        uint checksum = 0;
        foreach (byte b in span)
            checksum += b;

        WriteOctal(span.Slice(148, 6), checksum);
        span[154] = 0; // Null terminator needed based on POSIX.1-1996/ISO-IEC 9945-1:1996

        stream.Write(span);

        ArrayPool<byte>.Shared.Return(entryData);
    }
    public static void WriteNullEntry(Stream stream)
    {
        byte[] data = ArrayPool<byte>.Shared.Rent(512);
        var span = data.AsSpan(0, 512);
        span.Clear();
        stream.Write(span);
        ArrayPool<byte>.Shared.Return(data);
    }

    public static void CompleteEntry(Stream stream, long length)
    {
        // For example, length 1000 leaves 488 bytes in the last block, so 24 zero bytes are
        // written; an exact multiple writes nothing.
        int remainder = (int)(length % 512);
        if (remainder > 0)
        {
            byte[] data = ArrayPool<byte>.Shared.Rent(512 - remainder);
            var span = data.AsSpan(0, 512 - remainder);
            span.Clear();
            stream.Write(span);
            ArrayPool<byte>.Shared.Return(data);
        }
    }

    /// <summary>
    /// Writes digits from the right and leaves '0' characters in front, so 420 in 7 bytes gives
    /// "0000644".
    /// </summary>
    private static void WriteOctal(Span<byte> buffer, ulong value)
    {
        buffer.Fill((byte)'0');
        for (int i = buffer.Length - 1; value != 0; value /= 8)
            buffer[i--] = (byte)('0' + (value % 8));
    }
}

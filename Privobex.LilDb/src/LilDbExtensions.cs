using System.IO.MemoryMappedFiles;

namespace Privobex.LilDb;

internal static class LilDbExtensions
{
    /// <summary>
    /// Returns the view's bytes from offset to the end of the view, capped at int.MaxValue bytes.
    /// The span is valid only until the view is disposed.
    /// </summary>
    public static unsafe ReadOnlySpan<byte> AsSpan(this MemoryMappedViewAccessor view, long offset)
    {
        byte* pointer = null;
        view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
        // The view itself keeps the mapping alive, so the handle is released at once.
        view.SafeMemoryMappedViewHandle.ReleasePointer();

        return new ReadOnlySpan<byte>(pointer + view.PointerOffset + offset, (int)Math.Min(view.Capacity - offset, int.MaxValue));
    }

    /// <summary>
    /// Same encoding as BinaryWriter.Write7BitEncodedInt; returns the number of bytes written.
    /// </summary>
    public static int Write7BitEncodedInt(this Span<byte> buffer, int value)
    {
        uint remaining = (uint)value;
        int index = 0;
        while (remaining > 0x7Fu)
        {
            buffer[index++] = (byte)(remaining | 0x80u);
            remaining >>= 7;
        }

        buffer[index++] = (byte)remaining;
        return index;
    }

    /// <summary>
    /// Same encoding as BinaryReader.Read7BitEncodedInt; bytesRead is the size of the encoding.
    /// </summary>
    public static int Read7BitEncodedInt(this ReadOnlySpan<byte> buffer, out int bytesRead)
    {
        uint result = 0;
        int index = 0;
        byte b;
        do
        {
            b = buffer[index];
            result |= (uint)(b & 0x7F) << (7 * index);
            index++;
        }
        while ((b & 0x80) != 0 && index < 5);

        bytesRead = index;
        return (int)result;
    }
}

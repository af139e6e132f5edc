using System;
using System.Threading;
using Microsoft.Win32.SafeHandles;

#nullable enable

namespace Privobex.Agents.Hosting;

/// <summary>
/// One direction of a SharedMemoryMessenger: size + 8 bytes of the view starting at offset, laid
/// out as |write position (int32)|read position (int32)|size data bytes|. Only the writer moves the
/// write position and only the reader moves the read position, so one writer and one reader, in
/// different processes, need no lock. One byte always stays free so that a full buffer is not
/// mistaken for an empty one.
/// </summary>
internal abstract unsafe class CircularBuffer(SafeMemoryMappedViewHandle handle, int size, long offset)
{
    protected int Size { get; } = size;

    /// <summary>
    /// Must be paired with Release.
    /// </summary>
    protected byte* Acquire()
    {
        byte* view = null;
        handle.AcquirePointer(ref view);
        return view + offset;
    }
    protected void Release() => handle.ReleasePointer();
}

internal sealed unsafe class CircularBufferWriter(SafeMemoryMappedViewHandle handle, int size, long offset) : CircularBuffer(handle, size, offset)
{
    /// <summary>
    /// Copies as much of data as there is room for and returns the number of bytes written.
    /// </summary>
    public int Write(ReadOnlySpan<byte> data)
    {
        var region = this.Acquire();
        try
        {
            var positions = (int*)region;
            var write = Volatile.Read(ref positions[0]);
            var read = Volatile.Read(ref positions[1]);
            var count = Math.Min(data.Length, (read - write - 1 + this.Size) % this.Size);

            var ring = new Span<byte>(region + 8, this.Size);
            var first = Math.Min(count, this.Size - write);
            data[..first].CopyTo(ring[write..]);
            data[first..count].CopyTo(ring);

            Volatile.Write(ref positions[0], (write + count) % this.Size);
            return count;
        }
        finally
        {
            this.Release();
        }
    }
}

internal sealed unsafe class CircularBufferReader(SafeMemoryMappedViewHandle handle, int size, long offset) : CircularBuffer(handle, size, offset)
{
    /// <summary>
    /// Copies as many waiting bytes as fit in buffer and returns the number read; 0 when empty.
    /// </summary>
    public int Read(Span<byte> buffer)
    {
        var region = this.Acquire();
        try
        {
            var positions = (int*)region;
            var write = Volatile.Read(ref positions[0]);
            var read = Volatile.Read(ref positions[1]);
            var count = Math.Min(buffer.Length, (write - read + this.Size) % this.Size);

            var ring = new Span<byte>(region + 8, this.Size);
            var first = Math.Min(count, this.Size - read);
            ring.Slice(read, first).CopyTo(buffer);
            ring[..(count - first)].CopyTo(buffer[first..]);

            Volatile.Write(ref positions[1], (read + count) % this.Size);
            return count;
        }
        finally
        {
            this.Release();
        }
    }
}

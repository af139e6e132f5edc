/*
 * Growable byte buffer on pooled arrays: callers take a span or memory past the written bytes,
 * fill it, then Advance by what they wrote; Data exposes that prefix, Reset reuses the array and
 * Dispose returns it to the pool.
 */
using System.Buffers;

namespace Privobex.LilPgp;

internal sealed class MiniBufferWriter : IBufferWriter<byte>, IDisposable
{
    public MiniBufferWriter(int initialCapacity = 1024)
    {
        this.buffer = ArrayPool<byte>.Shared.Rent(initialCapacity);
    }

    private byte[] buffer;
    private int length;
    private bool disposed;

    public ReadOnlySpan<byte> Data => this.buffer.AsSpan(0, this.length);

    public void Advance(int count) => this.length += count;

    public void Reset() => this.length = 0;

    public void Dispose()
    {
        if (!this.disposed)
        {
            ArrayPool<byte>.Shared.Return(this.buffer);
            this.disposed = true;
        }
    }

    public Memory<byte> GetMemory(int sizeHint = 0)
    {
        this.EnsureCapacity(sizeHint);
        return this.buffer.AsMemory(this.length);
    }
    public Span<byte> GetSpan(int sizeHint = 0)
    {
        this.EnsureCapacity(sizeHint);
        return this.buffer.AsSpan(this.length);
    }

    private void EnsureCapacity(int minSize)
    {
        var remaining = this.buffer.Length - this.length;
        // Growing when no byte remains means a size hint of zero still yields at least one
        // writable byte.
        if (remaining < 1 || remaining < minSize)
        {
            // At least doubles: a 16-byte array holding 10 bytes with hint 8 asks for max(24, 32)
            // = 32, copying only the 10 written bytes.
            var newBuffer = ArrayPool<byte>.Shared.Rent(int.Max(this.buffer.Length + minSize, this.buffer.Length * 2));
            this.buffer.AsSpan(0, this.length).CopyTo(newBuffer);

            ArrayPool<byte>.Shared.Return(this.buffer);
            this.buffer = newBuffer;
        }
    }
}

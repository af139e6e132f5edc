using System.Buffers;
using System.IO;
using System.Threading;

#nullable enable

namespace Privobex.Agents.Hosting;

/// <summary>
/// Read-only stream over the first length bytes of an array rented from ArrayPool.Shared; the
/// array goes back to the pool when the stream is disposed.
/// </summary>
internal sealed class PooledMemoryStream(byte[] buffer, int length) : MemoryStream(buffer, 0, length, false)
{
    private byte[]? pooled = buffer;

    protected override void Dispose(bool disposing)
    {
        if (disposing && Interlocked.Exchange(ref this.pooled, null) is { } array)
            ArrayPool<byte>.Shared.Return(array);

        base.Dispose(disposing);
    }
}

using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Agents;

/// <summary>
/// Integers on the wire are 4 bytes, little-endian, like BinaryWriter writes them.
/// </summary>
internal static class StreamExtensions
{
    private static readonly TimeSpan BlockReadTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Throws EndOfStreamException if the stream ends before 4 bytes are read.
    /// </summary>
    public static int ReadInt32(this Stream stream)
    {
        Span<byte> buffer = stackalloc byte[4];
        stream.ReadExactly(buffer);
        return BinaryPrimitives.ReadInt32LittleEndian(buffer);
    }
    public static void WriteInt32(this Stream stream, int value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
        stream.Write(buffer);
    }
    public static Task WriteInt32Async(this Stream stream, int value, CancellationToken cancellationToken)
    {
        var buffer = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
        return stream.WriteAsync(buffer, cancellationToken).AsTask();
    }

    /// <summary>
    /// Reads until count bytes have arrived or the stream ends, and returns the number read: 0 at
    /// end of stream, less than count if the stream ended partway.
    /// </summary>
    public static ValueTask<int> ReadBlockAsync(this Stream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => stream.ReadAtLeastAsync(buffer.AsMemory(offset, count), count, throwOnEndOfStream: false, cancellationToken);
    /// <summary>
    /// ReadBlockAsync that throws TimeoutException if the block has not arrived within 30 seconds.
    /// </summary>
    public static async Task<int> ReadBlockTimeoutAsync(this Stream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(BlockReadTimeout);
        try
        {
            return await stream.ReadBlockAsync(buffer, offset, count, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException("Timed out while reading from the stream.", ex);
        }
    }

    /// <summary>
    /// Completes when the handle is signaled; cancelled when the token is.
    /// </summary>
    public static Task AsTask(this WaitHandle handle, CancellationToken cancellationToken)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var wait = ThreadPool.RegisterWaitForSingleObject(handle, (_, _) => tcs.TrySetResult(), null, Timeout.Infinite, true);
        var cancellation = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
        tcs.Task.ContinueWith(_ =>
        {
            wait.Unregister(null);
            cancellation.Dispose();
        }, TaskScheduler.Default);
        return tcs.Task;
    }
}

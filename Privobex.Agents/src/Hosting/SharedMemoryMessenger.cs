/*
 * Passes length-prefixed messages between two processes through one named memory-mapped region
 * split into two circular buffers, one for each direction. The creating side writes to the first
 * half and reads from the second; the connecting side does the reverse, so each writer feeds the
 * other side's reader. Senders take a lock, write a 4-byte length and then the body, and signal
 * the peer. Receivers read the length, then read the body into a pooled array. On Windows, named
 * auto-reset events wake the reader; elsewhere the reader polls. Disposing cancels pending waits
 * and releases the handles.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.Hosting;

/// <summary>
/// Implements message passing with named shared memory buffers.
/// </summary>
internal sealed class SharedMemoryMessenger : IAgentMessenger, IDisposable
{
    /// <summary>
    /// Capacity of each direction's circular buffer. The mapped region is (bufferSize + 8) * 2
    /// bytes.
    /// </summary>
    public const int DefaultBufferSize = 1024 * 1024;

    private readonly System.IO.MemoryMappedFiles.MemoryMappedFile file;
    private readonly System.IO.MemoryMappedFiles.MemoryMappedViewAccessor viewAccessor;
    private readonly CircularBufferWriter writer;
    private readonly CircularBufferReader reader;
    /// <summary>
    /// Created only on Windows; when they are null, reads fall back to polling.
    /// </summary>
    private readonly EventWaitHandle? writerDataAvailable, readerDataAvailable;
    private readonly string mappedFileName;
    /// <summary>
    /// Serializes senders so that one message's length prefix and body never interleave with
    /// another message.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new(1, 1);
    /// <summary>
    /// Cancelled on dispose and linked into the waits, so pending reads and sends end.
    /// </summary>
    private readonly CancellationTokenSource disposeSource = new();
    private bool disposed;

    private SharedMemoryMessenger(string name, int bufferSize, bool server, string? userName = null)
    {
        mappedFileName = name;

        if (server)
        {

            // Example: bufferSize 1048576 maps 2097168 bytes; this side writes at offset 0 and
            // reads at offset 1048584.
            this.file = CreateMemoryMappedFile(name, (bufferSize + 8) * 2);

            this.viewAccessor = this.file.CreateViewAccessor();
            this.writer = new CircularBufferWriter(this.viewAccessor.SafeMemoryMappedViewHandle, bufferSize, 0);
            this.reader = new CircularBufferReader(this.viewAccessor.SafeMemoryMappedViewHandle, bufferSize, bufferSize + 8);

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // The digits are appended as text, giving the name followed by 1 (server writes,
                // client reads) and the name followed by 2 (the reverse).
                this.writerDataAvailable = new EventWaitHandle(false, EventResetMode.AutoReset, name + 1, out _);
                this.readerDataAvailable = new EventWaitHandle(false, EventResetMode.AutoReset, name + 2, out _);
            }
        }
        else
        {
            this.file = OpenMemoryMappedFile(name);

            this.viewAccessor = this.file.CreateViewAccessor();
            // The offsets mirror the server's. bufferSize must equal the server's value, because
            // it is not read from the shared region.
            this.writer = new CircularBufferWriter(this.viewAccessor.SafeMemoryMappedViewHandle, bufferSize, bufferSize + 8);
            this.reader = new CircularBufferReader(this.viewAccessor.SafeMemoryMappedViewHandle, bufferSize, 0);

            if (OperatingSystem.IsWindows())
            {
                // Swapped relative to the server, so this writer sets the event that the server's
                // reader waits on.
                this.writerDataAvailable = EventWaitHandle.OpenExisting(name + 2);
                this.readerDataAvailable = EventWaitHandle.OpenExisting(name + 1);
            }
        }
    }

    public async Task<Stream?> GetNextMessageAsync()
    {
        ObjectDisposedException.ThrowIf(this.disposed, this);

        var buffer = ArrayPool<byte>.Shared.Rent(4096);

        // Waiting for the first prefix bytes is bounded only by disposal, so an idle channel waits
        // indefinitely. Once part of the prefix has arrived, each further read must finish within
        // 30 seconds.
        var read = await this.ReadAsync(buffer.AsMemory(0, 4), this.disposeSource.Token).ConfigureAwait(false);

        while (read < 4)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(this.disposeSource.Token, cts.Token);
            var readSegment = await this.ReadAsync(buffer.AsMemory(read, 4 - read), linked.Token).ConfigureAwait(false);
            read += readSegment;
        }

        var length = BitConverter.ToInt32(buffer, 0);

        // A zero length yields an empty stream and a negative length yields null; both cases
        // return the rented array to the pool.
        if (length == 0)
        {
            ArrayPool<byte>.Shared.Return(buffer);
            return Stream.Null;
        }
        else if (length < 0)
        {
            ArrayPool<byte>.Shared.Return(buffer);
            return null;
        }

        read = 0;
        do
        {
            // A full array is replaced by one up to twice as large, capped at length. Example:
            // length 10000 with a 4096-byte array fills 4096, grows to 8192, then to at least
            // 10000 for the last 1808 bytes.
            if (read == buffer.Length)
            {
                var larger = ArrayPool<byte>.Shared.Rent((int)Math.Min(length, buffer.Length * 2L));
                buffer.AsSpan(0, read).CopyTo(larger);
                ArrayPool<byte>.Shared.Return(buffer);
                buffer = larger;
            }

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(this.disposeSource.Token, cts.Token);
            var readSegment = await this.ReadAsync(buffer.AsMemory(read, Math.Min(length, buffer.Length) - read), linked.Token).ConfigureAwait(false);
            read += readSegment;

        } while (read < length);

        // The rented array passes to the stream rather than back to the pool, and length bounds
        // the readable bytes.
        return new PooledMemoryStream(buffer, length);
    }
    /// <summary>
    /// The 30-second limit covers the whole send, including waiting for the lock and for buffer
    /// space.
    /// </summary>
    public async Task SendMessageAsync(Stream stream)
    {
        ObjectDisposedException.ThrowIf(this.disposed, this);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await this.SendMessageAsync(stream, cts.Token).ConfigureAwait(false);
    }
    public async Task SendMessageAsync(ReadOnlyMemory<byte> data, Stream payload)
    {
        ObjectDisposedException.ThrowIf(this.disposed, this);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await this.SendMessageAsync(data, payload, cts.Token).ConfigureAwait(false);
    }

    public async Task SendMessageAsync(Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ObjectDisposedException.ThrowIf(this.disposed, this);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(this.disposeSource.Token, cancellationToken);

        try
        {
            await this.sendLock.WaitAsync(cts.Token).ConfigureAwait(false);

            try
            {
                // Only the bytes from the current position onward are sent, and the prefix carries
                // that count as a little-endian int.
                var length = stream.Length - stream.Position;

                // One array serves both the 4-byte prefix and the body chunks. Small messages get
                // a small rental; larger ones are read in chunks of up to 4096 bytes.
                var buffer = ArrayPool<byte>.Shared.Rent(Math.Min((int)length + 4, 4096));

                try
                {
                    BinaryPrimitives.WriteInt32LittleEndian(buffer, (int)length);
                    await this.WriteAsync(buffer.AsMemory(0, 4), cts.Token).ConfigureAwait(false);

                    while (length > 0)
                    {
                        var segmentSize = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length)), cts.Token).ConfigureAwait(false);
                        // If the stream ends before length bytes have been read, the loop stops
                        // early.
                        if (segmentSize <= 0)
                            break;

                        length -= segmentSize;

                        await this.WriteAsync(buffer.AsMemory(0, segmentSize), cts.Token).ConfigureAwait(false);
                    }
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }

                // The peer is signalled once per message, after the whole body has been written.
                this.writerDataAvailable?.Set();
            }
            finally
            {
                // After dispose the semaphore is itself disposed, so releasing it is skipped.
                if (!this.disposed)
                    this.sendLock.Release();
            }
        }
        catch (OperationCanceledException) when (this.disposed)
        {
        }
    }
    public async Task SendMessageAsync(ReadOnlyMemory<byte> header, Stream payload, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(this.disposed, this);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(this.disposeSource.Token, cancellationToken);

        try
        {
            await this.sendLock.WaitAsync(cts.Token).ConfigureAwait(false);

            try
            {
                var length = payload.Length - payload.Position;

                var buffer = ArrayPool<byte>.Shared.Rent(4);

                try
                {
                    // The prefix covers the header plus the remaining payload, written in host
                    // byte order; for example, a 16-byte header and 1000 payload bytes give 1016.
                    BitConverter.TryWriteBytes(buffer, header.Length + (int)length);
                    await this.WriteAsync(buffer.AsMemory(0, 4), cts.Token).ConfigureAwait(false);
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }

                if (!header.IsEmpty)
                    await this.WriteAsync(header, cancellationToken).ConfigureAwait(false);

                if (payload.Length > 0)
                {
                    var payloadBuffer = ArrayPool<byte>.Shared.Rent(Math.Min((int)length, 80 * 1024));
                    try
                    {
                        while (true)
                        {
                            // Reads until the payload stream reports its end, in chunks of up to
                            // 80 KiB.
                            var segmentSize = await payload.ReadAsync(payloadBuffer, cancellationToken).ConfigureAwait(false);
                            if (segmentSize <= 0)
                                break;

                            await this.WriteAsync(payloadBuffer.AsMemory(0, segmentSize), cancellationToken).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(payloadBuffer);
                    }
                }

                this.writerDataAvailable?.Set();
            }
            finally
            {
                if (!this.disposed)
                    this.sendLock.Release();
            }
        }
        catch (OperationCanceledException) when (this.disposed)
        {
        }
    }
    public void Dispose() => this.Dispose(true);

    /// <summary>
    /// Creates the region and, on Windows, the events. The peer must call Connect with the same
    /// name and bufferSize.
    /// </summary>
    public static SharedMemoryMessenger Create(string name, int bufferSize, string? connectingUserName = null)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentNullException(nameof(name));

        return new SharedMemoryMessenger(name, bufferSize, server: true, connectingUserName);
    }
    public static SharedMemoryMessenger Connect(string name, int bufferSize)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentNullException(nameof(name));

        return new SharedMemoryMessenger(name, bufferSize, server: false);
    }

    private static System.IO.MemoryMappedFiles.MemoryMappedFile CreateMemoryMappedFile(string name, long capacity)
    {
        // because of https://github.com/dotnet/runtime/issues/46839, we can't pass an inheritable file handle, so we must do it manually on linux

        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            // CreateNew throws if a mapping with this name already exists.
            return System.IO.MemoryMappedFiles.MemoryMappedFile.CreateNew(
                name,
                capacity,
                System.IO.MemoryMappedFiles.MemoryMappedFileAccess.ReadWrite,
                System.IO.MemoryMappedFiles.MemoryMappedFileOptions.None,
                System.IO.HandleInheritability.None
            );
        }
        else
        {
            // Off Windows the name is a file path. Any existing file there is overwritten and
            // sized to capacity before it is mapped.
            using (var tempFile = System.IO.File.Create(name))
            {
                // set the file length to the desired capacity
                tempFile.SetLength(capacity);
            }

            return System.IO.MemoryMappedFiles.MemoryMappedFile.CreateFromFile(name);
        }
    }
    private static System.IO.MemoryMappedFiles.MemoryMappedFile OpenMemoryMappedFile(string name)
    {
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            return System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(name, System.IO.MemoryMappedFiles.MemoryMappedFileRights.ReadWrite);
        }
        else
        {
            // Opens the file already at that path, which the creating side must have sized.
            return System.IO.MemoryMappedFiles.MemoryMappedFile.CreateFromFile(name);
        }
    }

    /// <summary>
    /// Returns once at least one byte is available, possibly fewer than requested, so callers loop
    /// until they have what they need.
    /// </summary>
    private async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var segmentSize = this.reader.Read(buffer.Span);

        while (segmentSize == 0)
        {
            // Waits for the peer's signal when events exist, and otherwise polls every 5 ms.
            if (this.readerDataAvailable != null)
            {
                await this.readerDataAvailable.AsTask(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await Task.Delay(5, cancellationToken).ConfigureAwait(false);
            }

            segmentSize = this.reader.Read(buffer.Span);
        }

        return segmentSize;
    }
    /// <summary>
    /// Writes what fits, then retries the rest every 50 ms until all of it is written or the wait
    /// is cancelled. Example: 3000 bytes with 1000 free writes 1000 now and the other 2000 in later
    /// passes.
    /// </summary>
    private async Task WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
    {
        var segmentSize = this.writer.Write(buffer.Span);

        for (var remaining = buffer.Slice(segmentSize); !remaining.IsEmpty; remaining = remaining.Slice(segmentSize))
        {
            await Task.Delay(50, cancellationToken).ConfigureAwait(false);

            segmentSize = this.writer.Write(remaining.Span);

            // When nothing fits, the peer is signalled again so that it wakes and drains the
            // buffer.
            if (segmentSize == 0)
                this.writerDataAvailable?.Set();
        }
    }

    private void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            if (disposing)
            {
                // Cancelling first ends pending reads and writes before their handles are
                // disposed. Each step is guarded so that one failure does not stop the rest.
                try { this.disposeSource.Cancel(); } catch { }
                try { this.writerDataAvailable?.Dispose(); } catch { }
                try { this.readerDataAvailable?.Dispose(); } catch { }
                try { this.viewAccessor.Dispose(); } catch { }
                try { this.file.Dispose(); } catch { }
                try { this.sendLock.Dispose(); } catch { }
                try { this.disposeSource.Dispose(); } catch { }

                // Unix based OS will require us to delete the file manually
                if (!OperatingSystem.IsWindows())
                {
                    try
                    {
                        // Each instance, server or client, deletes the backing file on dispose.
                        System.IO.File.Delete(this.mappedFileName);
                    }
                    catch { }
                }
            }

            this.disposed = true;
        }
    }
}

// Stands in for the stream wrappers of the maker's core library (Privobex.IO): PositionStream,
// DisposingStream, UndisposableStream, SlimMemoryStream, ReadOnlyMemoryStream and
// RandomAccessBufferedStream.
namespace Privobex.IO;

/// <summary>
/// Passes everything to the inner stream, which it owns.
/// </summary>
public abstract class WrappedStream(Stream inner) : Stream
{
    protected Stream Inner { get; } = inner;

    public override bool CanRead => this.Inner.CanRead;
    public override bool CanSeek => this.Inner.CanSeek;
    public override bool CanWrite => this.Inner.CanWrite;
    public override long Length => this.Inner.Length;
    public override long Position
    {
        get => this.Inner.Position;
        set => this.Inner.Position = value;
    }

    public override int Read(byte[] buffer, int offset, int count) => this.Read(buffer.AsSpan(offset, count));
    public override int Read(Span<byte> buffer) => this.Inner.Read(buffer);
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => this.Inner.ReadAsync(buffer, cancellationToken);
    public override void Write(byte[] buffer, int offset, int count) => this.Inner.Write(buffer, offset, count);
    public override void Write(ReadOnlySpan<byte> buffer) => this.Inner.Write(buffer);
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.Inner.WriteAsync(buffer, offset, count, cancellationToken);
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) => this.Inner.WriteAsync(buffer, cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => this.Inner.Seek(offset, origin);
    public override void SetLength(long value) => this.Inner.SetLength(value);
    public override void Flush() => this.Inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => this.Inner.FlushAsync(cancellationToken);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            this.Inner.Dispose();

        base.Dispose(disposing);
    }
}

/// <summary>
/// Counts the bytes read and written so a stream that cannot seek (a network response) still
/// reports its Position, and its Length when that is known.
/// </summary>
public sealed class PositionStream(Stream inner, long? length = null) : WrappedStream(inner)
{
    private long position;

    public override long Length => length ?? this.Inner.Length;
    public override long Position
    {
        get => this.Inner.CanSeek ? this.Inner.Position : this.position;
        set
        {
            this.Inner.Position = value;
            this.position = value;
        }
    }

    public override int Read(Span<byte> buffer)
    {
        int n = this.Inner.Read(buffer);
        this.position += n;
        return n;
    }
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        int n = await this.Inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        this.position += n;
        return n;
    }
    public override void Write(byte[] buffer, int offset, int count) => this.Write(buffer.AsSpan(offset, count));
    public override void Write(ReadOnlySpan<byte> buffer)
    {
        this.Inner.Write(buffer);
        this.position += buffer.Length;
    }
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        await this.Inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        this.position += buffer.Length;
    }
    public override long Seek(long offset, SeekOrigin origin) => this.position = this.Inner.Seek(offset, origin);
}

/// <summary>
/// Also disposes another object (the response the stream came from) when disposed.
/// </summary>
public sealed class DisposingStream(Stream inner, IDisposable? owner) : WrappedStream(inner)
{
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
            owner?.Dispose();
    }
}

/// <summary>
/// Leaves the inner stream open when disposed, for readers that dispose the stream they are given.
/// </summary>
public sealed class UndisposableStream(Stream inner) : WrappedStream(inner)
{
    protected override void Dispose(bool disposing)
    {
    }
}

public sealed class SlimMemoryStream : MemoryStream
{
    public SlimMemoryStream()
    {
    }
    /// <summary>
    /// Over the whole buffer, without copying it.
    /// </summary>
    public SlimMemoryStream(byte[] buffer, bool writable, bool publiclyVisible) : base(buffer, 0, buffer.Length, writable, publiclyVisible)
    {
    }

    /// <summary>
    /// A copy of the whole contents, positioned at the start; a writable copy can grow.
    /// </summary>
    public SlimMemoryStream CreateCopy(bool writable)
    {
        if (!writable)
            return new SlimMemoryStream(this.ToArray(), false, true);

        var copy = new SlimMemoryStream();
        copy.Write(this.ToArray());
        copy.Position = 0;
        return copy;
    }
}

/// <summary>
/// Reads a block of memory without copying it.
/// </summary>
public sealed class ReadOnlyMemoryStream(ReadOnlyMemory<byte> data) : Stream
{
    private int position;

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => false;
    public override long Length => data.Length;
    public override long Position
    {
        get => this.position;
        set => this.position = (int)Math.Clamp(value, 0, data.Length);
    }

    public override int Read(byte[] buffer, int offset, int count) => this.Read(buffer.AsSpan(offset, count));
    public override int Read(Span<byte> buffer)
    {
        int n = Math.Min(buffer.Length, data.Length - this.position);
        data.Span.Slice(this.position, n).CopyTo(buffer);
        this.position += n;
        return n;
    }
    public override long Seek(long offset, SeekOrigin origin) => this.Position = origin switch
    {
        SeekOrigin.Begin => offset,
        SeekOrigin.Current => this.position + offset,
        _ => data.Length + offset
    };
    public override void Flush()
    {
    }
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}

/// <summary>
/// A read buffer in front of a seekable stream that is kept across seeks within it, for readers
/// that jump back and forth (zip directories).
/// </summary>
public sealed class RandomAccessBufferedStream(Stream inner, int bufferSize) : WrappedStream(inner)
{
    private readonly byte[] buffer = new byte[bufferSize];
    private long bufferStart = -1;
    private int bufferLength;
    private long position = inner.Position;

    public override bool CanWrite => false;
    public override long Position
    {
        get => this.position;
        set => this.position = value;
    }

    public override int Read(Span<byte> destination)
    {
        if (this.bufferStart < 0 || this.position < this.bufferStart || this.position >= this.bufferStart + this.bufferLength)
        {
            this.Inner.Position = this.position;
            this.bufferStart = this.position;
            this.bufferLength = this.Inner.ReadAtLeast(this.buffer, this.buffer.Length, false);
            if (this.bufferLength == 0)
                return 0;
        }

        int offset = (int)(this.position - this.bufferStart);
        int n = Math.Min(destination.Length, this.bufferLength - offset);
        this.buffer.AsSpan(offset, n).CopyTo(destination);
        this.position += n;
        return n;
    }
    public override ValueTask<int> ReadAsync(Memory<byte> destination, CancellationToken cancellationToken = default) => ValueTask.FromResult(this.Read(destination.Span));
    public override long Seek(long offset, SeekOrigin origin) => this.position = origin switch
    {
        SeekOrigin.Begin => offset,
        SeekOrigin.Current => this.position + offset,
        _ => this.Inner.Length + offset
    };
    public override void Write(ReadOnlySpan<byte> buffer) => throw new NotSupportedException();
}

// Stands in for Privobex.IO.TemporaryStream from the maker's core library: a read/write, seekable
// scratch stream that stays in memory while small and moves to a temporary file (deleted on
// dispose) once it grows.
namespace Privobex.IO;

public sealed class TemporaryStream : Stream
{
    /// <summary>
    /// Larger contents are kept in a file.
    /// </summary>
    private const long MemoryLimit = 1024 * 1024;
    private Stream inner;

    /// <summary>
    /// A stream for about that many bytes: in a file from the start when they would not fit in memory.
    /// </summary>
    public TemporaryStream(long? expectedSize = null) => this.inner = expectedSize > MemoryLimit ? CreateFile() : new MemoryStream();

    public static TemporaryStream Create(long? expectedSize = null) => new(expectedSize);

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => true;
    public override long Length => this.inner.Length;
    public override long Position
    {
        get => this.inner.Position;
        set => this.inner.Position = value;
    }

    public override int Read(byte[] buffer, int offset, int count) => this.inner.Read(buffer, offset, count);
    public override int Read(Span<byte> buffer) => this.inner.Read(buffer);
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => this.inner.ReadAsync(buffer, cancellationToken);
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.inner.ReadAsync(buffer, offset, count, cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => this.inner.Seek(offset, origin);
    public override void Flush() => this.inner.Flush();

    public override void SetLength(long value)
    {
        this.EnsureRoom(value);
        this.inner.SetLength(value);
    }
    public override void Write(byte[] buffer, int offset, int count) => this.Write(buffer.AsSpan(offset, count));
    public override void Write(ReadOnlySpan<byte> buffer)
    {
        this.EnsureRoom(this.inner.Position + buffer.Length);
        this.inner.Write(buffer);
    }
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        this.EnsureRoom(this.inner.Position + buffer.Length);
        return this.inner.WriteAsync(buffer, cancellationToken);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            this.inner.Dispose();

        base.Dispose(disposing);
    }

    private void EnsureRoom(long length)
    {
        if (length <= MemoryLimit || this.inner is not MemoryStream memory)
            return;

        var file = CreateFile();
        var position = memory.Position;
        memory.Position = 0;
        memory.CopyTo(file);
        file.Position = position;
        memory.Dispose();
        this.inner = file;
    }

    private static FileStream CreateFile() => new(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
}

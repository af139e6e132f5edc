using System;
using System.IO;

#nullable enable

namespace Privobex.Agents;

/// <summary>
/// Shows a stream from a fixed offset on: position 0 and the length are counted from that offset.
/// Reads and writes go to the inner stream at its current position, and disposing this disposes it.
/// </summary>
internal class OffsetStream(Stream stream, long offset) : Stream
{
    public override bool CanRead => stream.CanRead;
    public override bool CanSeek => stream.CanSeek;
    public override bool CanWrite => stream.CanWrite;
    public override long Length => stream.Length - offset;
    public override long Position
    {
        get => stream.Position - offset;
        set => stream.Position = value + offset;
    }

    public override void Flush() => stream.Flush();
    public override int Read(byte[] buffer, int index, int count) => stream.Read(buffer, index, count);
    public override void Write(byte[] buffer, int index, int count) => stream.Write(buffer, index, count);
    public override long Seek(long position, SeekOrigin origin)
        => stream.Seek(origin == SeekOrigin.Begin ? position + offset : position, origin) - offset;
    public override void SetLength(long value) => stream.SetLength(value + offset);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            stream.Dispose();

        base.Dispose(disposing);
    }
}

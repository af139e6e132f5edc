/*
 * Holds a fixed-size byte buffer. Sizes up to 81920 bytes rent a pooled managed array, and larger
 * sizes allocate unmanaged memory. Span, Memory and GetStream each check the array first and then
 * the native pointer, so callers see the same Size bytes whichever backing was chosen. For the
 * native case, the nested MemoryManager turns the raw pointer into a Memory<byte> by reading back
 * the owner's span and pointer. Dispose returns the array or frees the native block, while the
 * finalizer frees only native memory.
 */
using System.Buffers;
using System.Runtime.InteropServices;

namespace Privobex.ProGet.Feeds.OpenVsx;

internal sealed class BigSignableBuffer : IDisposable
{
  private readonly NativeBuffer? nativeBufferWrapper;
  private byte[]? arrayBuffer;
  private unsafe byte* nativeBuffer;
  private bool disposed;
  public unsafe BigSignableBuffer(int size)
  {
    if (size <= 81920)
    {
      // Rent may return a longer array than asked for, so every accessor slices it down to Size.
      this.arrayBuffer = ArrayPool<byte>.Shared.Rent(size);
    }
    else
    {
      this.nativeBuffer = (byte*)NativeMemory.Alloc((nuint)size);
      this.nativeBufferWrapper = new NativeBuffer(this);
    }

    this.Size = size;
  }
  ~BigSignableBuffer()
  {
    this.Dispose(false);
  }

  public int Size { get; }
  public unsafe Span<byte> Span
  {
    get
    {
      if (this.arrayBuffer != null)
        return this.arrayBuffer.AsSpan(0, this.Size);
      // After disposal both backings are cleared and an empty span is returned.
      if (this.nativeBuffer == null)
        return default;
      return new(this.nativeBuffer, this.Size);
    }
  }
  public Memory<byte> Memory
  {
    get
    {
      if (this.arrayBuffer != null)
        return this.arrayBuffer.AsMemory(0, this.Size);

      if (this.nativeBufferWrapper == null)
        return default;

      return this.nativeBufferWrapper.Memory;
    }
  }
  public unsafe Stream GetStream()
  {
    if (this.arrayBuffer != null)
      return new Privobex.IO.ReadOnlyMemoryStream(this.arrayBuffer.AsMemory(0, this.Size));

    // Reaching here means both backings were cleared by disposal.
    if (this.nativeBuffer == null)
      throw new ObjectDisposedException(nameof(BigSignableBuffer));

    return new UnmanagedMemoryStream(this.nativeBuffer, this.Size);
  }
  public void Dispose()
  {
    this.Dispose(true);
    GC.SuppressFinalize(this);
  }
  private unsafe void Dispose(bool disposing)
  {
    if (!this.disposed)
    {
      // The pooled array is returned only on an explicit Dispose; the finalizer path leaves it
      // alone.
      if (disposing)
      {
        if (this.arrayBuffer != null)
        {
          ArrayPool<byte>.Shared.Return(this.arrayBuffer, false);
          this.arrayBuffer = null;
        }
      }

      if (this.nativeBuffer != null)
      {
        NativeMemory.Free(this.nativeBuffer);
        this.nativeBuffer = null;
      }

      this.disposed = true;
    }
  }

  private sealed class NativeBuffer(BigSignableBuffer owner) : MemoryManager<byte>
  {
    public override Span<byte> GetSpan() => owner.Span;
    public override unsafe MemoryHandle Pin(int elementIndex = 0)
    {
      if (elementIndex >= owner.Size)
        throw new ArgumentOutOfRangeException(nameof(elementIndex));

      // Native memory from NativeMemory.Alloc does not move, so no pin handle is taken and Unpin
      // has nothing to release.
      return new(owner.nativeBuffer + elementIndex, default, null);
    }
    public override void Unpin()
    {
    }
    protected override void Dispose(bool disposing)
    {
    }
  }
}

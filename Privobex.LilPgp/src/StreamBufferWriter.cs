/*
 * Collects IBufferWriter output in a pooled array and writes it to the wrapped stream when room
 * runs short, on Flush, and on Dispose. Callers call GetSpan or GetMemory, fill the returned
 * space, then call Advance.
 */
using System;
using System.Buffers;
using System.IO;

namespace Privobex.LilPgp
{
    internal sealed class StreamBufferWriter : IBufferWriter<byte>, IDisposable
    {
        private readonly Stream stream;
        private byte[] buffer;
        private int bufferPos;
        private bool disposed;

        public StreamBufferWriter(Stream stream)
        {
            this.stream = stream;
            this.buffer = ArrayPool<byte>.Shared.Rent(4096);
        }

        public void Flush()
        {
            if (bufferPos > 0)
            {
                this.stream.Write(this.buffer, 0, bufferPos);
                bufferPos = 0;
            }
        }

        void IBufferWriter<byte>.Advance(int count)
        {
            this.bufferPos += count;
            if (this.bufferPos > this.buffer.Length)
                throw new InvalidOperationException();
        }
        Memory<byte> IBufferWriter<byte>.GetMemory(int sizeHint)
        {
            EnsureCapacity(sizeHint);
            return this.buffer.AsMemory(this.bufferPos);
        }
        Span<byte> IBufferWriter<byte>.GetSpan(int sizeHint)
        {
            EnsureCapacity(sizeHint);
            return this.buffer.AsSpan(this.bufferPos);
        }

        /// <summary>
        /// A zero hint writes out only a full buffer, while a nonzero hint writes out whenever free
        /// space is short. With a 4096-byte array, 4090 bytes used and 10 requested, the 4090 bytes
        /// go out and writing restarts at 0.
        /// </summary>
        private void EnsureCapacity(int bytesRequested)
        {
            if (bytesRequested == 0)
            {
                // no size requested; just make sure there is somewhere to write to
                if (this.bufferPos >= this.buffer.Length)
                {
                    this.stream.Write(this.buffer, 0, this.bufferPos);
                    this.bufferPos = 0;
                }
            }
            else if (this.buffer.Length - this.bufferPos < bytesRequested)
            {
                this.stream.Write(this.buffer, 0, this.bufferPos);
                this.bufferPos = 0;

                // Pending bytes were already written out, so returning the old array loses
                // nothing.
                if (bytesRequested > this.buffer.Length)
                {
                    ArrayPool<byte>.Shared.Return(this.buffer, false);
                    this.buffer = ArrayPool<byte>.Shared.Rent(bytesRequested);
                }
            }
        }

        public void Dispose()
        {
            // The flag makes the array go back to the pool only once.
            if (!this.disposed)
            {
                Flush();
                ArrayPool<byte>.Shared.Return(this.buffer, false);

                this.disposed = true;
            }
        }
    }
}

using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace Privobex.ProGet.Feeds.Docker;

/// <summary>
/// SHA-256 whose running state can be saved and restored, so a blob uploaded in several requests
/// is hashed across them. The state is the eight hash words, the byte count so far and the bytes of
/// the unfinished 64-byte block.
/// </summary>
internal sealed class SerializableSHA256 : HashAlgorithm
{
    private static readonly uint[] K =
    [
        0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
        0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
        0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
        0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
        0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
        0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
        0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
        0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2
    ];

    private readonly uint[] h = new uint[8];
    private readonly byte[] pending = new byte[64];
    private ulong length;

    public SerializableSHA256()
    {
        this.HashSizeValue = 256;
        this.Initialize();
    }

    public override void Initialize()
    {
        uint[] initial = [0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19];
        initial.CopyTo(this.h, 0);
        this.length = 0;
    }

    /// <summary>
    /// Restores a state from <see cref="GetState"/>; null starts a new hash.
    /// </summary>
    public void Initialize(byte[]? state)
    {
        this.Initialize();
        if (state == null)
            return;

        if (state.Length < 40)
            throw new ArgumentException("Invalid hash state.", nameof(state));

        for (int i = 0; i < 8; i++)
            this.h[i] = BinaryPrimitives.ReadUInt32BigEndian(state.AsSpan(i * 4));
        this.length = BinaryPrimitives.ReadUInt64BigEndian(state.AsSpan(32));
        var pendingCount = (int)(this.length % 64);
        if (state.Length != 40 + pendingCount)
            throw new ArgumentException("Invalid hash state.", nameof(state));
        state.AsSpan(40).CopyTo(this.pending);
    }

    public byte[] GetState()
    {
        var pendingCount = (int)(this.length % 64);
        var state = new byte[40 + pendingCount];
        for (int i = 0; i < 8; i++)
            BinaryPrimitives.WriteUInt32BigEndian(state.AsSpan(i * 4), this.h[i]);
        BinaryPrimitives.WriteUInt64BigEndian(state.AsSpan(32), this.length);
        this.pending.AsSpan(0, pendingCount).CopyTo(state.AsSpan(40));
        return state;
    }

    protected override void HashCore(byte[] array, int ibStart, int cbSize)
    {
        var data = array.AsSpan(ibStart, cbSize);
        var pendingCount = (int)(this.length % 64);
        this.length += (ulong)cbSize;

        if (pendingCount > 0)
        {
            var take = Math.Min(64 - pendingCount, data.Length);
            data[..take].CopyTo(this.pending.AsSpan(pendingCount));
            data = data[take..];
            if (pendingCount + take < 64)
                return;

            this.ProcessBlock(this.pending);
        }

        while (data.Length >= 64)
        {
            this.ProcessBlock(data[..64]);
            data = data[64..];
        }

        data.CopyTo(this.pending);
    }

    protected override byte[] HashFinal()
    {
        var bitLength = this.length * 8;
        var pendingCount = (int)(this.length % 64);
        // Padding: 0x80, zeros, then the 64-bit message length in bits.
        var padding = new byte[(pendingCount < 56 ? 56 : 120) - pendingCount + 8];
        padding[0] = 0x80;
        BinaryPrimitives.WriteUInt64BigEndian(padding.AsSpan(padding.Length - 8), bitLength);
        this.HashCore(padding, 0, padding.Length);

        var result = new byte[32];
        for (int i = 0; i < 8; i++)
            BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(i * 4), this.h[i]);
        return result;
    }

    private void ProcessBlock(ReadOnlySpan<byte> block)
    {
        Span<uint> w = stackalloc uint[64];
        for (int i = 0; i < 16; i++)
            w[i] = BinaryPrimitives.ReadUInt32BigEndian(block[(i * 4)..]);
        for (int i = 16; i < 64; i++)
        {
            var s0 = BitOperations.RotateRight(w[i - 15], 7) ^ BitOperations.RotateRight(w[i - 15], 18) ^ (w[i - 15] >> 3);
            var s1 = BitOperations.RotateRight(w[i - 2], 17) ^ BitOperations.RotateRight(w[i - 2], 19) ^ (w[i - 2] >> 10);
            w[i] = w[i - 16] + s0 + w[i - 7] + s1;
        }

        uint a = this.h[0], b = this.h[1], c = this.h[2], d = this.h[3], e = this.h[4], f = this.h[5], g = this.h[6], hh = this.h[7];
        for (int i = 0; i < 64; i++)
        {
            var t1 = hh + (BitOperations.RotateRight(e, 6) ^ BitOperations.RotateRight(e, 11) ^ BitOperations.RotateRight(e, 25)) + ((e & f) ^ (~e & g)) + K[i] + w[i];
            var t2 = (BitOperations.RotateRight(a, 2) ^ BitOperations.RotateRight(a, 13) ^ BitOperations.RotateRight(a, 22)) + ((a & b) ^ (a & c) ^ (b & c));
            hh = g;
            g = f;
            f = e;
            e = d + t1;
            d = c;
            c = b;
            b = a;
            a = t1 + t2;
        }

        this.h[0] += a;
        this.h[1] += b;
        this.h[2] += c;
        this.h[3] += d;
        this.h[4] += e;
        this.h[5] += f;
        this.h[6] += g;
        this.h[7] += hh;
    }
}

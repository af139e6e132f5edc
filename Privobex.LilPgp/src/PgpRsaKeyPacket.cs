using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Security.Cryptography;

namespace Privobex.LilPgp;

/// <summary>
/// PGP public/private RSA key-pair packet.
/// </summary>
public abstract class PgpRsaKeyPacket
{
    private byte[]? fingerprint;

    private protected PgpRsaKeyPacket() { }

    /// <summary>
    /// Creation time at which the key was created.
    /// </summary>
    public required DateTimeOffset CreationTime { get; init; }
    /// <summary>
    /// Modulus of the RSA key (n).
    /// </summary>
    public required BigInteger N { get; init; }
    /// <summary>
    /// Public exponent of the RSA key (e).
    /// </summary>
    public required BigInteger E { get; init; }
    /// <summary>
    /// V4 fingerprint of the key packet.
    /// </summary>
    public ReadOnlySpan<byte> Fingerprint => this.fingerprint ??= this.ComputeFingerprint();

    private byte[] ComputeFingerprint()
    {
        using var publicKeyData = new MiniBufferWriter();
        this.WritePublicData(publicKeyData);

        using var buffer = new MiniBufferWriter();
        buffer.WriteByte(0x99);
        // The fingerprint hash input is 0x99, a two-octet length, then the public key body; the
        // SHA-1 result is 20 bytes.
        BinaryPrimitives.WriteUInt16BigEndian(buffer.GetSpan(2), (ushort)publicKeyData.Data.Length);
        buffer.Advance(2);   
        buffer.Write(publicKeyData.Data);

        return SHA1.HashData(buffer.Data);
    }

    internal void WritePublicData(IBufferWriter<byte> writer)
    {
        // write header
        var dataHeaderSpan = writer.GetSpan(6);
        // Version 4 key layout: version byte, four-octet creation time, algorithm byte, then MPIs
        // n and e.
        dataHeaderSpan[0] = 0x04;
        BinaryPrimitives.WriteUInt32BigEndian(dataHeaderSpan[1..], (uint)this.CreationTime.ToUnixTimeSeconds());
        dataHeaderSpan[5] = (byte)PgpPublicKeyAlgorithm.RSA;
        writer.Advance(6);

        // write key content
        writer.WriteMPI(this.N);
        writer.WriteMPI(this.E);
    }
}

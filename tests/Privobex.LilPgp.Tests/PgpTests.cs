using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Privobex.LilPgp;

namespace Privobex.LilPgp.Tests;

public class PgpTests
{
    private static readonly PgpRsaPrivateKeyPacket Key = PgpRsaPrivateKeyPacket.CreatePrivateKey(bits: 2048);

    // A 1024-bit secret key packet made by GnuPG 1.4 with passphrase "correct horse", protected
    // with AES-256 and an iterated+salted SHA-1 S2K: the key is longer than the digest and the IV
    // (one AES block) is shorter than the key.
    private const string GpgProtectedKey = "lQIFBGsedukBBACoAq/enAgX1EOLmB6LdIMWQvRQOCem+FEUPltmu4nLdDod43DjLDsvHG049e65Aweamrw67IHTwWWNAGtW5xEaAamO1pMlFXlXAOM6cj+9+LoXoCBI9IjAgMb787EY7tukHGrzyqUPY6P41JqyYqHKY1baMA79WzviIsrdCbOaZQARAQAB/gkDAqRjzyvxpyLNAAO++K/+Waaz+sQcVnLLGaxFdqV8l+exoigbVszukCPmuWd3x2dBYxF+2hQPR6+07KsmmoKF7h7F8FFo6PmfQCXtKtw/R129/5beriGci54kJHzw/sQ9UTQQ+n+yDeG7o5GE7oIagyVYxdFGAHN7eoS5x4KgZztTeq+0EX1iA9e660eAvyPHwEEn314+bibCgA5BvAFVwoC8pI8bLytpLmadrDEYmbQ6I1WEHJp9o2/qSip2LU5Ka1bRRG3Wz+YWP3AV7zGeOxGEspGQle8Eof7omGGyaIlhP3VUOypsqIt1PSDB5Gd4ixo/5BJUbzJlQMkIASLizg+eFEjL0HczWlzTzQpr5P8WLlQeFkiJjpc3jy4vcKXYnARwnJys8T6bzQVjzMUTiQ740c67HISMrWi2UYPH5jcgA4UZAiQhOEa2nf2TDz/yJ5uX404kEUmtWyS66LsrWjXbxWAX9gvYXjyfwVE91QYPy3B3Zw==";

    [Fact]
    public void ClearTextSign_SignatureVerifiesAgainstPublicKey()
    {
        var output = Encoding.UTF8.GetString(AsciiArmor.ClearTextSign("Origin: x\n-dash line  \nlast"u8, Key, PgpHashAlgorithm.SHA256));
        Assert.StartsWith("-----BEGIN PGP SIGNED MESSAGE-----\nHash: SHA256\n\nOrigin: x\n- -dash line\nlast\n-----BEGIN PGP SIGNATURE-----\n", output);

        var message = PgpMessage.Load(Encoding.UTF8.GetBytes(output[output.IndexOf("-----BEGIN PGP SIGNATURE")..]));
        Assert.True(message.TryGetPacket<PgpSignaturePacket>(out var sig));
        Assert.Equal(Key.Fingerprint.ToArray(), sig.IssuerFingerprint.ToArray());
        // the whole clear-signed text reads back as its signature
        Assert.Equal(message.RawBytes.ToArray(), PgpMessage.Load(Encoding.UTF8.GetBytes(output)).RawBytes.ToArray());

        // v4 signature: the signed text (CRLF, no dash-escape, no trailing blanks) is hashed with
        // the packet's hashed part and the 0x04 0xFF length trailer.
        var raw = message.RawBytes.Span;
        var body = raw[((raw[0] & 3) == 0 ? 2 : 3)..];
        var hashedPart = body[..(6 + BinaryPrimitives.ReadUInt16BigEndian(body[4..]))];
        var signed = new List<byte>("Origin: x\r\n-dash line\r\nlast"u8.ToArray());
        signed.AddRange(hashedPart.ToArray());
        signed.AddRange(new byte[] { 4, 0xFF, 0, 0, 0, (byte)hashedPart.Length });

        using var rsa = RSA.Create();
        rsa.ImportParameters(new RSAParameters { Modulus = Key.N.ToByteArray(true, true), Exponent = Key.E.ToByteArray(true, true) });
        var signature = new byte[256];
        sig.Signature.TryWriteBytes(signature.AsSpan(256 - sig.Signature.GetByteCount(true)), out _, true, true);
        Assert.True(rsa.VerifyData(signed.ToArray(), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public void ArmoredSecretKey_ReadsBack()
    {
        var uid = new PgpUserIdPacket { UserId = "feed@proget (ProGet)" };
        using var stream = new MemoryStream();
        AsciiArmor.Encode(PgpMessage.Create(Key, uid), stream);
        Assert.StartsWith("-----BEGIN PGP PRIVATE KEY BLOCK-----\n\n", Encoding.UTF8.GetString(stream.ToArray()));

        // an armor header line, as other tools write, is not payload
        var loaded = PgpMessage.Load(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(stream.ToArray()).Replace("BLOCK-----\n", "BLOCK-----\nComment: feed key\n")));
        Assert.True(loaded.TryGetPacket<PgpRsaPrivateKeyPacket>(out var key));
        Assert.Equal((Key.N, Key.D, Key.P, Key.Q, Key.U), (key.N, key.D, key.P, key.Q, key.U));
        Assert.True(loaded.TryGetPacket<PgpUserIdPacket>(out var readUid));
        Assert.Equal(uid.UserId, readUid.UserId);

        // a key packet cut short by one checksum byte is corrupt, not a key
        var cut = PgpMessage.Create(Key).RawBytes.ToArray()[..^1];
        BinaryPrimitives.WriteUInt16BigEndian(cut.AsSpan(1), (ushort)(cut.Length - 3));
        Assert.Throws<InvalidDataException>(() => new PgpMessage(cut).TryGetPacket<PgpRsaPrivateKeyPacket>(out _));
    }

    [Fact]
    public void PassphraseProtectedKey_NeedsTheRightPassphrase()
    {
        var armored = AsciiArmor.Encode(Convert.FromBase64String(GpgProtectedKey), ArmoredDataType.PrivateKey);
        var message = PgpMessage.Load(armored);

        Assert.True(message.TryGetPacket<PgpRsaPrivateKeyPacket>(out var key, "correct horse"));
        Assert.Equal("4684326AC2834515CEA08A98894F57E11AB5AF9B", Convert.ToHexString(key.Fingerprint));
        Assert.Equal(key.N, key.P * key.Q);

        Assert.Throws<InvalidDataException>(() => message.TryGetPacket<PgpRsaPrivateKeyPacket>(out _, "wrong horse"));
        Assert.Throws<InvalidDataException>(() => message.TryGetPacket<PgpRsaPrivateKeyPacket>(out _));
    }

    [Fact]
    public void SelfSignedPublicKey_CarriesExpiryAndNoSecret()
    {
        var uid = new PgpUserIdPacket { UserId = "feed@proget (ProGet)" };
        var expires = DateTimeOffset.UtcNow.AddDays(30);
        var selfSig = PgpSignaturePacket.SelfSignPublicKey(Key, uid, PgpHashAlgorithm.SHA256, expires);
        var message = new PgpMessage(PgpMessage.Create(Key.GetPublicKeyPacket(), uid, selfSig).RawBytes.ToArray());

        Assert.True(message.TryGetPublicKeyPacket(out var pub, Key.Fingerprint));
        Assert.Equal(Key.N, pub.N);
        Assert.False(message.TryGetPublicKeyPacket(out _, new byte[20]));
        Assert.False(message.TryGetPacket<PgpRsaPrivateKeyPacket>(out _));

        Assert.True(message.TryGetPacket<PgpSignaturePacket>(out var sig));
        Assert.Equal(0x13, sig.SignatureClass);
        // counted from the key's creation
        Assert.InRange(Key.CreationTime + sig.KeyExpiresAfter!.Value, expires - TimeSpan.FromSeconds(1), expires);
        Assert.Null(sig.SignatureExpiresAfter);

        Assert.False(new PgpMessage(null!).TryGetPacket<PgpRsaPrivateKeyPacket>(out _));
    }
}

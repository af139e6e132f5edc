using System.Security.Cryptography;

namespace Privobex.LilPgp;

internal static partial class AesCfbDecryptor
{
    private const int BlockSize = 16;

    private static byte[] DecryptInternal<TAes>(byte[] key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> ciphertext) where TAes : struct, IAesCfbDecryptor
    {
        using var aes = Aes.Create();
        aes.SetKey(key.AsSpan(0, TAes.KeySize));

        // CFB with no padding needs whole blocks; the last partial block is zero-filled, which
        // leaves its leading plaintext bytes correct, and the extra bytes are dropped afterwards.
        var padded = new byte[(ciphertext.Length + BlockSize - 1) / BlockSize * BlockSize];
        ciphertext.CopyTo(padded);

        // The IV is always one AES block (16 bytes), whatever the key size.
        var plaintext = aes.DecryptCfb(padded, iv[..BlockSize], PaddingMode.None, BlockSize * 8);
        return plaintext[..ciphertext.Length];
    }
}

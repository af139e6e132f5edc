using System.Security.Cryptography;

namespace Privobex.LilPgp;

/// <summary>
/// Decryptor for AES in Cipher Feedback Mode (CFB).
/// </summary>
/// <remarks>
/// <see cref="AesCfbDecryptor.Decrypt(byte[], ReadOnlySpan{byte}, ReadOnlySpan{byte})"/> should not
/// be used for new code; this is only for compatibility with PGP detailed in RFC 9580.
/// </remarks>
internal static partial class AesCfbDecryptor
{
    private interface IAesCfbDecryptor
    {
        static abstract int KeySize { get; }
    }

    private readonly struct Aes128 : IAesCfbDecryptor
    {
        public static int KeySize => 16;
    }

    private readonly struct Aes192 : IAesCfbDecryptor
    {
        public static int KeySize => 24;
    }

    private readonly struct Aes256 : IAesCfbDecryptor
    {
        public static int KeySize => 32;
    }

    public static byte[] Decrypt(byte[] key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> ciphertext)
    {
        // Key length alone chooses the AES variant; any other length throws NotSupportedException.
        byte[] buffer = key.Length switch
        {
            16 => DecryptInternal<Aes128>(key, iv, ciphertext),
            24 => DecryptInternal<Aes192>(key, iv, ciphertext),
            32 => DecryptInternal<Aes256>(key, iv, ciphertext),
            _ => throw new NotSupportedException("Invalid key length; must be 16, 24, or 32 for AES encryption.")
        };

        return buffer;
    }
}

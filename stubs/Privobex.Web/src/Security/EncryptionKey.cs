// Stand-in for the maker's web framework: encrypts small secrets (such as tokens handed to clients)
// with the application's key, so only this application can read them back.
using System.Security.Cryptography;

namespace Privobex.Web.Security;

public static class EncryptionKey
{
    /// <summary>
    /// The 256-bit AES key; a random one for this process unless the application sets its own.
    /// </summary>
    public static byte[] Key { get; set; } = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// Returns nonce, tag and ciphertext together (AES-GCM).
    /// </summary>
    public static byte[] Protect(byte[] data)
    {
        var result = new byte[12 + 16 + data.Length];
        RandomNumberGenerator.Fill(result.AsSpan(0, 12));
        using var aes = new AesGcm(Key, 16);
        aes.Encrypt(result.AsSpan(0, 12), data, result.AsSpan(28), result.AsSpan(12, 16));
        return result;
    }

    /// <exception cref="CryptographicException">The data was not protected with this key or was changed.</exception>
    public static byte[] Unprotect(byte[] data)
    {
        if (data.Length < 28)
            throw new CryptographicException("Protected data is too short.");

        var result = new byte[data.Length - 28];
        using var aes = new AesGcm(Key, 16);
        aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), result);
        return result;
    }
}

using System;
using System.Security.Cryptography;

namespace Privobex.LilPgp
{
    public sealed partial class PgpRsaPrivateKeyPacket
    {
        /// <summary>
        /// Derives a symmetric key from a passphrase per RFC 4880 3.7.1 (salted and iterated+salted S2K).
        /// </summary>
        /// <param name="iterations">Number of octets to hash; 0 (salted S2K) hashes salt and passphrase once.</param>
        private static byte[] GetKey(ReadOnlySpan<byte> salt, ReadOnlySpan<byte> passphrase, int iterations, PgpHashAlgorithm hashAlgorithm, int keySize)
        {
            var hashAlgorithmName = hashAlgorithm switch
            {
                PgpHashAlgorithm.MD5 => HashAlgorithmName.MD5,
                PgpHashAlgorithm.SHA1 => HashAlgorithmName.SHA1,
                PgpHashAlgorithm.SHA256 => HashAlgorithmName.SHA256,
                PgpHashAlgorithm.SHA384 => HashAlgorithmName.SHA384,
                PgpHashAlgorithm.SHA512 => HashAlgorithmName.SHA512,
                _ => throw new NotSupportedException($"Hash algorithm {hashAlgorithm} not supported.")
            };

            var block = new byte[salt.Length + passphrase.Length];
            salt.CopyTo(block);
            passphrase.CopyTo(block.AsSpan(salt.Length));

            var key = new byte[keySize];
            Span<byte> buffer = stackalloc byte[4096];
            // When the key is longer than one digest, each further hash context is preloaded with
            // one more zero octet than the previous one, and the digests are concatenated.
            for (int offset = 0, preload = 0; offset < keySize; preload++)
            {
                using var hash = IncrementalHash.CreateHash(hashAlgorithmName);
                hash.AppendData(new byte[preload]);

                // Salt and passphrase are always hashed at least once in full, even when the count
                // is smaller.
                using var stream = new IteratedHashStream(block, Math.Max(iterations, block.Length));
                int count;
                while ((count = stream.Read(buffer)) > 0)
                    hash.AppendData(buffer[..count]);

                var digest = hash.GetHashAndReset();
                int length = Math.Min(digest.Length, keySize - offset);
                digest.AsSpan(0, length).CopyTo(key.AsSpan(offset));
                offset += length;
            }

            return key;
        }
    }
}

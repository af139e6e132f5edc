/*
 * Maps hash algorithm identifiers to OpenPGP byte values; Sha256 aliases SHA256.
 */
namespace Privobex.LilPgp
{
    public enum PgpHashAlgorithm : byte
    {
        MD5 = 0x01,
        SHA1 = 0x02,
        SHA256 = 0x08,
        Sha256 = SHA256,
        SHA384 = 0x09,
        SHA512 = 0x0A
    }
}

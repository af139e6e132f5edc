namespace Privobex.LilPgp;

/// <summary>
/// As stated in rfc5581 section 9.2.
/// </summary>
internal enum PgpSymmetricKeyAlgorithm : byte
{
    Plaintext = 0,
    IDEA = 1,
    TripleDES = 2,
    CAST5 = 3,
    Blowfish = 4,
    /// <summary>
    /// Values 5 and 6 have no member, so casting those bytes yields unnamed values.
    /// </summary>
    Aes128 = 7,
    Aes192 = 8,
    Aes256 = 9,
    Twofish = 10,
    Camellia128 = 11,
    Camellia192 = 12,
    Camellia256 = 13,
}

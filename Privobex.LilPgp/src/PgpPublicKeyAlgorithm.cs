namespace Privobex.LilPgp;

/// <summary>
/// As stated in rfc9580 section 9.1; only RSA keys are supported.
/// </summary>
internal enum PgpPublicKeyAlgorithm : byte
{
    RSA = 1,
}

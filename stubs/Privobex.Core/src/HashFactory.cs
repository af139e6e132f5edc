// Stands in for Privobex.HashFactory from the maker's core library: creates the hash algorithms
// used for package checksums.
using System.Security.Cryptography;

namespace Privobex;

public static class HashFactory
{
    public static HashAlgorithm GetMD5() => MD5.Create();
    public static HashAlgorithm GetSHA1() => SHA1.Create();
    public static HashAlgorithm GetSHA256() => SHA256.Create();
    public static HashAlgorithm GetSHA512() => SHA512.Create();
}

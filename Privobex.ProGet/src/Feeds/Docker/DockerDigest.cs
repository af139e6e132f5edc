/*
 * Represents a content digest written as "algorithm:hex", holding the algorithm name and the raw
 * hash bytes in an immutable array. Parsing splits at the first colon and decodes the rest as hex.
 * ToString writes the digest back with lowercase hex, so "sha256:AB" and "sha256:ab" parse to
 * equal digests. Equality ignores the algorithm's case and compares bytes, and the hash code is
 * taken from the first four hash bytes.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;

namespace Privobex.ProGet.Feeds.Docker;

public sealed class DockerDigest : IEquatable<DockerDigest>, IParsable<DockerDigest>, ISpanParsable<DockerDigest>
{
    public DockerDigest(string algorithm, byte[] hash)
    {
        ArgumentException.ThrowIfNullOrEmpty(algorithm);
        ArgumentNullException.ThrowIfNull(hash);

        // ToArray makes a copy, so later changes to the caller's array cannot alter this digest.
        this.Hash = ImmutableCollectionsMarshal.AsImmutableArray(hash.ToArray());
        this.Algorithm = algorithm;
    }

    public DockerDigest(string algorithm, ImmutableArray<byte> hash)
    {
        ArgumentException.ThrowIfNullOrEmpty(algorithm);

        this.Hash = hash;
        this.Algorithm = algorithm;
    }

    public static bool operator ==(DockerDigest value1, DockerDigest value2) => Equals(value1, value2);
    public static bool operator !=(DockerDigest value1, DockerDigest value2) => !Equals(value1, value2);

    public string Algorithm { get; }
    public ImmutableArray<byte> Hash { get; }

    /// <summary>
    /// A tarsum digest over SHA-256 also counts as SHA-256.
    /// </summary>
    public bool IsSHA256 => string.Equals(Algorithm, "sha256", StringComparison.OrdinalIgnoreCase) || string.Equals(Algorithm, "tarsum.v1+sha256", StringComparison.OrdinalIgnoreCase);

    public static DockerDigest TryParse(string s)
    {
        // A null string becomes an empty span, so the result is null rather than an exception.
        if (!TryParse(s.AsSpan(), out var result))
            return null;

        return result;
    }

    public static DockerDigest Parse(string s, IFormatProvider provider = null)
    {
        // Null or whitespace input throws ArgumentException before any parsing. The format
        // provider is ignored.
        ArgumentException.ThrowIfNullOrWhiteSpace(s);
        return Parse(s.AsSpan(), null);
    }

    public static DockerDigest Parse(ReadOnlySpan<char> s, IFormatProvider provider = null)
    {
        if (TryParse(s, out var result))
            return result;

        throw new FormatException("Invalid Docker digest.");
    }

    static bool IParsable<DockerDigest>.TryParse([NotNullWhen(true)] string s, IFormatProvider provider, [MaybeNullWhen(false)] out DockerDigest result) => TryParse(s.AsSpan(), out result);
    static bool ISpanParsable<DockerDigest>.TryParse(ReadOnlySpan<char> s, IFormatProvider provider, [MaybeNullWhen(false)] out DockerDigest result) => TryParse(s, out result);
    public static bool TryParse(ReadOnlySpan<char> chars, [MaybeNullWhen(false)] out DockerDigest digest)
    {
        digest = null;

        int sep = chars.IndexOf(':');
        // A missing colon, or a colon at the start with no algorithm before it, is rejected.
        if (sep <= 0)
            return false;

        try
        {
            // FromHexString throws on odd-length or non-hex text, which is reported as false. An
            // empty hex part decodes to an empty hash and is accepted.
            var hash = Convert.FromHexString(chars[(sep + 1)..]);
            digest = new(chars[0..sep].ToString(), hash);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool Equals(DockerDigest value1, DockerDigest value2)
    {
        if (ReferenceEquals(value1, value2))
            return true;

        if (value1 is null || value2 is null)
            return false;

        // The algorithm is compared case-insensitively and the hash bytes by sequence, so the same
        // bytes under "SHA256" and "sha256" are equal.
        return string.Equals(value1.Algorithm, value2.Algorithm, StringComparison.OrdinalIgnoreCase) && value1.Hash.SequenceEqual(value2.Hash);
    }
    public bool Equals([NotNullWhen(true)] DockerDigest other) => Equals(this, other);
    public override bool Equals([NotNullWhen(true)] object obj) => this.Equals(obj as DockerDigest);
    /// <summary>
    /// Equal digests share their bytes and therefore their code, but the algorithm is not part of
    /// the code. Hashes shorter than four bytes all share the code 0.
    /// </summary>
    public override int GetHashCode()
    {
        // use the first four bytes as the code
        if (this.Hash.Length < 4)
            return 0;

        return BitConverter.ToInt32(this.Hash.AsSpan());
    }
    public override string ToString() => $"{this.Algorithm}:{Convert.ToHexString(this.Hash.AsSpan()).ToLowerInvariant()}";
    /// <summary>
    /// Only the hex hash is returned, without the algorithm, cut to maxLength characters and then
    /// lowercased.
    /// </summary>
    public string ToHashString(int maxLength = 1000) => Convert.ToHexString(this.Hash.AsSpan()).Truncate(maxLength).ToLowerInvariant();
}

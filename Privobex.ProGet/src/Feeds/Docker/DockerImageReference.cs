/*
 * Wraps an image reference that holds either a DockerDigest or a raw string, and classifies it as
 * a digest or a tag. A string counts as a digest when it has a colon followed by an even-length
 * remainder. It counts as a tag when it matches tagRegex, which allows no colon.
 */
using System.Text.RegularExpressions;

#nullable enable

namespace Privobex.ProGet.Feeds.Docker;

public struct DockerImageReference : IEquatable<DockerDigest>
{
    private readonly object? rawValue;

    /// <summary>
    /// A word character followed by up to 127 word characters, dots or hyphens, so a tag is 1 to
    /// 128 characters long.
    /// </summary>
    private static readonly Regex tagRegex = new Regex(@"^[\w][\w.-]{0,127}$", RegexOptions.Compiled);

    public DockerImageReference(string rawValue)
    {
        this.rawValue = rawValue;
    }

    public DockerImageReference(DockerDigest digest)
    {
        this.rawValue = digest;
    }

    public bool IsDigest
    {
        get
        {
            if (this.rawValue is DockerDigest)
                return true;

            return isDigestString(this.rawValue as string);
        }
    }

    public bool IsTag
    {
        get
        {
            if (this.rawValue is DockerDigest)
                return false;

            var s = this.rawValue?.ToString();
            if (string.IsNullOrEmpty(s))
                return false;

            return tagRegex.IsMatch(s);
        }
    }

    /// <summary>
    /// A string that looks like a digest is parsed first and then compared. A tag string never
    /// equals a digest.
    /// </summary>
    bool IEquatable<DockerDigest>.Equals(DockerDigest other)
    {
        if (this.rawValue is DockerDigest digest)
            return digest.Equals(other);
        else if (isDigestString(this.rawValue as string))
            return DockerDigest.Parse((this.rawValue as string)!, null).Equals(other);
        else
            return false;
    }

    public static implicit operator DockerImageReference(string rawValue) => new(rawValue);
    /// <summary>
    /// A wrapped DockerDigest converts through its ToString. A default-constructed value converts
    /// to null.
    /// </summary>
    public static implicit operator string?(DockerImageReference reference) => reference.rawValue as string ?? reference.rawValue?.ToString();

    private static bool isDigestString(string? s)
    {
        // Splits only at the first colon. For example, "sha256:abcd" gives the parts "sha256" and
        // "abcd", whose length 4 is even, so the result is true. "latest" has no colon and gives
        // false.
        return
            !string.IsNullOrEmpty(s) &&
            s.Split([':'], 2) is { Length: 2 } components &&
            components[1].Length % 2 == 0;
    }
}

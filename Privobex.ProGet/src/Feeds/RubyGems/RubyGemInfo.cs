using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using Privobex.ProGet.Feeds.RubyGems;

namespace Privobex.ProGet.Feeds.RubyGems;

/// <summary>
/// Represents a gem version (and platform) in an info document.
/// </summary>
public sealed class RubyGemInfo : IEquatable<RubyGemInfo>, IComparable<RubyGemInfo>
{
    private readonly int platformStart, platformLength;

    /// <summary>
    /// The platform is kept as an offset and length into the text rather than as a separate string;
    /// a length of zero means the default "ruby" platform.
    /// </summary>
    private RubyGemInfo(PackageVersion<RubyGemVersion> version, string text, int platformStart, int platformLength)
    {
        this.Version = version;
        this.Text = text;
        this.platformStart = platformStart;
        this.platformLength = platformLength;
    }

    /// <summary>
    /// Gets the version.
    /// </summary>
    public PackageVersion<RubyGemVersion> Version { get; }

    /// <summary>
    /// Gets the platform.
    /// </summary>
    public ReadOnlySpan<char> Platform => this.platformLength <= 0 ? "ruby" : this.Text.AsSpan(this.platformStart, this.platformLength);

    /// <summary>
    /// Gets the full text.
    /// </summary>
    public string Text { get; }

    /// <summary>
    /// Parses a version text.
    /// </summary>
    /// <param name="s">String to parse.</param>
    /// <param name="info">Parsed result.</param>
    /// <returns><c>true</c> if parsing succeded; otherwise <c>false</c>.</returns>
    public static bool TryParse(string? s, [MaybeNullWhen(false)] out RubyGemInfo info)
    {
        if (string.IsNullOrEmpty(s))
        {
            info = null;
            return false;
        }

        // The version (and optional platform) ends at the first space; a missing space or a
        // leading space makes the line unparseable.
        var space = s.IndexOf(' ');
        if (space <= 0)
        {
            info = null;
            return false;
        }

        var unparsedVersion = s.AsSpan(0, space);
        // The first dash separates the platform, so "1.2.3-x86_64-linux" yields version "1.2.3" and
        // platform "x86_64-linux". A malformed version still throws from Parse instead of
        // returning false.
        var dash = unparsedVersion.IndexOf('-');
        if (dash >= 0)
        {
            int platformStart = dash + 1;
            int platformLength = unparsedVersion.Length - platformStart;

            info = new RubyGemInfo(
                PackageVersion<RubyGemVersion>.Parse(unparsedVersion[..dash].ToString(), null),
                s,
                platformStart,
                platformLength
            );
        }
        else
        {
            info = new RubyGemInfo(
                PackageVersion<RubyGemVersion>.Parse(unparsedVersion.ToString(), null),
                s,
                0,
                0
            );
        }

        return true;
    }

    /// <summary>
    /// Creates a <see cref="RubyGemInfo"/> instance from a <see cref="IRubyGemPackage"/>.
    /// </summary>
    /// <param name="gem">Package to create info from.</param>
    public static RubyGemInfo Create(IRubyGemPackage gem)
    {
        var platformStart = 0;
        var platformLength = 0;

        var sb = new System.Text.StringBuilder();
        sb.Append($"{gem.Version}");

        // "ruby" is the implicit platform and is never written, so parsing the text back yields a
        // zero-length platform, which the Platform property reports as "ruby".
        if (!string.IsNullOrEmpty(gem.Platform) && gem.Platform != "ruby")
        {
            // The offset skips the dash appended next; for version "1.0" the platform starts at
            // index 4.
            platformStart = sb.Length + 1;
            platformLength = gem.Platform.Length;
            sb.Append($"-{gem.Platform}");
        }

        sb.Append(' ');

        var firstDependency = true;
        foreach (var dependency in gem.RuntimeDependencies ?? [])
        {
            if (!firstDependency) sb.Append(',');
            else firstDependency = false;
            // Produces a line such as "1.0 rake:>= 0,rack:~> 2.0|checksum:abc" with dependencies
            // comma-separated.
            sb.Append($"{dependency.DisplayName}:{dependency.DisplayVersion:&}");
        }

        sb.Append($"|checksum:{gem.Hash.ToString()}");
        // A default ">= 0" requirement is left out of the line entirely.
        if (gem.RubyVersion != ">= 0") sb.Append($",ruby:{gem.RubyVersion}");
        if (gem.RubyGemsVersion != ">= 0") sb.Append($",rubygems:{gem.RubyGemsVersion}");

        return new RubyGemInfo((PackageVersion<RubyGemVersion>)gem.Version!, sb.ToString(), platformStart, platformLength);
    }

    /// <inheritdoc/>
    public int CompareTo(RubyGemInfo? other)
    {
        // Versions are compared first; the platform only breaks ties, ignoring case, which keeps
        // ordering consistent with Equals and GetHashCode.
        var value = this.Version.CompareTo(other?.Version);

        if (value == 0 && other != null)
            value = this.Platform.CompareTo(other.Platform, StringComparison.OrdinalIgnoreCase);

        return value;
    }

    /// <inheritdoc/>
    public bool Equals(RubyGemInfo? other)
    {
        if (other is null)
            return false;

        return this.Version.Equals(other.Version)
            && this.Platform.Equals(other.Platform, StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc/>
    public override bool Equals(object? obj) => this.Equals(obj as RubyGemInfo);
    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine<PackageVersion<RubyGemVersion>, int>(this.Version, string.GetHashCode(this.Platform, StringComparison.OrdinalIgnoreCase));
    /// <inheritdoc/>
    public override string ToString() => this.Text;
}

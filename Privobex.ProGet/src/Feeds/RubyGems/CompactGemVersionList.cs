/*
 * Holds a gem's name, its sorted set of versions and a checksum, and converts them to and from one
 * text line of the form "name v1,v2,... checksum". A list is built either from gem infos through
 * FromInfos or from such a line through TryParse. ToString writes the same three space-separated
 * fields. Equality compares the name ignoring case, the checksum bytes through AH, and the
 * versions as a set. The nested BinaryString writes the checksum as hex or base64.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace Privobex.ProGet.Feeds.RubyGems;

public sealed class CompactGemVersionList(string name, ImmutableSortedSet<PackageVersion<RubyGemVersion>> versions, byte[] checksum) : IEquatable<CompactGemVersionList>
{
    public string Name { get; } = name;
    public ImmutableSortedSet<PackageVersion<RubyGemVersion>> Versions { get; } = versions;
    public byte[] Checksum { get; } = checksum;

    /// <summary>
    /// Duplicate versions among the infos collapse into one entry of the sorted set. The checksum
    /// comes from infos.GetInfoMD5Hash over the whole collection.
    /// </summary>
    public static CompactGemVersionList FromInfos(string name, IReadOnlyCollection<RubyGemInfo> infos)
    {
        // A whitespace-only name is reported as ArgumentNullException as well, not only null.
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException(nameof(name));
        ArgumentNullException.ThrowIfNull(infos);
        if (infos.Count == 0) throw new ArgumentException("Cannot generate a compact gem version list from an empty collection.");

        var builder = ImmutableSortedSet.CreateBuilder<PackageVersion<RubyGemVersion>>();
        foreach (var info in infos)
            builder.Add(info.Version);

        return new(name, builder.ToImmutable(), infos.GetInfoMD5Hash());
    }

    public static bool operator ==(CompactGemVersionList? a, CompactGemVersionList? b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a is null || b is null)
            return false;
        return a.Equals(b);
    }
    public static bool operator !=(CompactGemVersionList? a, CompactGemVersionList? b) => !(a == b);

    /// <summary>
    /// Returns false only for blank input or a token count other than three. A checksum token that
    /// is not valid hex makes Convert.FromHexString throw FormatException instead.
    /// </summary>
    public static bool TryParse(string? s, [MaybeNullWhen(false)] out CompactGemVersionList value)
    {
        value = null;

        if (string.IsNullOrWhiteSpace(s))
            return false;

        // Runs of spaces produce no empty tokens. For example, "rack  2.0,3.0 0a1b" splits into
        // "rack", "2.0,3.0" and "0a1b".
        var ss = s.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (ss.Length != 3)
            return false;

        var builder = ImmutableSortedSet.CreateBuilder<PackageVersion<RubyGemVersion>>();
        foreach (var versionStr in ss[1].Split(','))
            builder.Add(PackageVersion<RubyGemVersion>.Parse(versionStr));

        value = new(ss[0], builder.ToImmutable(), Convert.FromHexString(ss[2]));
        return true;
    }

    public bool Equals(CompactGemVersionList? other)
    {
        if (ReferenceEquals(this, other))
            return true;
        if (other is null)
            return false;

        // The cheap checks run first, and a count mismatch skips the set comparison.
        if (!string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase) || !AH.Equals(Checksum, other.Checksum) || Versions.Count != other.Versions.Count)
            return false;

        return Versions.SetEquals(other.Versions);
    }
    public override bool Equals(object? obj) => this.Equals(obj as CompactGemVersionList);
    /// <summary>
    /// Only the version count is hashed, not the versions themselves. Lists that are equal always
    /// share a count, so the hash still agrees with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name), AH.GetHashCode(this.Checksum), this.Versions.Count);
    /// <summary>
    /// String interpolation formats the checksum through BinaryString.TryFormat with an empty
    /// format, so it is written as lowercase hex, which FromHexString in TryParse reads back.
    /// </summary>
    public override string ToString() => $"{this.Name} {string.Join(',', this.Versions)} {new BinaryString(this.Checksum)}";

    /// <summary>
    /// The format "b" or "B" gives base64. Every other format gives hex, which ToString writes in
    /// uppercase and TryFormat in lowercase unless the format is exactly "X".
    /// </summary>
    private readonly struct BinaryString(ReadOnlyMemory<byte> bytes) : ISpanFormattable
    {
        public override string ToString() => this.ToString(null, null);
        public string ToString(string? format, IFormatProvider? formatProvider = null)
        {
            if (format == "b" || format == "B")
                return Convert.ToBase64String(bytes.Span);
            else
                return Convert.ToHexString(bytes.Span);
        }
        public bool TryFormat(Span<char> destination, out int charsWritten, ReadOnlySpan<char> format, IFormatProvider? provider = null)
        {
            charsWritten = 0;

            if (format.SequenceEqual("b") || format.SequenceEqual("B"))
                return Convert.TryToBase64Chars(bytes.Span, destination, out charsWritten);

            if (!TryFormatHex(bytes.Span, destination, format.Length == 1 && format[0] == 'X'))
                return false;

            // Hex uses two characters per byte, so a 16-byte checksum writes 32 characters.
            charsWritten = bytes.Length * 2;
            return true;

            static bool TryFormatHex(ReadOnlySpan<byte> source, Span<char> destination, bool upper)
            {
                // Maps 0-9 to digits and 10-15 onward from the given letter. For example, n = 11
                // with ten = 'a' gives 'b'.
                static char formatNibble(int n, char ten) => n < 10 ? (char)('0' + n) : (char)(ten + n - 10);

                // Fails before writing anything when the space is too small, so a partly written
                // destination is never reported as success.
                if (destination.Length < source.Length * 2)
                    return false;

                var ten = upper ? 'A' : 'a';
                for (var i = 0; i < source.Length; i++)
                {
                    destination[i * 2 + 0] = formatNibble((source[i] & 0b11110000) >>> 4, ten);
                    destination[i * 2 + 1] = formatNibble(source[i] & 0b00001111, ten);
                }

                return true;
            }
        }
    }
}

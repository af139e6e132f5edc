/*
 * Represents a storage quota as an amount and a unit (MB, GB or TB), parsed from text such as "1.5
 * GB" and converted to bytes with 1024-based multipliers. Parse throws where TryParse returns
 * false. Both IParsable members delegate to these methods and ignore the format provider.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

#nullable enable

namespace Privobex.ProGet.Data;

public readonly partial record struct StorageQuotaSize(double Amount, StorageQuotaUnit Unit) : IParsable<StorageQuotaSize>
{
    /// <summary>
    /// True when totalSize is at most the quota, so a total exactly equal to the byte size still
    /// fits.
    /// </summary>
    public bool CanContain(long totalSize) => this.ToByteSize() >= totalSize;
    /// <summary>
    /// The long cast truncates toward zero. For example, 1.5 GB is 1.5 × 1073741824 = 1610612736
    /// bytes. A unit outside the three listed multiplies by zero.
    /// </summary>
    public long ToByteSize() => (long)(this.Amount * this.Unit switch
    {
        StorageQuotaUnit.MB => 1024L * 1024,
        StorageQuotaUnit.GB => 1024L * 1024 * 1024,
        StorageQuotaUnit.TB => 1024L * 1024 * 1024 * 1024,
        _ => 0L
    });
    /// <summary>
    /// Uses invariant formatting so the decimal separator is always '.', which TryParse requires.
    /// </summary>
    public override string ToString() => FormattableString.Invariant($"{Amount} {Unit}");

    static StorageQuotaSize IParsable<StorageQuotaSize>.Parse(string s, IFormatProvider? provider) => StorageQuotaSize.Parse(s);
    public static StorageQuotaSize Parse(string s)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(s);
        if (!StorageQuotaSize.TryParse(s, out var value))
            throw new FormatException();
        return value;
    }

    static bool IParsable<StorageQuotaSize>.TryParse(string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out StorageQuotaSize result) => StorageQuotaSize.TryParse(s, out result);
    public static bool TryParse(string? s, [MaybeNullWhen(false)] out StorageQuotaSize value)
    {
        value = default;

        if (string.IsNullOrWhiteSpace(s))
            return false;

        var match = FormatRegex().Match(s);
        if (!match.Success)
            return false;

        // A digit string like "1.2.3" matches the pattern but fails here. Parsing uses the invariant
        // culture.
        if (!double.TryParse(match.Groups[1].ValueSpan, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
            return false;

        // Only the first letter of the unit group decides the unit, so "g", "G", "gb" and "GB" all
        // mean GB.
        var unit = char.ToLowerInvariant(match.Groups[2].ValueSpan[0]) switch
        {
            'm' => StorageQuotaUnit.MB,
            'g' => StorageQuotaUnit.GB,
            't' => StorageQuotaUnit.TB,
            _ => StorageQuotaUnit.MB
        };

        value = new StorageQuotaSize(number, unit);
        return true;
    }

    /// <summary>
    /// Accepts digits and dots, optional whitespace, then M, G or T with an optional B, such as
    /// "10GB" or "2.5 t". A sign, an exponent, or surrounding spaces make the match fail.
    /// </summary>
    [GeneratedRegex(@"\A(?<1>[0-9.]+)\s*(?<2>[MmGgTt][Bb]?)\z")]
    private static partial Regex FormatRegex();
}

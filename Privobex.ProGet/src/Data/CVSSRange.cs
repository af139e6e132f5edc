using System;
using System.Globalization;

#nullable enable

namespace Privobex.ProGet.Data;

/// <summary>
/// An inclusive range of CVSS base scores, written "7.0-8.9"; a single score ("5.0") is a range of
/// one. The named ranges are the CVSS severity ratings.
/// </summary>
public readonly struct CVSSRange : IEquatable<CVSSRange>
{
    public static readonly CVSSRange Low = new(0.1m, 3.9m);
    public static readonly CVSSRange Medium = new(4.0m, 6.9m);
    public static readonly CVSSRange High = new(7.0m, 8.9m);
    public static readonly CVSSRange Critical = new(9.0m, 10.0m);

    private CVSSRange(decimal min, decimal max)
    {
        this.Min = min;
        this.Max = max;
    }

    public decimal Min { get; }
    public decimal Max { get; }

    public static bool operator ==(CVSSRange a, CVSSRange b) => a.Equals(b);
    public static bool operator !=(CVSSRange a, CVSSRange b) => !a.Equals(b);

    /// <summary>
    /// Scores run from 0.0 to 10.0; a range whose start is above its end does not parse.
    /// </summary>
    public static bool TryParse(string? s, out CVSSRange value)
    {
        value = default;

        if (string.IsNullOrWhiteSpace(s))
            return false;

        var parts = s.Split('-', StringSplitOptions.TrimEntries);
        if (parts.Length > 2
            || !decimal.TryParse(parts[0], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var min)
            || !decimal.TryParse(parts[^1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var max)
            || min > max || max > 10m)
            return false;

        value = new CVSSRange(min, max);
        return true;
    }

    public bool Contains(decimal score) => score >= this.Min && score <= this.Max;

    public override bool Equals(object? obj) => obj is CVSSRange range && this.Equals(range);
    public bool Equals(CVSSRange other) => this.Min == other.Min && this.Max == other.Max;
    public override int GetHashCode() => HashCode.Combine(this.Min, this.Max);

    public override string ToString() => this.Min.ToString("0.0", CultureInfo.InvariantCulture) + "-" + this.Max.ToString("0.0", CultureInfo.InvariantCulture);
}

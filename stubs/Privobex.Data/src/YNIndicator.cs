// Stand-in for the maker's database layer (Privobex.Data): the Y/N flag stored in CHAR(1)
// indicator columns.

using System.Diagnostics.CodeAnalysis;

namespace Privobex.Data;

/// <summary>
/// A yes/no flag stored in the database as "Y" or "N". It converts to and from bool implicitly, so
/// it can be tested directly in conditions and set from a bool, and sorts No before Yes.
/// </summary>
public readonly struct YNIndicator : IEquatable<YNIndicator>, IComparable<YNIndicator>, IComparable
{
    public static readonly YNIndicator Yes = new(true);
    public static readonly YNIndicator No = new(false);

    private readonly bool value;

    private YNIndicator(bool value) => this.value = value;

    public static implicit operator bool(YNIndicator indicator) => indicator.value;
    public static implicit operator YNIndicator(bool value) => new(value);
    public static explicit operator YNIndicator(string value) => Parse(value);

    /// <summary>
    /// Accepts Y/N (either case) and true/false; anything else throws.
    /// </summary>
    public static YNIndicator Parse(string s) => TryParse(s, out var result) ? result : throw new FormatException($"\"{s}\" is not a Y/N indicator.");
    /// <summary>
    /// The indicator, or null when the text is not one.
    /// </summary>
    public static YNIndicator? TryParse(string? s) => TryParse(s, out var result) ? result : null;
    public static bool TryParse([NotNullWhen(true)] string? s, out YNIndicator result)
    {
        switch (s?.Trim())
        {
            case "Y" or "y":
                result = Yes;
                return true;
            case "N" or "n":
                result = No;
                return true;
        }

        if (bool.TryParse(s, out bool b))
        {
            result = new(b);
            return true;
        }

        result = default;
        return false;
    }

    public bool Equals(YNIndicator other) => this.value == other.value;
    public override bool Equals(object? obj) => obj is YNIndicator other && this.Equals(other);
    public override int GetHashCode() => this.value.GetHashCode();
    public int CompareTo(YNIndicator other) => this.value.CompareTo(other.value);
    public int CompareTo(object? obj) => obj is YNIndicator other ? this.CompareTo(other) : 1;
    public override string ToString() => this.value ? "Y" : "N";
}

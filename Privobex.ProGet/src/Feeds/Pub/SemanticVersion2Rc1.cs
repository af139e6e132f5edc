/*
 * A reference-type wrapper around ValueSemanticVersion2 that plugs into the package version
 * interfaces. Parsing and ordering delegate to the wrapped value. Equality and hashing compare the
 * numeric parts exactly and the prerelease and build labels case-insensitively. Text output uses
 * the wrapped value's "G" format, which also serves as the normalized unique string.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace Privobex.ProGet.Feeds.Pub;

public sealed class SemanticVersion2Rc1 : IEquatable<SemanticVersion2Rc1?>, IComparable<SemanticVersion2Rc1?>, IComparable, IPackageVersion<SemanticVersion2Rc1>, IParsable<SemanticVersion2Rc1>
{
  private readonly ValueSemanticVersion2 v;
  private SemanticVersion2Rc1(ValueSemanticVersion2 v) => this.v = v;

  public BigInteger Major => this.v.Major;
  public BigInteger Minor => this.v.Minor;
  public BigInteger Patch => this.v.Patch;
  public string? Prerelease => this.v.Prerelease;
  public string? Build => this.v.Build;

  public bool IsPrerelease => this.Prerelease is not null;

  public static SemanticVersion2Rc1 Parse(string s)
  {
    var v = ValueSemanticVersion2.Parse(s);
    return new(v);
  }
  /// <summary>
  /// On failure, result is null and false is returned.
  /// </summary>
  public static bool TryParse([NotNullWhen(true)] string? s, [MaybeNullWhen(false)] out SemanticVersion2Rc1? result)
  {
    if (ValueSemanticVersion2.TryParse(s, out var v))
    {
      result = new(v);
      return true;
    }
    result = null;
    return false;
  }

  static SemanticVersion2Rc1 IParsable<SemanticVersion2Rc1>.Parse(string s, IFormatProvider? provider) => Parse(s);
  static bool IParsable<SemanticVersion2Rc1>.TryParse(string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out SemanticVersion2Rc1 result) => TryParse(s, out result);
  /// <summary>
  /// Null sorts below every version; the reference check skips the full comparison for the same
  /// instance.
  /// </summary>
  public int CompareTo(SemanticVersion2Rc1? other)
  {
    if (other is null)
      return 1; // this is greater
    if (ReferenceEquals(this, other))
      return 0; // at this point both are definitely nonnull and reference equal

    return ValueSemanticVersion2.Compare(in this.v, in other.v, true);
  }
  public bool Equals([NotNullWhen(true)] SemanticVersion2Rc1? other)
  {
    if (other is null)
      return false;
    if (ReferenceEquals(this, other))
      return true;

    // Prerelease and build labels compare case-insensitively here, and GetHashCode hashes them
    // the same way, so versions differing only in label case are equal and hash alike.
    return Major == other.Major
        && Minor == other.Minor
        && Patch == other.Patch
        && string.Equals(Prerelease, other.Prerelease, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Build, other.Build, StringComparison.OrdinalIgnoreCase);
  }
  public override bool Equals([NotNullWhen(true)] object? obj) => this.Equals(obj as SemanticVersion2Rc1);
  /// <summary>
  /// Null labels hash as empty strings, with case ignored to match Equals.
  /// </summary>
  public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch, StringComparer.OrdinalIgnoreCase.GetHashCode(Prerelease ?? string.Empty), StringComparer.OrdinalIgnoreCase.GetHashCode(Build ?? string.Empty));
  public override string ToString() => this.v.ToString("G");
  int IComparable.CompareTo(object? obj) => this.CompareTo(obj as SemanticVersion2Rc1);
  string IPackageVersion.ToNormalizedUniqueString() => ToString();
  /// <summary>
  /// Patch and labels are ignored, so 1.2.0 and 1.2.9-beta match.
  /// </summary>
  bool IPackageVersion<SemanticVersion2Rc1>.MajorMinorEquals(SemanticVersion2Rc1 other) => this.Major == other.Major && this.Minor == other.Minor;
}

// Stands in for Privobex.UPack.UniversalPackageDependency and UniversalPackageVersionRange from the
// maker's UPack library: a dependency as upack.json lists it, "group/name:range" or "name:range".

namespace Privobex.UPack;

/// <summary>
/// The group is everything before the last slash of the name part; without a range any version
/// satisfies the dependency.
/// </summary>
public sealed class UniversalPackageDependency
{
    private UniversalPackageDependency(string? group, string name, UniversalPackageVersionRange versionRange)
    {
        this.Group = group;
        this.Name = name;
        this.VersionRange = versionRange;
    }

    public string? Group { get; }
    public string Name { get; }
    public UniversalPackageVersionRange VersionRange { get; }

    /// <summary>
    /// Throws FormatException on an empty name or an invalid range.
    /// </summary>
    public static UniversalPackageDependency Parse(string s)
    {
        ArgumentNullException.ThrowIfNull(s);
        var colon = s.IndexOf(':');
        var id = (colon >= 0 ? s[..colon] : s).Trim();
        var range = UniversalPackageVersionRange.Parse(colon >= 0 ? s[(colon + 1)..] : null);

        var slash = id.LastIndexOf('/');
        var name = id[(slash + 1)..];
        if (name.Length == 0)
            throw new FormatException($"Invalid dependency: {s}");

        return new UniversalPackageDependency(slash > 0 ? id[..slash] : null, name, range);
    }

    public override string ToString() => (this.Group != null ? this.Group + "/" : "") + this.Name + ":" + this.VersionRange;
}

/// <summary>
/// "*" or nothing (any version), "1.2.3" (exactly that version), or an interval such as
/// "[1.0.0,2.0.0)" where [ ] include and ( ) exclude the bound and a bound may be left empty.
/// </summary>
public sealed class UniversalPackageVersionRange
{
    private UniversalPackageVersionRange(UniversalPackageVersion? lowerBound, bool lowerExclusive, UniversalPackageVersion? upperBound, bool upperExclusive)
    {
        this.LowerBound = lowerBound;
        this.LowerExclusive = lowerExclusive;
        this.UpperBound = upperBound;
        this.UpperExclusive = upperExclusive;
    }

    public UniversalPackageVersion? LowerBound { get; }
    public bool LowerExclusive { get; }
    public UniversalPackageVersion? UpperBound { get; }
    public bool UpperExclusive { get; }

    public static UniversalPackageVersionRange Parse(string? s)
    {
        s = s?.Trim();
        if (string.IsNullOrEmpty(s) || s == "*")
            return new(null, false, null, false);

        if (s[0] is not ('[' or '('))
        {
            var version = UniversalPackageVersion.Parse(s);
            return new(version, false, version, false);
        }

        if (s[^1] is not (']' or ')') || s.Split(',') is not [var lower, var upper])
            throw new FormatException($"Invalid version range: {s}");

        static UniversalPackageVersion? bound(string text) => string.IsNullOrWhiteSpace(text) ? null : UniversalPackageVersion.Parse(text.Trim());
        return new(bound(lower[1..]), s[0] == '(', bound(upper[..^1]), s[^1] == ')');
    }

    public override string ToString()
    {
        if (this.LowerBound is null && this.UpperBound is null)
            return "*";
        if (this.LowerBound is not null && this.LowerBound.Equals(this.UpperBound) && !this.LowerExclusive && !this.UpperExclusive)
            return this.LowerBound.ToString();

        return (this.LowerExclusive ? "(" : "[") + this.LowerBound + "," + this.UpperBound + (this.UpperExclusive ? ")" : "]");
    }
}

using System.Diagnostics.CodeAnalysis;


#nullable disable

namespace Privobex.ProGet.Feeds.Vsix;

public sealed class VsixVersion : IEquatable<VsixVersion>, IComparable<VsixVersion>, IPackageVersion<VsixVersion>
#if NET7_0_OR_GREATER
    , IParsable<VsixVersion>
#endif
{
    private readonly Version v;

    public VsixVersion(Version v)
    {
        this.v = v ?? throw new ArgumentNullException(nameof(v));
    }

    public static bool operator ==(VsixVersion v1, VsixVersion v2) => Equals(v1, v2);
    public static bool operator !=(VsixVersion v1, VsixVersion v2) => !Equals(v1, v2);
    public static bool operator <(VsixVersion v1, VsixVersion v2) => Compare(v1, v2) < 0;
    public static bool operator >(VsixVersion v1, VsixVersion v2) => Compare(v1, v2) > 0;
    public static bool operator <=(VsixVersion v1, VsixVersion v2) => Compare(v1, v2) <= 0;
    public static bool operator >=(VsixVersion v1, VsixVersion v2) => Compare(v1, v2) >= 0;

    public int Major => this.v.Major;
    public int Minor => this.v.Minor;
    public int Build => this.v.Build;
    public int Revision => this.v.Revision;

    bool IPackageVersion.IsPrerelease => false;

    public static VsixVersion Create(int major, int minor, int build, int revision)
    {
        if (major < 0 || minor < 0)
            throw new ArgumentException("Invalid version number.");

        if (build < 0)
            return new(new(major, minor));

        if (revision < 0)
            return new(new(major, minor, build));
        
        return new(new(major, minor, build, revision));
    }

    public static VsixVersion Parse(string s) => new(Version.Parse(s));

#if NET7_0_OR_GREATER
    static VsixVersion IParsable<VsixVersion>.Parse(string s, IFormatProvider provider) => Parse(s);
#endif

#if NETSTANDARD
    public static bool TryParse([NotNullWhen(true)] string s, [MaybeNullWhen(false)] out VsixVersion value)
#else
    public static bool TryParse([NotNullWhen(true)] string? s, [MaybeNullWhen(false)] out VsixVersion value)
#endif
    {
        if (Version.TryParse(s, out var v))
        {
            value = new(v);
            return true;
        }
        else
        {
            value = null;
            return false;
        }
    }
#if NET7_0_OR_GREATER
    static bool IParsable<VsixVersion>.TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out VsixVersion result) => TryParse(s, out result);
#endif

#nullable enable

    public static int Compare(VsixVersion? v1, VsixVersion? v2)
    {
        if (ReferenceEquals(v1, v2))
            return 0;

        if (v1 is null)
            return -1;

        if (v2 is null)
            return 1;

        return v1.v.CompareTo(v2.v);
    }

    public static bool Equals(VsixVersion? v1, VsixVersion? v2)
    {
        if (ReferenceEquals(v1, v2))
            return true;

        if (v1 is null || v2 is null)
            return false;

        return v1.v.Equals(v2.v);
    }

    public bool Equals(VsixVersion? other) => Equals(this, other);

    public override bool Equals(object? obj) => this.Equals(obj as VsixVersion);
    public override int GetHashCode() => this.v.GetHashCode();
    public override string ToString() => this.v.ToString();

    public int CompareTo(VsixVersion? other) => Compare(this, other);
    string IPackageVersion.ToNormalizedUniqueString() => this.ToString();
}

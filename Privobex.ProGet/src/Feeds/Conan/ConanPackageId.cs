using System.Diagnostics.CodeAnalysis;

namespace Privobex.ProGet.Feeds.Conan;

/// <summary>
/// A Conan recipe reference: name/version[@user[/channel]]. User and channel are stored in the
/// package group as "user/channel"; "_" stands for a missing user or channel.
/// </summary>
public sealed class ConanPackageId : IEquatable<ConanPackageId>, IFormattable
{
    public ConanPackageId(string name, string version, string? user, string? channel)
    {
        this.Name = name;
        this.Version = version;
        this.User = AH.NullIf(AH.NullIf(user, string.Empty), "_");
        this.Channel = AH.NullIf(AH.NullIf(channel, string.Empty), "_");
    }
    public ConanPackageId(PackageVersionId purl)
        : this(purl.Name.Name, purl.Version!, GetGroupPart(purl.Name.Group, 0), GetGroupPart(purl.Name.Group, 1))
    {
    }

    public string Name { get; }
    public string Version { get; }
    public string? User { get; }
    public string? Channel { get; }

    /// <summary>
    /// Parses "name/version", "name/version@user" or "name/version@user/channel".
    /// </summary>
    public static ConanPackageId Parse(ReadOnlySpan<char> s)
    {
        int slash = s.IndexOf('/');
        if (slash <= 0)
            throw new FormatException("Invalid Conan reference.");

        var name = s[..slash];
        var rest = s[(slash + 1)..];
        string? user = null;
        string? channel = null;

        int at = rest.IndexOf('@');
        if (at >= 0)
        {
            var ns = rest[(at + 1)..];
            rest = rest[..at];
            int nsSlash = ns.IndexOf('/');
            if (nsSlash >= 0)
            {
                user = ns[..nsSlash].ToString();
                channel = ns[(nsSlash + 1)..].ToString();
            }
            else
            {
                user = ns.ToString();
            }
        }

        if (rest.IsEmpty || rest.Contains('/'))
            throw new FormatException("Invalid Conan reference.");

        return new ConanPackageId(name.ToString(), rest.ToString(), user, channel);
    }
    /// <summary>
    /// Parses the URL form "name/version/user/channel", where "_" marks a missing user or channel.
    /// </summary>
    public static ConanPackageId ParseFromUrl(ReadOnlySpan<char> s)
    {
        var parts = s.ToString().Split('/');
        if (parts.Length != 4 || parts.Take(2).Any(string.IsNullOrEmpty))
            throw new FormatException("Invalid Conan reference URL.");

        return new ConanPackageId(parts[0], parts[1], parts[2], parts[3]);
    }

    public PackageNameId ToPackageNameId()
    {
        string? group = this.User == null ? null : this.Channel == null ? this.User : $"{this.User}/{this.Channel}";
        return new PackageNameId(FeedType.Conan, this.Name, group);
    }

    public bool Equals([NotNullWhen(true)] ConanPackageId? other)
    {
        return other is not null
            && this.Name == other.Name
            && this.Version == other.Version
            && this.User == other.User
            && this.Channel == other.Channel;
    }
    public override bool Equals(object? obj) => this.Equals(obj as ConanPackageId);
    public override int GetHashCode() => HashCode.Combine(this.Name, this.Version, this.User, this.Channel);

    /// <summary>
    /// Returns name/version, followed by @user/channel when a user is set.
    /// </summary>
    public override string ToString() => this.ToString(null, null);
    public string ToString(string? format) => this.ToString(format, null);
    /// <summary>
    /// Formats: null or "G" gives name/version[@user[/channel]]; "F" always gives
    /// name/version@user/channel; "U" gives the URL path name/version/user/channel. "F" and "U" write
    /// "_" for a missing user or channel.
    /// </summary>
    public string ToString(string? format, IFormatProvider? formatProvider)
    {
        return format switch
        {
            null or "" or "G" => this.User == null ? $"{this.Name}/{this.Version}" : this.Channel == null ? $"{this.Name}/{this.Version}@{this.User}" : $"{this.Name}/{this.Version}@{this.User}/{this.Channel}",
            "F" => $"{this.Name}/{this.Version}@{this.User ?? "_"}/{this.Channel ?? "_"}",
            "U" => $"{this.Name}/{this.Version}/{this.User ?? "_"}/{this.Channel ?? "_"}",
            _ => throw new FormatException($"Unknown format: {format}")
        };
    }

    private static string? GetGroupPart(string? group, int index)
    {
        if (string.IsNullOrEmpty(group))
            return null;

        var parts = group.Split('/', 2);
        return index < parts.Length ? parts[index] : null;
    }
}

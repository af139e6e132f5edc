using System.Diagnostics.CodeAnalysis;

#nullable enable

namespace Privobex.ProGet;

/// <summary>
/// A package URL as text sees it: pkg:type/namespace/name@version?qualifiers. Namespace segments,
/// name and version are escaped one by one, so a group such as "@scope" or "a/b" round-trips.
/// </summary>
public sealed class PUrl
{
    /// <summary>
    /// The qualifier text is the raw "key=value" list stored with a package (its file type).
    /// </summary>
    public PUrl(string? type, string name, string? version = null, string? @namespace = null, string? fileType = null, int? id = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(type);
        ArgumentException.ThrowIfNullOrEmpty(name);
        this.PackageType = type;
        this.PackageName = name;
        this.PackageVersion = AH.NullIf(version, string.Empty);
        this.PackageGroupName = AH.NullIf(@namespace, string.Empty);
        this.Qualifier = AH.NullIf(fileType, string.Empty);
        this.Id = id;
    }

    public string PackageType { get; }
    public string PackageName { get; }
    public string? PackageVersion { get; }
    public string? PackageGroupName { get; }
    public string? Qualifier { get; }
    /// <summary>
    /// The database id of the package version, when known; never part of the text.
    /// </summary>
    public int? Id { get; }
    public string GroupAndName => this.PackageGroupName is null ? this.PackageName : this.PackageGroupName + "/" + this.PackageName;

    public static PUrl Parse(string s) => TryParse(s, out var purl) ? purl : throw new FormatException($"\"{s}\" is not a valid package URL.");
    public static bool TryParse([NotNullWhen(true)] string? s, [NotNullWhen(true)] out PUrl? purl)
    {
        purl = null;
        if (s is null || !s.StartsWith("pkg:", StringComparison.OrdinalIgnoreCase))
            return false;

        var rest = s[4..].Trim().TrimStart('/');
        var hash = rest.IndexOf('#');
        if (hash >= 0)
            rest = rest[..hash];

        string? qualifier = null;
        var question = rest.IndexOf('?');
        if (question >= 0)
        {
            qualifier = rest[(question + 1)..];
            rest = rest[..question];
        }

        var slash = rest.IndexOf('/');
        if (slash <= 0)
            return false;

        var type = rest[..slash].ToLowerInvariant();
        rest = rest[(slash + 1)..].Trim('/');

        string? version = null;
        var at = rest.LastIndexOf('@');
        if (at > rest.LastIndexOf('/'))
        {
            version = Uri.UnescapeDataString(rest[(at + 1)..]);
            rest = rest[..at];
        }

        var segments = rest.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        if (segments.Length == 0 || string.IsNullOrEmpty(segments[^1]))
            return false;

        purl = new PUrl(type, segments[^1], version, segments.Length > 1 ? string.Join('/', segments[..^1]) : null, qualifier);
        return true;
    }

    public override string ToString()
    {
        var text = "pkg:" + this.PackageType + "/" + string.Join('/', this.GroupAndName.Split('/').Select(Uri.EscapeDataString));
        if (this.PackageVersion is not null)
            text += "@" + Uri.EscapeDataString(this.PackageVersion);
        if (this.Qualifier is not null)
            text += "?" + this.Qualifier;
        return text;
    }
}

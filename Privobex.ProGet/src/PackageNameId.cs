using System.Diagnostics.CodeAnalysis;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;

#nullable enable

namespace Privobex.ProGet;

/// <summary>
/// A package name as a package URL names it: type, optional group and name, plus the database id
/// when known. Equality ignores the id and letter case; use Comparer.Ordinal to tell cases apart.
/// </summary>
public sealed record PackageNameId(string Type, string Name, string? Group = null, int? Id = null)
{
    /// <summary>
    /// Feed types without a package-URL type keep their stored code as the type.
    /// </summary>
    public PackageNameId(FeedType type, string name, string? group = null, int? id = null)
        : this(FeedTypes.ToPUrlPackageType(type) ?? FeedTypes.FromFeedType(type)!, name, group, id)
    {
    }

    /// <summary>
    /// Type holds either a package-URL type or a stored feed code, so the package-URL mapping is
    /// tried first and the raw type is the fallback.
    /// </summary>
    public FeedType? FeedType => FeedTypes.ToFeedType(FeedTypes.FromPUrlPackageType(this.Type) ?? this.Type);

    public static PackageNameId FromTable(IPackageNameId row) => new(row.PackageType_Name, row.Package_Name, row.PackageGroup_Name, row.PackageName_Id);

    /// <summary>
    /// Reads a package URL without version, e.g. pkg:nuget/MyCorp.MyLibrary.
    /// </summary>
    public static PackageNameId Parse(string s) => TryParse(s, out var nameId) ? nameId : throw new FormatException($"\"{s}\" is not a valid package name URL.");
    public static bool TryParse([NotNullWhen(true)] string? s, [NotNullWhen(true)] out PackageNameId? nameId)
    {
        // Fails for a URL that carries a version. The id is never taken from the URL.
        nameId = PUrl.TryParse(s, out var purl) && purl.PackageVersion is null ? new PackageNameId(purl.PackageType, purl.PackageName, purl.PackageGroupName) : null;
        return nameId is not null;
    }

    /// <summary>
    /// Example: Group "org.example" and Name "lib" give "org.example/lib".
    /// </summary>
    public string ToReadableName() => this.Group is null ? this.Name : this.Group + "/" + this.Name;

    public PackageNameId EnsureDatabaseId(DB.Context? db = null)
    {
        if (this.Id is not null)
            return this;
        // Returns a copy carrying the id. An id already present is returned without consulting the
        // database, and a null db uses the default context.
        return this with { Id = (db ?? DB.Context.Default).PackageNameIds_GetOrCreatePackageNameId(this.Type, this.Group!, this.Name, YNIndicator.Yes) };
    }
    public async Task<PackageNameId> EnsureDatabaseIdAsync(DB.Context? db = null)
    {
        if (this.Id is not null)
            return this;
        return this with { Id = await (db ?? DB.Context.Default).PackageNameIds_GetOrCreatePackageNameIdAsync(this.Type, this.Group!, this.Name, YNIndicator.Yes).ConfigureAwait(false) };
    }

    /// <summary>
    /// Ignores Id and letter case so that a parsed name and the same name read from a table compare
    /// equal; GetHashCode uses the same comparer to stay consistent.
    /// </summary>
    public bool Equals(PackageNameId? other) => Comparer.OrdinalIgnoreCase.Equals(this, other);
    public override int GetHashCode() => Comparer.OrdinalIgnoreCase.GetHashCode(this);
    /// <summary>
    /// Produces a package URL with no version, matching what Parse accepts.
    /// </summary>
    public override string ToString() => new PUrl(this.Type, this.Name, null, this.Group).ToString();

    public sealed class Comparer(StringComparer comparer) : IEqualityComparer<PackageNameId>
    {
        public static Comparer Ordinal { get; } = new(StringComparer.Ordinal);
        public static Comparer OrdinalIgnoreCase { get; } = new(StringComparer.OrdinalIgnoreCase);

        public bool Equals(PackageNameId? x, PackageNameId? y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;
            // A null Group and an empty Group are treated as the same.
            return comparer.Equals(x.Type, y.Type) && comparer.Equals(x.Name, y.Name) && comparer.Equals(x.Group ?? string.Empty, y.Group ?? string.Empty);
        }
        public int GetHashCode(PackageNameId obj) => HashCode.Combine(comparer.GetHashCode(obj.Type), comparer.GetHashCode(obj.Name), comparer.GetHashCode(obj.Group ?? string.Empty));
    }
}

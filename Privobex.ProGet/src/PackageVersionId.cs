using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.Feeds.Composer;
using Privobex.ProGet.Feeds.Conan;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.OpenVsx;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.Feeds.Rpm;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.Feeds.Vsix;

#nullable enable

namespace Privobex.ProGet;

/// <summary>
/// A package version as a package URL names it: name, version and qualifier, plus the database
/// id when known. Equality ignores the id and the letter case of the version.
/// </summary>
public sealed record PackageVersionId(PackageNameId Name, string Version, PUrlQualifier Qualifier = default, int? Id = null)
{
    /// <summary>
    /// Explicit because the conversion throws when the URL has no version; the reverse conversion
    /// always succeeds.
    /// </summary>
    public static explicit operator PackageVersionId(PUrl purl) => FromPUrl(purl);
    public static implicit operator PUrl(PackageVersionId id) => id.ToPurl();

    /// <summary>
    /// Keeps the URL's id, so a URL read from the database stays resolved.
    /// </summary>
    public static PackageVersionId FromPUrl(PUrl purl) => new(new PackageNameId(purl.PackageType, purl.PackageName, purl.PackageGroupName), purl.PackageVersion ?? throw new FormatException($"{purl} has no version."), purl.Qualifier, purl.Id);
    public static PackageVersionId FromTable(IPackageVersionId row) => new(PackageNameId.FromTable(row), row.Package_Version, row.Qualifier_Text, row.PackageVersion_Id);

    public PUrl ToPurl() => new(this.Name.Type, this.Name.Name, this.Version, this.Name.Group, this.Qualifier, this.Id);
    /// <summary>
    /// The id identifies the qualified version, so it is cleared along with the qualifier. When
    /// there is no qualifier, the same instance is returned with its id intact.
    /// </summary>
    public PackageVersionId WithoutQualifier() => this.Qualifier.IsEmpty ? this : this with { Qualifier = default, Id = null };

    /// <summary>
    /// Parses the version by the rules of the feed type; null when the type has no rules here or
    /// the text does not parse.
    /// </summary>
    public PackageVersion? ToVersion()
    {
        // A type that maps to no FeedType reaches the default arm and gives null.
        return this.Name.FeedType switch
        {
            FeedType.NuGet or FeedType.Chocolatey or FeedType.PowerShell => Parse<NuGetVersion>(),
            FeedType.Npm or FeedType.Cargo or FeedType.Universal or FeedType.Helm or FeedType.Terraform or FeedType.Pub => Parse<SemanticVersion2>(),
            FeedType.Maven2 => Parse<Maven2Version>(),
            FeedType.Pypi or FeedType.Conda => Parse<PypiVersion>(),
            FeedType.RubyGems => Parse<RubyGemVersion>(),
            FeedType.Cran => Parse<CranVersion>(),
            FeedType.Composer => Parse<ComposerVersion>(),
            FeedType.Conan => Parse<ConanVersion>(),
            FeedType.Apk => Parse<ApkVersion>(),
            FeedType.Rpm => Parse<FullRpmVersion>(),
            FeedType.Debian2 => Parse<Debian2Version>(),
            FeedType.OpenVsx => Parse<OpenVsxVersion>(),
            FeedType.Vsix => Parse<VsixVersion>(),
            _ => null
        };

        // Parses with a null format provider.
        PackageVersion? Parse<TVersion>() where TVersion : IPackageVersion<TVersion>
            => PackageVersion<TVersion>.TryParse(this.Version, null, out var version) ? version : null;
    }

    public PackageVersionId EnsureDatabaseId(DB.Context? db = null)
    {
        if (this.Id is not null)
            return this;
        var name = this.Name.EnsureDatabaseId(db);
        // The name id is resolved first because the version lookup needs it; the returned copy
        // carries both ids.
        return this with { Name = name, Id = (db ?? DB.Context.Default).PackageVersionIds_GetOrCreatePackageVersionId(name.Id, this.Version, this.Qualifier!, YNIndicator.Yes) };
    }
    public async Task<PackageVersionId> EnsureDatabaseIdAsync(DB.Context? db = null)
    {
        if (this.Id is not null)
            return this;
        var name = await this.Name.EnsureDatabaseIdAsync(db).ConfigureAwait(false);
        return this with { Name = name, Id = await (db ?? DB.Context.Default).PackageVersionIds_GetOrCreatePackageVersionIdAsync(name.Id, this.Version, this.Qualifier!, YNIndicator.Yes).ConfigureAwait(false) };
    }

    public bool Equals(PackageVersionId? other)
    {
        if (ReferenceEquals(this, other)) return true;
        // Qualifiers compare by their sorted, escaped text. Name equality ignores letter case and
        // the name's id.
        return other is not null && this.Name.Equals(other.Name) && string.Equals(this.Version, other.Version, StringComparison.OrdinalIgnoreCase) && this.Qualifier == other.Qualifier;
    }
    /// <summary>
    /// Matches Equals: the version is hashed case-insensitively, and the Name hash ignores its id.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(this.Name, StringComparer.OrdinalIgnoreCase.GetHashCode(this.Version), this.Qualifier);
    public override string ToString() => this.ToPurl().ToString();
}

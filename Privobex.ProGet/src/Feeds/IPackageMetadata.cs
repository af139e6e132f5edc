using System.Diagnostics.CodeAnalysis;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Web;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Represents metadata common to all <see cref="IPackage" /> implementations.
/// </summary>
public interface IPackageMetadata
{
    /// <summary>
    /// This is null unless an implementation supplies a connector.
    /// </summary>
    Connector? Connector => null;
    /// <summary>
    /// Falls back to Name unless an implementation overrides it.
    /// </summary>
    string DisplayName => this.Name;

    bool? AllowOverride { get; }
    bool Deprecated { get; }
    string? DeprecationReason { get; }
    FormattedText Description { get; }
    long? Downloads { get; }
    long? Size { get; }
    FeedPackageState PackageState { get; }
    PackageLicenseDeclaration LicenseDeclaration { get; }
    bool Listed { get; }
    string Name { get; }
    string OriginUrl { get; }
    DateTime? Published { get; }
    string? PublishedBy { get; }
    PackageVersionId PUrl { get; }
    byte[]? MD5 { get; }
    byte[]? SHA1 { get; }
    byte[]? SHA256 { get; }
    byte[]? SHA512 { get; }
    PackageVersion Version { get; }
    IReadOnlyCollection<DisplayableDependencyGroup> DependencyGroups { get; }

    /// <summary>
    /// Gets a package "property" value by name.
    /// </summary>
    /// <param name="name">Case-sensitive property name, e.g. "Id" or "Authors".</param>
    /// <param name="value">Result value, converted to a string.</param>
    /// <returns><see langword="true"/> if a property was found; otherwise <see langword="false"/>.</returns>
    bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value);

    /// <summary>
    /// Gets a package "property value" list that is safe to display to end users.
    /// </summary>
    /// <remarks>The properties have a type-specific order, e.g. NuGet properties are returned in the order they
    /// would be displayed in the .nuspec file.</remarks>
    IReadOnlyList<TitledItem<FormattedText>> DisplayProperties { get; }

    /// <summary>
    /// Gets a package block information list that is safe to display to end users.
    /// </summary>
    /// <remarks>The block information is a specialized kind of metadata; for example, NuGet nuspec dependencies
    /// or npm package.json scripts are displayed as blocks.</remarks>
    IReadOnlyList<TitledItem<FormattedText>> DisplayBlocks { get; }

    string FileName { get; }
    string DownloadUrl { get; }
    string? Summary { get; }

    string? IconUrl { get; }

    IFeedPackageVersionTable? LocalPackageInfo { get; }

    /// <summary>
    /// The default returns the already-available Description synchronously, with no I/O.
    /// Implementations that fetch descriptions separately can override it.
    /// </summary>
    ValueTask<FormattedText> GetDescriptionAsync(CancellationToken cancellationToken) => ValueTask.FromResult(Description);
    /// <summary>
    /// The default yields an empty history as a completed ValueTask, without allocating a Task.
    /// </summary>
    ValueTask<IReadOnlyCollection<RepackageHistory>> GetRepackageHistoryAsync(CancellationToken cancellationToken) => new([]);
}

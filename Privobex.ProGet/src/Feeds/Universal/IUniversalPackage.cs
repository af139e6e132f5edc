/*
 * Lets a universal package satisfy the generic package-metadata interface through default
 * interface implementations, with values drawn from its upack metadata and PUrl. Implementers
 * supply UPackMetadata and identity members. The license is always none and there are no display
 * blocks.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.ProGet.Feeds.Universal.JsonModels;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Universal;
public interface IUniversalPackage : IPackageMetadata
{
    UPackJsonData UPackMetadata { get; }

    FormattedText? IPackageMetadata.Description => this.UPackMetadata.Description != null ? new FormattedText(this.UPackMetadata.Description,TextFormat.Markdown) : null;
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties => [.. this.UPackMetadata.GetDisplayProperties()];
    bool IPackageMetadata.TryGetProperty(string name, [MaybeNullWhen(false)] out object value) => this.UPackMetadata.TryGetProperty(name, out value);
    /// <summary>
    /// The name and version come from PUrl and the group is left out, so name "tool" with version
    /// "1.2.0" gives "tool-1.2.0.upack".
    /// </summary>
    string IPackageMetadata.FileName => $"{this.PUrl.Name.Name}-{this.PUrl.Version}.upack";
    /// <summary>
    /// A grouped package gets a three-segment path, so group "g", name "tool" and version "1.0"
    /// give "/download/g/tool/1.0". An ungrouped one uses Name and Version.
    /// </summary>
    string IPackageMetadata.DownloadUrl => 
        this.PUrl.Name.Group != null
            ? $"/download/{this.PUrl.Name.Group}/{this.PUrl.Name.Name}/{this.Version}"
            : $"/download/{this.Name}/{this.Version}";
    PackageLicenseDeclaration IPackageMetadata.LicenseDeclaration => new PackageLicenseDeclaration.None();
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks => [];
}

/*
 * Describes a Terraform module as package metadata. Default members build the namespace and
 * download paths from the package URL's group and version plus the module name and provider. The
 * other metadata members return empty or null values, so an implementer supplies only a few
 * members.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Terraform;

public interface ITerraformModule : IPackageMetadata
{
    string ModuleName { get; }
    string Provider { get; }

    /// <summary>
    /// Uses the null-forgiving operator, so the package URL is expected to carry a group.
    /// </summary>
    public string Namespace => this.PUrl.Name.Group!;
    public JsonElement? ConnectorRegistryInfo => null;
    public FormattedText? Readme => null;

    /// <summary>
    /// For namespace "acme", module "vpc", provider "aws" and version 1.0.0, this yields
    /// "acme/vpc/aws/1.0.0/content.zip".
    /// </summary>
    public string ContentDownloadUrl => $"{this.Namespace}/{this.ModuleName}/{this.Provider}/{this.PUrl.Version}/content.zip";

    long? IPackageMetadata.Size => null;
    PackageLicenseDeclaration IPackageMetadata.LicenseDeclaration => new PackageLicenseDeclaration.None();
    IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups => [];
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties => [];
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks => [];

    string IPackageMetadata.FileName => this.PUrl.Name.Name + "-" + this.PUrl.Version + ".upack";
    /// <summary>
    /// Same path as ContentDownloadUrl but ending in content.upack.
    /// </summary>
    string IPackageMetadata.DownloadUrl => $"{this.Namespace}/{this.ModuleName}/{this.Provider}/{this.PUrl.Version}/content.upack";

    /// <summary>
    /// Reports no properties for any name, with value set to null.
    /// </summary>
    bool IPackageMetadata.TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
    {
        value = null;
        return false;
    }
}

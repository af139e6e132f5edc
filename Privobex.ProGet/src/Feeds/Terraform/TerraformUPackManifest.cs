/*
 * Reads the upack.json of a Terraform module package into a module name, provider, package id,
 * summary and readme. A manifest is created from a package zip stream, which also returns the raw
 * upack.json bytes, or from the bytes kept in a table row. Any other property is looked up on
 * demand through a closure over the parsed metadata. The license declaration is always None.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licenses;
using Privobex.UPack;
using Privobex.UPack.Packaging;

namespace Privobex.ProGet.Feeds.Terraform;

public sealed class TerraformUPackManifest : IPackageManifest<TerraformUPackManifest>
{
    private readonly Func<string, string?> getProperty;

    /// <summary>
    /// Requires both version and name, and the name must contain exactly one dot. For example,
    /// "vpc.aws" gives module "vpc" and provider "aws", while "a.b.c" or "vpc" is rejected.
    /// </summary>
    private TerraformUPackManifest(UniversalPackageMetadata upackJson)
    {
        var version = upackJson.Version ?? throw new InvalidPackageException("Missing required property \"version\"");
        var name = upackJson.Name ?? throw new InvalidPackageException("Missing required property \"name\"");
        var nameParts = name.Split('.');
        if (nameParts.Length != 2)
            throw new InvalidPackageException("Property \"name\" must be formatted as {moduleName}.{provider}");

        this.ModuleName = nameParts[0];
        this.Provider = nameParts[1];
        this.PUrl = new PackageVersionId(
            new PackageNameId("terraform", this.ModuleName + "." + this.Provider, upackJson.Group),
            version.ToString()
        );

        // The closure keeps the parsed metadata alive for later TryGetProperty calls.
        this.getProperty = propertyName => upackJson[propertyName]?.ToString();
        this.Summary = upackJson["summary"]?.ToString();
        // The readme sits at modulePackaging.registryMetadata.root.readme. If any level is missing
        // or is not a dictionary, Readme stays null.
        if (upackJson is IDictionary<string, object?> asDictionary
            && asDictionary.TryGetValue("modulePackaging", out var modulePackaging)
            && modulePackaging is IDictionary<string, object?> asModulePackaging
            && asModulePackaging.TryGetValue("registryMetadata", out var registryMetadata)
            && registryMetadata is IDictionary<string, object?> asRegistryMetadata
            && asRegistryMetadata.TryGetValue("root", out var root)
            && root is IDictionary<string, object?> asRoot
            && asRoot.TryGetValue("readme", out var readme))
        {
            this.Readme = readme?.ToString();
        }
    }

    public PackageVersionId PUrl { get; }
    public string ModuleName { get; }
    public string Provider { get; }
    public string? Summary { get; }
    public string? Readme { get; }
    PackageLicenseDeclaration IPackageManifest.LicenseDeclaration => new PackageLicenseDeclaration.None();

    static (TerraformUPackManifest, byte[]) IPackageManifest<TerraformUPackManifest>.ReadAndParseMetadataFromPackage(
        Stream packageStream,
        PackageInstallMetadata? installMetadata)
    {
        // leaveOpen keeps the caller's stream open after the archive is disposed.
        using var zip = new ZipArchive(packageStream, ZipArchiveMode.Read, leaveOpen: true);
        var metadataEntry = zip.GetEntry("upack.json") ?? throw new InvalidDataException("upack.json not found in package.");

        using var metadataStream = metadataEntry.Open();
        // The entry is copied into memory so the same bytes are both parsed and returned. Position
        // must be reset first, or Parse would start at the end, while ToArray returns every byte
        // whatever the position.
        using var replicableStream = new MemoryStream();
        metadataStream.CopyTo(replicableStream);
        replicableStream.Position = 0;

        return (new TerraformUPackManifest(UniversalPackageMetadata.Parse(replicableStream)), replicableStream.ToArray());
    }
    static TerraformUPackManifest IPackageManifest<TerraformUPackManifest>.ReadMetadataFromDataRow(IFeedPackageVersionTable row)
    {
        // This expects the row to carry manifest bytes, as the null-forgiving operator asserts.
        using var manifestStream = new MemoryStream(row.Manifest_Bytes!);
        return new TerraformUPackManifest(UniversalPackageMetadata.Parse(manifestStream));
    }
    bool IPackageManifest.TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
    {
        value = this.getProperty(name);
        // An empty string value counts as absent, just like a missing property.
        return value != null && !string.IsNullOrEmpty(value.ToString());
    }
}

using System.Diagnostics.CodeAnalysis;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;

#nullable enable

namespace Privobex.ProGet.Feeds;

/// <summary>
/// What a feed type's manifest tells about the package it was read from.
/// </summary>
public interface IPackageManifest
{
    PackageVersionId? PUrl { get; }
    PackageLicenseDeclaration? LicenseDeclaration { get; }

    /// <summary>
    /// Looks up a manifest property by the name the feed type's format gives it.
    /// </summary>
    bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value);
}

/// <summary>
/// A feed type's manifest, read from a package file or from a stored package version row.
/// </summary>
public interface IPackageManifest<TManifest> : IPackageManifest where TManifest : IPackageManifest<TManifest>
{
    /// <summary>
    /// Reads the manifest from a package file; also gives the manifest bytes to store with the row.
    /// </summary>
    static abstract (TManifest, byte[]?) ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata installMetadata);
    static abstract TManifest ReadMetadataFromDataRow(IFeedPackageVersionTable row);
}

/*
 * Presents a conda package that a connector reports but that is not stored locally as package
 * metadata. Name, version, license, summary, purl and extra properties come from the manifest,
 * while hashes and size come from the constructor. The other members return fixed values: listed,
 * not deprecated, remote state, with no publisher, download count or local info.
 */
using Privobex.IO;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Feeds.Conda;

internal sealed class RemoteCondaPackage(CondaPackageManifest manifest, CondaConnector connector, byte[] md5, byte[] sha256, long size) : ICondaPackage
{
    public CondaConnector Connector { get; } = connector;
    public CondaPackageManifest Manifest { get; } = manifest;
    Connector IPackageMetadata.Connector => this.Connector;

    bool?   IPackageMetadata.AllowOverride => null;
    bool    IPackageMetadata.Deprecated => false;
    string? IPackageMetadata.DeprecationReason => null;
    long?   IPackageMetadata.Downloads => null;
    public long?                     Size { get; } = size;
    Licenses.PackageLicenseDeclaration IPackageMetadata.LicenseDeclaration => this.Manifest.LicenseDeclaration;
    bool   IPackageMetadata.Listed => true;
    string IPackageMetadata.Name => this.Manifest.Name;
    /// <summary>
    /// The origin is the connector's URL, not a per-package download location.
    /// </summary>
    string IPackageMetadata.OriginUrl => this.Connector.ConnectorUrl;
    /// <summary>
    /// The timestamp is read as milliseconds since the Unix epoch, so 1000 gives 1970-01-01
    /// 00:00:01 UTC; zero or negative values give null.
    /// </summary>
    DateTime? IPackageMetadata.Published => this.Manifest.Timestamp > 0 ? DateTime.UnixEpoch.Add(TimeSpan.FromMilliseconds(this.Manifest.Timestamp)) : null;
    string? IPackageMetadata.PublishedBy => null;
    PackageVersionId  IPackageMetadata.PUrl => this.Manifest.PUrl;
    public byte[] MD5 { get; } = md5;
    byte[]? IPackageMetadata.SHA1 => null;
    public byte[] SHA256 { get; } = sha256;
    byte[]? IPackageMetadata.SHA512 => null;
    PackageVersion IPackageMetadata.Version => this.Manifest.Version;
    string? IPackageMetadata.Summary => this.Manifest.Summary;
    FeedPackageState IPackageMetadata.PackageState => FeedPackageState.Remote;
    IFeedPackageVersionTable? IPackageMetadata.LocalPackageInfo => null;

    /// <summary>
    /// Extra property lookups go straight to the manifest.
    /// </summary>
    bool IPackageMetadata.TryGetProperty(string name, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out object? value) => this.Manifest.TryGetProperty(name, out value);
}

using System.Diagnostics.CodeAnalysis;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Debian2;

/// <summary>
/// The control paragraph of a .deb package, with the distro and component the package is published
/// to; the paragraph's bytes are what the feed stores and writes into its Packages indexes.
/// </summary>
public sealed class DebianControlHeader : IPackageManifest<DebianControlHeader>
{
    private DebianControlHeader(Dictionary<string, string> control, string distro, string? component)
    {
        this.Control = control;
        this.Distro = distro;
        this.Component = component;
    }

    public Dictionary<string, string> Control { get; }
    public string Distro { get; }
    public string? Component { get; }
    /// <summary>
    /// A control file without an Architecture field is taken as "all".
    /// </summary>
    public PackageVersionId PUrl => Debian2Feed.GetPUrl(this.Control["Package"], this.Control["Version"], this.Control.GetValueOrDefault("Architecture") ?? "all", this.Distro, this.Component ?? "main");
    public PackageLicenseDeclaration LicenseDeclaration => new PackageLicenseDeclaration.None();

    static (DebianControlHeader, byte[]?) IPackageManifest<DebianControlHeader>.ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata installMetadata)
    {
        var data = DebianPackage.ReadControlFile(packageStream);
        var control = DebianControlHelper.Read(data);
        if (string.IsNullOrWhiteSpace(control.GetValueOrDefault("Package")) || string.IsNullOrWhiteSpace(control.GetValueOrDefault("Version")))
            throw new InvalidPackageException("The control file has no Package or Version field.");

        return (new DebianControlHeader(control, installMetadata.DebianDistribution, installMetadata.DebianComponent), data);
    }
    static DebianControlHeader IPackageManifest<DebianControlHeader>.ReadMetadataFromDataRow(IFeedPackageVersionTable row)
    {
        var qualifier = new PUrlQualifier(row.Qualifier_Text);
        return new DebianControlHeader(DebianControlHelper.Read(row.Manifest_Bytes), qualifier["distro"], qualifier["component"]);
    }
    public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
    {
        var found = this.Control.TryGetValue(name, out var text);
        value = text;
        return found;
    }
}

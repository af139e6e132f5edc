namespace Privobex.ProGet.Feeds.NuGet.V2;

/// <summary>
/// A v2 entry as this server lists it: a local package or one from a connector, with the server's
/// own properties (IsLocalPackage, IsCached, ProGetConnectorId) among the entry's properties.
/// </summary>
public abstract class ProGetFeedPackageV2(IEnumerable<NuGetPackagePropertyInfo> properties) : NuGetPackageV2(properties)
{
    public bool IsLocalPackage => this.GetPropertyValueOrDefault<bool>("IsLocalPackage");
    public bool IsCached => this.GetPropertyValueOrDefault<bool>("IsCached");
    public int? ProGetConnectorId => this.GetPropertyValueOrDefault<int?>("ProGetConnectorId");
}

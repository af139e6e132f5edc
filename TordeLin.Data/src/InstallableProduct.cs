using System.Collections.Generic;
using System.Linq;
using Privobex.UPack;

#nullable enable

namespace TordeLin.Data;

/// <summary>
/// A known product with the versions the feed offers. VersionToInstall starts at the default given
/// to the constructor.
/// </summary>
public class InstallableProduct : ViewModel
{
    private UniversalPackageVersion? versionToInstall;

    public InstallableProduct(KnownProduct product, UniversalPackageVersion? defaultVersionToInstall, IEnumerable<UniversalPackageVersion> allVersions)
    {
        this.Product = product;
        this.versionToInstall = defaultVersionToInstall;
        this.AllVersions = allVersions.ToList();
    }

    public KnownProduct Product { get; }
    public string Name => this.Product.Name;
    public IReadOnlyList<UniversalPackageVersion> AllVersions { get; }
    public UniversalPackageVersion? VersionToInstall { get => this.versionToInstall; set => this.SetValue(ref this.versionToInstall, value); }
    /// <summary>
    /// Only ProGet can run on Postgres.
    /// </summary>
    public bool SupportsPostgres => this.Product.Code == "PG";
    /// <summary>
    /// The Windows services are named after the product, as INEDOPROGETSVC and INEDOPROGETWEBSVC are.
    /// </summary>
    public string ServiceName => "INEDO" + this.Name.ToUpperInvariant() + "SVC";
    public string WebServerServiceName => "INEDO" + this.Name.ToUpperInvariant() + "WEBSVC";
}

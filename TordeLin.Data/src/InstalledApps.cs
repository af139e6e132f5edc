using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.UPack;
using Privobex.UPack.Packaging;
using TordeLin.Configuration;

#nullable enable

namespace TordeLin.Data;

/// <summary>
/// The known products installed on this machine and the ones the configured feed offers besides.
/// Both lists are empty until RefreshAsync has run.
/// </summary>
public sealed class InstalledApps : ViewModel
{
    private IReadOnlyList<InstalledProduct> installed = [];
    private IReadOnlyList<InstallableProduct> available = [];
    private bool loading;

    private InstalledApps()
    {
    }

    public static InstalledApps Instance { get; } = new InstalledApps();

    public IReadOnlyList<InstalledProduct> Installed { get => this.installed; private set => this.SetValueWithDependent(ref this.installed, value, nameof(this.AnyInstalled)); }
    /// <summary>
    /// Products that are not installed and have at least one version in the feed.
    /// </summary>
    public IReadOnlyList<InstallableProduct> Available { get => this.available; private set => this.SetValueWithDependent(ref this.available, value, nameof(this.AnyAvailable)); }
    /// <summary>
    /// True while a refresh runs; the hub also sets it after an install, upgrade or uninstall,
    /// before the main page refreshes the lists again.
    /// </summary>
    public bool Loading { get => this.loading; set => this.SetValue(ref this.loading, value); }
    public bool AnyInstalled => this.Installed.Count > 0;
    public bool AnyAvailable => this.Available.Count > 0;

    /// <summary>
    /// Reads each product's versions from the PrivobexReleases group of the hub's feed, then the
    /// products registered in the machine package registry. An available product is offered at its
    /// newest stable version, or at its newest version when it has only prereleases. The hub
    /// passes its own version; the lists do not depend on it. Feed errors are thrown.
    /// </summary>
    public async Task RefreshAsync(UniversalPackageVersion? hubVersion = null)
    {
        this.Loading = true;
        try
        {
            await this.LoadAsync();
        }
        finally
        {
            this.Loading = false;
        }
    }

    private async Task LoadAsync()
    {
        var feed = HubConfig.Instance.GetFeedClient();
        var versions = new Dictionary<KnownProduct, List<UniversalPackageVersion>>();
        foreach (var product in KnownProduct.AllProducts)
        {
            var packages = await feed.ListPackageVersionsAsync(new UniversalPackageId("PrivobexReleases", product.Name));
            versions[product] = packages.Select(p => p.Version).OrderDescending().ToList();
        }

        var installed = new List<InstalledProduct>();
        foreach (var package in await PackageRegistry.GetRegistry(true).GetInstalledPackagesAsync())
        {
            var product = KnownProduct.AllProducts.FirstOrDefault(p => string.Equals(p.Name, package.Name, StringComparison.OrdinalIgnoreCase));
            var version = UniversalPackageVersion.TryParse(package.Version);
            if (product != null && version != null && string.Equals(package.Group, "PrivobexReleases", StringComparison.OrdinalIgnoreCase))
                installed.Add(new InstalledProduct(product, version, versions[product], package.InstallPath));
        }

        this.Installed = installed;
        this.Available = KnownProduct.AllProducts
            .Where(p => versions[p].Count > 0 && !installed.Any(i => i.Product == p))
            .Select(p => new InstallableProduct(p, versions[p].FirstOrDefault(v => v.Prerelease == null) ?? versions[p][0], versions[p]))
            .ToList();
    }
}

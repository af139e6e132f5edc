/*
 * Loads package versions from the configured feed, filters and groups them per product, preselects
 * the newest stable version of each, and exposes them to the offline installer page.
 * InitializeAync must run once to fill allPackages and Packages and to clear Loading. CanCreate
 * stays false until then, and also while OutputDirectory is not rooted. Changing ShowPrerelease
 * rebuilds Packages from the cached allPackages without querying the feed again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TordeLin.Configuration;
using TordeLin.Data;

namespace TordeLin.Pages.Offline;

public sealed class ConfigureOfflineInstallerViewModel : ViewModel
{
    /// <summary>
    /// Full sorted list kept after loading; null until InitializeAync finishes.
    /// </summary>
    private List<OfflinePackageViewModel> allPackages;
    private bool showPrerelease = false;
    private bool loading;
    private string outputDirectory;
    private IEnumerable<OfflinePackageViewModel> packages;

    public ConfigureOfflineInstallerViewModel(bool initiallyLoading)
    {
        this.loading = initiallyLoading;
        this.outputDirectory = string.Empty;
    }

    public bool Loading
    {
        get => this.loading;
        // Loaded and CanCreate are computed from this flag, so they are named as dependents to be
        // refreshed along with it.
        private set => this.SetValueWithDependents(ref this.loading, value, nameof(this.Loaded), nameof(this.CanCreate));
    }
    public bool Loaded => !this.Loading;
    public IEnumerable<OfflinePackageViewModel> Packages
    {
        get => this.packages;
        private set => this.SetValue(ref this.packages, value);
    }
    public bool ShowPrerelease
    {
        get => this.showPrerelease;
        set
        {
            // SetValue returns true only when the value changed, so setting the same value again
            // does not rebuild the list.
            if (this.SetValue(ref this.showPrerelease, value))
            {
                // Before loading finishes allPackages is null, and the list becomes empty.
                var packages = this.allPackages?.AsEnumerable() ?? Array.Empty<OfflinePackageViewModel>();
                if (!value)
                    packages = packages.Where(p => string.IsNullOrEmpty(p.Version.Prerelease));

                this.Packages = packages;
            }
        }
    }
    public string OutputDirectory
    {
        get => this.outputDirectory;
        // Null is stored as an empty string, so Path.Combine in the page's browse handler never
        // receives null.
        set => this.SetValueWithDependent(ref this.outputDirectory, value ?? string.Empty, nameof(this.CanCreate));
    }
    public bool CanCreate => this.Loaded && Path.IsPathRooted(this.OutputDirectory);

    public async Task InitializeAync()
    {
        var client = HubConfig.Instance.GetFeedClient();

        var versions = await GetAllPackageVersionsAsync();
        // Keeps known products in the release group. Prerelease labels containing "ci" in any case
        // are dropped unless CI builds are shown: "rc.1" stays, "CI.42" goes, and a null label
        // gives -1 and stays.
        var filtered = versions.Where(
            p => string.Equals(p.Group, "PrivobexReleases", StringComparison.OrdinalIgnoreCase)
            && KnownProduct.IsKnownProduct(p.Name)
            && (HubConfig.Instance.ShowCIBuilds || (p.Version.Prerelease?.IndexOf("ci", StringComparison.OrdinalIgnoreCase) ?? -1) < 0)
        ).GroupBy(p => p.Name);

        var all = new List<OfflinePackageViewModel>();
        foreach (var group in filtered.OrderBy(p => p.Key))
        {
            // Versions are ordered newest first. For 3.0.0-rc.1, 2.5.0 and 2.4.0, the first stable
            // one, 2.5.0, is selected; a product with only prereleases gets no selection.
            var products = group.OrderByDescending(p => p.Version).Select(v => new OfflinePackageViewModel(v)).ToList();

            // select the latest stable version
            var first = products.FirstOrDefault(v => string.IsNullOrEmpty(v.Version.Prerelease));
            if (first != null)
                first.Selected = true;

            all.AddRange(products);
        }

        // The final order puts selected versions first, then sorts by product name, then by newest
        // version.
        all = [.. all.OrderByDescending(p => p.Selected).ThenBy(p => p.Product).ThenByDescending(p => p.Version)];
        this.allPackages = all;

        // The initial view shows only stable versions, matching ShowPrerelease's false default.
        this.Packages = all.Where(p => string.IsNullOrEmpty(p.Version.Prerelease));

        this.Loading = false;
    }

    internal static async Task<List<Privobex.UPack.Net.RemoteUniversalPackageVersion>> GetAllPackageVersionsAsync()
    {
        var feed = HubConfig.Instance.GetFeedClient();
        // Three packages in one group are listed in turn; each awaited call finishes before the
        // next one starts.
        var buildMasterVersions = await feed.ListPackageVersionsAsync(new Privobex.UPack.UniversalPackageId("PrivobexReleases", "BuildMaster"));
        var otterVersions = await feed.ListPackageVersionsAsync(new Privobex.UPack.UniversalPackageId("PrivobexReleases", "Otter"));
        var progetVersions = await feed.ListPackageVersionsAsync(new Privobex.UPack.UniversalPackageId("PrivobexReleases", "ProGet"));
        // Capacity is the sum of the three result counts, so the list does not need to grow while
        // the ranges are added.
        var all = new List<Privobex.UPack.Net.RemoteUniversalPackageVersion>(buildMasterVersions.Count + otterVersions.Count + progetVersions.Count);
        all.AddRange(buildMasterVersions);
        all.AddRange(otterVersions);
        all.AddRange(progetVersions);

        return all;
    }
}

namespace Privobex.ProGet.Feeds.Conda;

/// <summary>
/// Collects channeldata entries from the feed and its connectors. The first entry for a package
/// name keeps its metadata (local packages are added first); later entries only add subdirs.
/// </summary>
internal sealed class ChannelDataBuilder
{
    private readonly Dictionary<string, CondaChannelPackageInfo> packages = [];
    private readonly Dictionary<string, HashSet<string>> subdirs = [];

    public ChannelDataBuilder(IEnumerable<CondaChannelPackageInfo> packages)
    {
        foreach (var p in packages)
            this.Add(p);
    }

    public void Add(CondaChannelPackageInfo package)
    {
        if (this.packages.TryAdd(package.Name, package))
            this.subdirs[package.Name] = [.. package.Subdirs];
        else
            this.subdirs[package.Name].UnionWith(package.Subdirs);
    }

    public IEnumerable<CondaChannelPackageInfo> GetChannelData()
    {
        foreach (var (name, package) in this.packages.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var all = this.subdirs[name];
            yield return all.Count == package.Subdirs.Count ? package : new CondaChannelPackageInfo(package.Manifest, all);
        }
    }
}

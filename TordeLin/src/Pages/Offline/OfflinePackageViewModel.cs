using Privobex.UPack;
using Privobex.UPack.Net;

namespace TordeLin.Pages.Offline;

/// <summary>
/// One product version in the offline installer's list; Selected versions are downloaded.
/// </summary>
public sealed class OfflinePackageViewModel(RemoteUniversalPackageVersion package) : ViewModel
{
    private bool selected;

    public string Product { get; } = package.Name;
    public UniversalPackageVersion Version { get; } = package.Version;
    public bool Selected
    {
        get => this.selected;
        set => this.SetValue(ref this.selected, value);
    }
}

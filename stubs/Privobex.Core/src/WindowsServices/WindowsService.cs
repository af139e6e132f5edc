// Stands in for Privobex.WindowsServices.WindowsService from the maker's Windows services library:
// an installed Windows service's settings as the service control manager records them.
using Microsoft.Win32;

namespace Privobex.WindowsServices;

public sealed class WindowsService : IDisposable
{
    private WindowsService(string? userAccountName) => this.UserAccountName = userAccountName;

    public string? UserAccountName { get; }

    /// <summary>
    /// Null when no service of that name is installed, which is always so off Windows.
    /// </summary>
    public static WindowsService? GetService(string name)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
        return key != null ? new WindowsService(key.GetValue("ObjectName") as string) : null;
    }

    /// <summary>
    /// The settings are read when the service is opened, so nothing is left open.
    /// </summary>
    public void Dispose()
    {
    }
}

/*
 * Serves as an uninstall-or-launch window for an installed package found in a non-global package
 * registry. Both buttons first look the package up through GetInstalledPackageAsync, which holds
 * the registry lock while reading. Uninstall also unregisters the package and deletes the Windows
 * uninstall key and a Start Menu shortcut. It then starts a finalizer copied into the temp folder,
 * passing it the install path. Launch only reads the entry and starts the installed executable.
 * Either path ends by shutting the application down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Privobex.UPack.Packaging;
using Microsoft.Win32;

namespace TordeLin.Uninstaller;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private static async Task UninstallAsync()
    {
        // Unregistering comes first, so the entry is gone even if a later step throws; the
        // returned entry still supplies InstallPath.
        var package = await GetInstalledPackageAsync(unregister: true);

        // With throwOnMissingSubKey false, a missing key is not an error, so a repeated run gets
        // past this step.
        Registry.LocalMachine.DeleteSubKeyTree(
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PrivobexDesktopHub",
            throwOnMissingSubKey: false
        );

        try
        {
            // Any failure here is swallowed so the remaining steps still run.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", $"TordeLin.lnk"));
        }
        catch
        {
        }

        var installPath = package?.InstallPath;
        if (!string.IsNullOrWhiteSpace(installPath))
        {
            var tempDir = Path.GetTempPath();
            // The finalizer runs from the temp copy, not from the install folder it is given;
            // overwrite true replaces any earlier copy.
            File.Copy(Path.Combine(installPath, "TordeLinUninstallFinalizer.exe"), Path.Combine(tempDir, "TordeLinUninstallFinalizer.exe"), true);

            Process.Start(new ProcessStartInfo
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                FileName = Path.Combine(tempDir, "TordeLinUninstallFinalizer.exe"),
                ArgumentList = { installPath }
            });
        }

        // Reached whether or not a package was found.
        global::System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Finds the DesktopHub package in the PrivobexReleases group, matching case-insensitively, and
    /// unregisters it when asked. Returns the entry, or null if none is installed.
    /// </summary>
    private static async Task<RegisteredPackage?> GetInstalledPackageAsync(bool unregister)
    {
        RegisteredPackage? installed;
        using (var registry = PackageRegistry.GetRegistry(doGlobal: false))
        {
            await registry.LockAsync();
            var installedPackages = await registry.GetInstalledPackagesAsync();
            // Only the first match is used; later duplicates are ignored.
            installed = installedPackages.FirstOrDefault(p => string.Equals(p.Group, "PrivobexReleases", StringComparison.OrdinalIgnoreCase) && string.Equals(p.Name, "DesktopHub", StringComparison.OrdinalIgnoreCase));
            if (installed is not null && unregister)
            {
                await registry.UnregisterPackageAsync(installed);
            }

            await registry.UnlockAsync();
        }

        return installed;
    }

    private async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        await UninstallAsync();
    }

    private async void Launch_Click(object sender, RoutedEventArgs e)
    {
        // If no package is found, the path is null, nothing is started, and the app still shuts
        // down.
        var installPath = (await GetInstalledPackageAsync(unregister: false))?.InstallPath;
        if (!string.IsNullOrWhiteSpace(installPath))
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(installPath, "TordeLin.exe")
            });
        }

        global::System.Windows.Application.Current.Shutdown();
    }
}

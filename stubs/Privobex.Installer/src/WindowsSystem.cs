// Stands in for Privobex.Installer.WindowsSystem from the maker's installer framework: checks of
// Windows features. ASP.NET 4 registers itself under HKLM\SOFTWARE\Microsoft\ASP.NET\4.0.30319.0;
// elsewhere it is never installed.
using System;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Privobex.Installer
{
    public static class WindowsSystem
    {
        public static Task<bool> GetIsASPNETInstalledAsync()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return Task.FromResult(false);

            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ASP.NET\4.0.30319.0"))
                return Task.FromResult(key != null);
        }
    }
}

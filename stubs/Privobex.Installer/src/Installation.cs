// Stands in for Privobex.Installer.Installation from the maker's installer framework: the product's
// MSI package on this machine. On Windows the installed version comes from the Windows Installer
// (msi.dll) by upgrade code; elsewhere there is no Windows Installer and nothing is installed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Privobex.Installer
{
    public static class Installation
    {
        /// <summary>
        /// The version of the first product installed under the upgrade code, or null.
        /// </summary>
        public static Version GetInstalledVersion(Guid upgradeCode)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return null;

            var productCode = new StringBuilder(39);
            if (MsiEnumRelatedProducts(upgradeCode.ToString("B"), 0, 0, productCode) != 0)
                return null;

            var version = new StringBuilder(64);
            int length = version.Capacity;
            if (MsiGetProductInfo(productCode.ToString(), "VersionString", version, ref length) != 0)
                return null;

            return Version.TryParse(version.ToString(), out var v) ? v : null;
        }

        /// <summary>
        /// The MSI public properties (NAME=value) of the settings' [MsiParameter] properties, as a
        /// host passes them to msiexec.
        /// </summary>
        public static IEnumerable<string> GetMsiProperties(InstallSettings settings)
        {
            return settings.GetType()
                .GetProperties()
                .Select(p => new { Property = p, Parameter = (MsiParameterAttribute)Attribute.GetCustomAttribute(p, typeof(MsiParameterAttribute)) })
                .Where(p => p.Parameter != null)
                .Select(p => p.Parameter.Name + "=\"" + Convert.ToString(p.Property.GetValue(settings)).Replace("\"", "\"\"") + "\"");
        }

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiEnumRelatedProducts(string upgradeCode, int reserved, int index, StringBuilder productCode);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetProductInfo(string product, string property, StringBuilder value, ref int length);
    }
}

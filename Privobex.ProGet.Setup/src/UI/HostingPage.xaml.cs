/*
 * Hosting page code-behind: it loads its XAML layout and exposes a shared check for whether
 * ASP.NET is installed.
 */
using System.Windows;
using Privobex.Installer;
using Privobex.Installer.Configuration;
using Privobex.Installer.UI;

namespace Privobex.ProGet.Setup.UI
{
    /// <summary>
    /// Interaction logic for HostingPage.xaml
    /// </summary>
    public partial class HostingPage : InstallerPageBase
    {
        /// <summary>
        /// Static readonly, so a single check is created once and shared by every page instance.
        /// </summary>
        public static readonly AsyncInit<bool> IsASPNETInstalled = new AsyncInit<bool>(WindowsSystem.GetIsASPNETInstalledAsync);

        public HostingPage()
        {
            this.InitializeComponent();
        }
    }
}

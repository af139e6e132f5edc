// Stands in for Privobex.Installer.UI.InstallerPageBase from the maker's installer framework: the
// base of a WPF installer page, which reads and writes the installation's options.
using System.Windows.Controls;
using Privobex.Installer.Configuration;

namespace Privobex.Installer.UI
{
    public class InstallerPageBase : UserControl
    {
        public InstallerOptions InstallationOptions { get; set; }
    }
}

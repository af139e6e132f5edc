// Stands in for the options base of Privobex.Installer.Configuration from the maker's installer
// framework: the choices a WPF installer's pages gather; a product derives its own options.
namespace Privobex.Installer.Configuration
{
    public class InstallerOptions
    {
    }
}

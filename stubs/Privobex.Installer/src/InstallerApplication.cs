// Stands in for Privobex.Installer.InstallerApplication from the maker's installer framework: what
// the installer application knows about the machine it runs on.
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace Privobex.Installer
{
    public static class InstallerApplication
    {
        /// <summary>
        /// Whether a network connection is up (needed for a trial or licence key registration).
        /// </summary>
        public static AsyncInit<bool> HasConnectivity { get; } = new AsyncInit<bool>(() => Task.FromResult(NetworkInterface.GetIsNetworkAvailable()));
    }
}

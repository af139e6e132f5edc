// Stands in for Privobex.Installer.InstallSettings from the maker's installer framework: the
// choices a setup wizard gathers; a product derives its own settings from it.
using System.Text;

namespace Privobex.Installer
{
    public class InstallSettings
    {
        public bool IsUpgrade { get; set; }
        public string InstallRootPath { get; set; }
        public int Port { get; set; } = 80;

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("IsUpgrade = " + this.IsUpgrade);
            sb.AppendLine("InstallRootPath = " + this.InstallRootPath);
            sb.AppendLine("Port = " + this.Port);
            return sb.ToString();
        }
    }
}

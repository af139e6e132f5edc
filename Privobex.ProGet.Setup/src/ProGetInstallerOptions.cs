using Privobex.Installer.Configuration;

namespace Privobex.ProGet.Setup
{
    /// <summary>
    /// The choices of the WPF installer pages for ProGet.
    /// </summary>
    public sealed class ProGetInstallerOptions : InstallerOptions
    {
        public ProGetEdition Edition { get; set; }
    }
}

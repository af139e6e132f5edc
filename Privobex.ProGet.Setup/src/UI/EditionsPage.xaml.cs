/*
 * Records the user's edition choice. Each radio button's Checked handler writes the matching
 * ProGetEdition onto the shared installer options, casting them to ProGetInstallerOptions first.
 */
using System.Windows;
using Privobex.Installer;
using Privobex.Installer.Configuration;
using Privobex.Installer.UI;

namespace Privobex.ProGet.Setup.UI
{
    /// <summary>
    /// Interaction logic for EditionsPage.xaml
    /// </summary>
    public partial class EditionsPage : InstallerPageBase
    {
        public EditionsPage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Static pass-through to the application-wide connectivity result; nothing is computed
        /// here.
        /// </summary>
        public static AsyncInit<bool> HasConnectivity => InstallerApplication.HasConnectivity;

        /// <summary>
        /// The cast assumes InstallationOptions holds a ProGetInstallerOptions; any other type
        /// throws InvalidCastException.
        /// </summary>
        private void ExpressRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            ((ProGetInstallerOptions)this.InstallationOptions).Edition = ProGetEdition.Express;
        }

        private void TrialRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            ((ProGetInstallerOptions)this.InstallationOptions).Edition = ProGetEdition.Trial;
        }

        private void LicenseKeyRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            ((ProGetInstallerOptions)this.InstallationOptions).Edition = ProGetEdition.LicenseKey;
        }
    }
}

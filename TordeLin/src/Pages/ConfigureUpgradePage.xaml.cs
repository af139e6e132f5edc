/*
 * Lets the user go ahead with, or back out of, upgrading the product held in
 * InstallSettings.Instance.ProductToUpgrade. Upgrade_Click reads that product's flags and versions
 * from the shared settings singleton and stops at the first blocking condition with an error
 * message or dialog. If nothing blocks, it may ask for confirmation, and only then switches the
 * main window to UpgradingPage. ConfigureConnectionString_Click writes into the same singleton, so
 * a connection string accepted there is what the upgrade uses if it is chosen before Upgrade is
 * clicked.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TordeLin.Data;
using TordeLin.Properties;

namespace TordeLin.Pages
{
    /// <summary>
    /// Interaction logic for ConfigureUpgradePage.xaml
    /// </summary>
    public partial class ConfigureUpgradePage : UserControl
    {
        public ConfigureUpgradePage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Returns to MainPage without resetting anything in InstallSettings.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.SetPage(new MainPage());
        }

        /// <summary>
        /// Hard blocks are checked first and each returns without a prompt; only after all pass
        /// does the user get a major-version or prerelease confirmation.
        /// </summary>
        private void Upgrade_Click(object sender, RoutedEventArgs e)
        {
            // The SQL Server compatibility check comes first; the product name is formatted into
            // the resource message.
            if (InstallSettings.Instance.ProductToUpgrade.IncompatibleSqlServer)
            {
                MessageBox.Show(
                    Application.Current.MainWindow,
                    string.Format(Properties.Resources.IncompatibleSqlServerMessage, InstallSettings.Instance.ProductToUpgrade.Name),
                    Properties.Resources.IncompatibleSqlServerTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return;
            }

            // The BuildMaster and ProGet legacy flags are checked one after the other, and either
            // one alone blocks the upgrade.
            if (InstallSettings.Instance.ProductToUpgrade.BuildMasterBlockedDueToLegacyFeatures)
            {
                MessageBox.Show(
                    Application.Current.MainWindow,
                    "You cannot upgrade directly to this version of BuildMaster unless you are not using any legacy features. Go to Admin > Legacy Feature Dashboard in your instance of BuildMaster to run the Legacy Feature Detector again.",
                    "Upgrade Blocked",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return;
            }

            if (InstallSettings.Instance.ProductToUpgrade.ProGetBlockedDueToLegacyFeatures)
            {
                MessageBox.Show(
                    Application.Current.MainWindow,
                    "You cannot upgrade directly to this version of ProGet unless you are not using any quirks-mode NuGet feeds.",
                    "Upgrade Blocked",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return;
            }

            // The DBO requirement applies only when the target major version is 25 or higher; for
            // example, installed 24.x to 25.0 is blocked, 24.1 to 24.3 is not.
            if (InstallSettings.Instance.ProductToUpgrade.BlockedDueToNoDbo && InstallSettings.Instance.ProductToUpgrade.VersionToInstall.Major >= 25)
            {
                // BlockedDueToNoDbo by itself does not block the upgrade; the message appears only
                // together with the major-version condition above.
                MessageBox.Show(
                    Application.Current.MainWindow,
                    "DBO privileges are required for the product's connection string to upgrade to this version.",
                    "Upgrade Blocked",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return;
            }

            if (InstallSettings.Instance.ProductToUpgrade.UpgradeBlockedDueToIIS)
            {
                // The IIS block shows a dialog instead of a message box, and its result is ignored
                // because the method returns in either case.
                new IISNotSupportedDialog { Owner = Application.Current.MainWindow }.ShowDialog();
                return;
            }

            // A major jump, such as 23.x to 24.0, needs explicit confirmation in the warning
            // dialog.
            if (InstallSettings.Instance.ProductToUpgrade.InstalledVersion.Major < InstallSettings.Instance.ProductToUpgrade.VersionToInstall.Major)
            {
                // Reached only when the installed major version is lower than the target's. An
                // equal or lower target major version goes to the prerelease check instead.
                var dialog = new MajorUpgradeWarningDialog { Owner = Application.Current.MainWindow, DataContext = InstallSettings.Instance };
                try
                {
                    if (!dialog.ShowDialog().GetValueOrDefault())
                        return;
                }
                finally
                {
                    // Clears the binding in finally so the dialog stops referencing the shared
                    // settings even if ShowDialog throws.
                    dialog.DataContext = null;
                }
            }
            else if (InstallSettings.Instance.ProductToUpgrade.InstalledVersion.Prerelease == null
                && InstallSettings.Instance.ProductToUpgrade.VersionToInstall.Prerelease != null)
            {
                // Runs only when the major version does not rise, and the installed version is
                // stable while the target is prerelease, for example installed 24.1 and target
                // 24.2 prerelease. No is the default button, and any result other than Yes cancels
                // the upgrade.
                var result = MessageBox.Show(
                    Application.Current.MainWindow,
                    string.Format(Properties.Resources.PrereleaseVersionSelectedMessage, InstallSettings.Instance.ProductToUpgrade.VersionToInstall),
                    Properties.Resources.PrereleaseVersionSelectedTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No
                );
                if (result != MessageBoxResult.Yes)
                    return;
            }

            // Reached only when every hard block passed and any confirmation that was shown got a
            // yes.
            MainWindow.SetPage(new UpgradingPage());
        }

        /// <summary>
        /// Unlike the install page, this stores only the connection string and changes no other
        /// database flag. Cancelling the dialog leaves the current string as it is.
        /// </summary>
        private void ConfigureConnectionString_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ConnectionStringDialog { Owner = Application.Current.MainWindow };
            if (dlg.ShowDialog().GetValueOrDefault())
                InstallSettings.Instance.ConnectionString = dlg.ConnectionString;
        }
    }
}

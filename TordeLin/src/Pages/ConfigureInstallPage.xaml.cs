/*
 * Collects the final install choices by writing them into the shared InstallSettings.Instance
 * object, then validates the database connection and moves to the installing page. Choosing IIS
 * runs through up to two confirmation dialogs and rechecks chkIWS if either one is declined.
 * Database choices come either from the plain connection-string dialog or from the advanced
 * dialog. The advanced dialog's chosen mode is translated into the UsePostgres, EmbeddedPostgres,
 * InstallSqlExpress and ConnectionString settings.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TordeLin.Data;
using TordeLin.Properties;

namespace TordeLin.Pages
{
    /// <summary>
    /// Interaction logic for ConfigureInstallPage.xaml
    /// </summary>
    public partial class ConfigureInstallPage : UserControl
    {
        public ConfigureInstallPage()
        {
            this.InitializeComponent();
        }

        private void ConfigureConnectionString_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ConnectionStringDialog { Owner = Application.Current.MainWindow };
            if (dlg.ShowDialog().GetValueOrDefault())
            {
                InstallSettings.Instance.ConnectionString = dlg.ConnectionString;
                // Supplying a connection string turns off the SQL Express install, so the given
                // server is the one used.
                InstallSettings.Instance.InstallSqlExpress = false;
            }
        }

        private void IWS_Checked(object sender, RoutedEventArgs e)
        {
            InstallSettings.Instance.UseIIS = false;
        }

        private void IIS_Checked(object sender, RoutedEventArgs e)
        {
            var dlg1 = new IISNotRecommendedDialog { Owner = Application.Current.MainWindow };
            // Declining the warning, or closing it, which GetValueOrDefault turns into false,
            // rechecks chkIWS and leaves UseIIS untouched.
            if (!dlg1.ShowDialog().GetValueOrDefault())
            {
                this.chkIWS.IsChecked = true;
                return;
            }

            // The enable dialog is offered only when the machine does not already have IIS; UseIIS
            // is set only after every shown dialog is accepted.
            if (!SystemState.Instance.HasIIS)
            {
                var dlg2 = new EnableIISDialog { Owner = Application.Current.MainWindow };
                if (!dlg2.ShowDialog().GetValueOrDefault())
                {
                    this.chkIWS.IsChecked = true;
                    return;
                }
            }

            InstallSettings.Instance.UseIIS = true;
        }

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            // Disables the form and shows the validation panel while the asynchronous check runs,
            // so settings can't change and Install can't be clicked again mid-check.
            this.mainGrid.IsEnabled = false;
            this.validationPanel.Visibility = Visibility.Visible;

            string? errorMessage;
            try
            {
                errorMessage = await InstallSettings.Instance.ValidateDatabaseConnectionAsync();
            }
            catch (Exception ex)
            {
                // An exception thrown by validation becomes an error message, so it is reported
                // the same way as a failed validation.
                errorMessage = Properties.Resources.ErrorValidatingConfiguration + ex.ToString();
            }

            // A null, empty or whitespace message means success. Anything else restores the form,
            // shows the message and stays on this page.
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                this.validationPanel.Visibility = Visibility.Collapsed;
                this.mainGrid.IsEnabled = true;
                MessageBox.Show(errorMessage, Properties.Resources.Error);
                return;
            }

            MainWindow.SetPage(new InstallingPage());
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.SetPage(new MainPage());
        }

        private void AdvancedDatabaseButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new AdvancedDatabaseDialog();
            if (dlg.ShowDialog() == true)
            {
                // Each mode sets only the settings it needs; for example, Embedded leaves
                // ConnectionString and InstallSqlExpress as they were, and the default case covers
                // SqlServerConnectionString.
                switch (dlg.Mode)
                {
                    case AdvancedDatabaseDialog.DatabaseOption.Embedded:
                        InstallSettings.Instance.UsePostgres = true;
                        InstallSettings.Instance.EmbeddedPostgres = true;
                        break;
                    case AdvancedDatabaseDialog.DatabaseOption.PostgresConnectionString:
                        InstallSettings.Instance.UsePostgres = true;
                        InstallSettings.Instance.EmbeddedPostgres = false;
                        InstallSettings.Instance.ConnectionString = dlg.ConnectionString;
                        break;
                    case AdvancedDatabaseDialog.DatabaseOption.InstallSqlExpress:
                        InstallSettings.Instance.UsePostgres = false;
                        InstallSettings.Instance.InstallSqlExpress = true;
                        break;
                    default:
                        InstallSettings.Instance.UsePostgres = false;
                        InstallSettings.Instance.InstallSqlExpress = false;
                        InstallSettings.Instance.ConnectionString = dlg.ConnectionString;
                        break;
                }
            }
        }
    }
}

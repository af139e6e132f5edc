/*
 * Saves the settings dialog: it writes the chosen feed and language into the shared config,
 * persists it, starts a refresh of installed apps for the current version, and closes.
 */
using System;
using System.Globalization;
using System.Windows;
using TordeLin.Configuration;
using TordeLin.Data;

#nullable enable

namespace TordeLin
{
    /// <summary>
    /// Interaction logic for HubConfigDialog.xaml
    /// </summary>
    public partial class HubConfigDialog : Window
    {
        public HubConfigDialog()
        {
            InitializeComponent();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var config = HubConfig.Instance;
            // The last entry of Values is the custom option, so any earlier index stores that
            // entry's URL and the last index stores the trimmed feed text.
            config.PackageSource = this.ddlSource.SelectedIndex < HubPackageSource.Values.Length - 1 ? ((HubPackageSource)this.ddlSource.SelectedValue).Url : this.txtFeed.Text.Trim();

            var language = ((HubCultureInfo)this.ddlLanguage.SelectedItem).Name;
            // A language equal to the OS UI culture is stored as null, so startup keeps the system
            // culture.
            if (CultureInfo.InstalledUICulture.Name.Equals(language, StringComparison.OrdinalIgnoreCase))
                config.Culture = null;
            else
                config.Culture = language;

            config.Save();
            InstalledApps.Instance.RefreshAsync(App.Version);
            this.Close();
        }
    }
}

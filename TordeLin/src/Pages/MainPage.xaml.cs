/*
 * Landing page that lists products and routes each product action to the next page through
 * MainWindow.SetPage, taking the product from the clicked element's DataContext. On initialization
 * it refreshes the installed-app list. Only once per process, and only when nothing is installed,
 * it honours a --product= command-line argument by going straight into that product's install
 * flow. Install and upgrade choices are handed on through the shared InstallSettings singleton,
 * which the next page then reads.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using TordeLin.Data;
using TordeLin.Properties;

namespace TordeLin.Pages;

/// <summary>
/// Interaction logic for MainPage.xaml
/// </summary>
public partial class MainPage : UserControl
{
    /// <summary>
    /// Static, so the command-line product is acted on at most once per process, even though a new
    /// MainPage is created after each install.
    /// </summary>
    private static bool processedArgs;

    public MainPage() => this.InitializeComponent();

    protected override async void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);

        await InstalledApps.Instance.RefreshAsync(App.Version);

        // The flag is set only when a matching product is found, so an unmatched argument is
        // checked again each time the page is created while nothing is installed.
        if (!processedArgs && !InstalledApps.Instance.AnyInstalled)
        {
            // Skips the executable path and takes the first argument of the form --product=Name,
            // ignoring case; for example "--product=Foo" yields "Foo", and with no match the
            // result is null.
            var productName = Environment.GetCommandLineArgs()
                .Skip(1)
                .Select(a => new { arg = a, match = ProductArgRegex().Match(a) })
                .Where(a => a.match.Success)
                .Select(a => a.match.Groups[1].Value)
                .FirstOrDefault();

            // The name is compared ordinally, ignoring case, against the available products.
            var product = InstalledApps.Instance.Available.FirstOrDefault(p => string.Equals(p.Name, productName, StringComparison.OrdinalIgnoreCase));
            if (product != null)
            {
                processedArgs = true;
                InstallSettings.Instance.ProductToInstall = product;
                MainWindow.SetPage(new GatheringInfoPage());
            }
        }
    }
    [GeneratedRegex(@"^--product=(?<1>.+)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant)]
    private static partial Regex ProductArgRegex();

    private void InstallProduct_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is expected to be an InstallableProduct; any other type throws
        // InvalidCastException.
        var product = (InstallableProduct)((FrameworkElement)e.Source).DataContext;
        InstallSettings.Instance.ProductToInstall = product;
        MainWindow.SetPage(new GatheringInfoPage());
    }
    private void RepairProduct_Click(object sender, RoutedEventArgs e)
    {
    }
    private void UninstallProduct_Click(object sender, RoutedEventArgs e)
    {
        var product = (InstallableProduct)((FrameworkElement)e.Source).DataContext;

        // Uninstalling starts only after the user answers Yes in the confirmation box.
        if (MessageBox.Show(string.Format(Properties.Resources.UninstallAreYouSure, product.Name), Properties.Resources.Uninstall, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
            MainWindow.SetPage(new UninstallingPage(product));
        }
    }
    private void LaunchProduct_Click(object sender, RoutedEventArgs e)
    {
        var product = (InstalledProduct)((FrameworkElement)e.Source).DataContext;

        var url = AH.CoalesceString(product.BaseUrl, "http://localhost:" + product.Product.DefaultPort);
        // UseShellExecute hands the URL to the shell, which opens it with the default browser.
        Process.Start(new ProcessStartInfo()
        {
            FileName = url,
            UseShellExecute = true
        });
    }
    private async void UpgradeProduct_Click(object sender, RoutedEventArgs e)
    {
        var productToUpgrade = (InstalledProduct)((FrameworkElement)e.Source).DataContext;
        // The chosen installation is stored in the shared settings before the refresh, which
        // passes false where GatheringInfoPage passes true, and the upgrade configuration page
        // then reads it.
        InstallSettings.Instance.ProductToUpgrade = productToUpgrade;

        await SystemState.Instance.RefreshAsync(false);
        MainWindow.SetPage(new ConfigureUpgradePage());
    }
    private void UpdateHub_Click(object sender, RoutedEventArgs e)
    {
        SelfUpdater.RunBootstrapper();
    }
    private void ViewError_Click(object sender, RoutedEventArgs e)
    {
        var productToUpgrade = (InstalledProduct)((FrameworkElement)e.Source).DataContext;
        // Builds a product and version header followed by the scrape error text, and shows it in a
        // modal dialog owned by the main window.
        var message = new StringBuilder();
        message.AppendLine("Product: " + productToUpgrade.Name);
        message.AppendLine("Version: " + productToUpgrade.InstalledVersion);
        message.AppendLine();
        message.AppendLine(productToUpgrade.ScrapeError);

        var dialog = new ViewErrorDialog()
        {
            Owner = Application.Current.MainWindow,
            Heading = "There was an error attempting to gather settings from the current installation of " + productToUpgrade.Name + ":",
            ErrorMessage = message.ToString()
        };
        dialog.ShowDialog();
    }

    private void CreateOfflineInstaller_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.SetPage(new Offline.ConfigureOfflineInstallerPage());
    }
}

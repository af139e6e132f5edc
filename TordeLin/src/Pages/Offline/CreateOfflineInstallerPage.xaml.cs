using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Privobex.UPack;
using TordeLin.Configuration;

namespace TordeLin.Pages.Offline;

/// <summary>
/// Downloads the selected product versions from the hub's feed into the output directory as
/// .upack files; that directory then serves as a file:// package source on a machine without
/// access to the feed.
/// </summary>
public partial class CreateOfflineInstallerPage : UserControl
{
    private readonly ConfigureOfflineInstallerViewModel viewModel;

    public CreateOfflineInstallerPage(ConfigureOfflineInstallerViewModel viewModel)
    {
        this.viewModel = viewModel;
        this.InitializeComponent();
    }

    /// <summary>
    /// Everything runs inside try, since an exception leaving this async void override would reach
    /// no caller.
    /// </summary>
    protected override async void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        try
        {
            // The window cannot close while files are being written; finally turns closing back on
            // whatever happens.
            MainWindow.CanClose = false;
            Directory.CreateDirectory(this.viewModel.OutputDirectory);
            var feed = HubConfig.Instance.GetFeedClient();
            // Downloads run one at a time. The first failure stops the rest and leaves what was
            // already written in place, possibly a partial file.
            foreach (var package in this.viewModel.Packages.Where(p => p.Selected).ToList())
            {
                this.txtStatus.Text = $"Downloading {package.Product} {package.Version}...";
                using var source = await feed.GetPackageStreamAsync(new UniversalPackageId("PrivobexReleases", package.Product), package.Version)
                    ?? throw new InvalidOperationException($"{package.Product} {package.Version} was not found in the feed.");
                // An existing file with the same name is overwritten.
                using var target = File.Create(Path.Combine(this.viewModel.OutputDirectory, $"{package.Product}-{package.Version}.upack"));
                await source.CopyToAsync(target);
            }

            this.txtStatus.Text = "The offline installer was saved to " + this.viewModel.OutputDirectory + ".";
        }
        catch (Exception ex)
        {
            this.txtStatus.Text = "The offline installer could not be created: " + ex.Message;
        }
        finally
        {
            MainWindow.CanClose = true;
            this.btnBack.IsEnabled = true;
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.SetPage(new MainPage());
    }
}

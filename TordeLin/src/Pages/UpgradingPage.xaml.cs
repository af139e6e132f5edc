/*
 * Upgrades the product stored in InstallSettings when the page initializes. The running installer
 * is exposed through Status so the page can bind to its progress.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TordeLin.Data;
using TordeLin.Installer;

namespace TordeLin.Pages;

/// <summary>
/// Interaction logic for UpgradingPage.xaml
/// </summary>
public partial class UpgradingPage : UserControl
{
    /// <summary>
    /// A dependency property, so XAML bindings see the installer both when it is set and when it is
    /// cleared.
    /// </summary>
    public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(nameof(Status), typeof(InstallOperation), typeof(UpgradingPage));

    public UpgradingPage()
    {
        this.InitializeComponent();
    }

    public InstallOperation Status
    {
        get => (InstallOperation)this.GetValue(StatusProperty);
        set => this.SetValue(StatusProperty, value);
    }
    protected override async void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        // The using declaration disposes the installer at the end of the method, after the finally
        // block has cleared Status.
        using var installer = new ProductUpgrader(InstallSettings.Instance.ProductToUpgrade);
        try
        {
            MainWindow.CanClose = false;
            this.Status = installer;
            var result = await installer.InstallAsync();
            if (!result.Succeeded)
            {
                MainWindow.SetPage(new ErrorPage(new ErrorReport(result)));
                return;
            }

            InstalledApps.Instance.Loading = true;
            MainWindow.SetPage(new MainPage());
        }
        finally
        {
            // Clearing Status drops bindings to the installer before it is disposed. Closing the
            // window is allowed again in every outcome.
            this.Status = null;
            MainWindow.CanClose = true;
        }
    }
}

/*
 * Uninstalls one product through the Romp configuration as soon as the page is initialized. On
 * failure it navigates to an error page, and on success it returns to the main page.
 */
using System;
using System.Windows.Controls;
using TordeLin.Configuration;
using TordeLin.Data;
using Privobex.Romp;

namespace TordeLin.Pages;

/// <summary>
/// Interaction logic for UninstallingPage.xaml
/// </summary>
public partial class UninstallingPage : UserControl
{
    private readonly InstallableProduct product;
    public UninstallingPage()
    {
        this.InitializeComponent();
    }
    public UninstallingPage(InstallableProduct product)
    {
        this.product = product;
        this.InitializeComponent();
    }

    protected override async void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        try
        {
            // Closing the window is blocked while the job runs. The finally block restores it
            // after success, failure or an exception.
            MainWindow.CanClose = false;
            var job = await Configuration.Romp.UninstallAsync(this.product.Name);
            var result = await job.WaitAsync();
            if (!result.Succeeded)
            {
                MainWindow.SetPage(new ErrorPage(new ErrorReport(result)));
                return;
            }

            // Flags the installed apps list as loading before returning to the main page.
            InstalledApps.Instance.Loading = true;
            MainWindow.SetPage(new MainPage());
        }
        finally
        {
            MainWindow.CanClose = true;
        }
    }
}

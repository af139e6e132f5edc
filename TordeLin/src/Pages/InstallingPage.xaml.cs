/*
 * Runs the install sequence as soon as the page initializes: an optional SQL Express setup, then
 * the selected product's installer, then a switch to the main page. Each running step is exposed
 * through the Status dependency property, which holds the current InstallOperation for the page's
 * bindings and is cleared at the end. Closing the main window is blocked for the whole sequence
 * and re-enabled in a finally block, which also runs on the early returns to the configure page or
 * the error page.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TordeLin.Data;
using TordeLin.Installer;
using TordeLin.Properties;
using Privobex.Romp;

namespace TordeLin.Pages;

/// <summary>
/// Interaction logic for InstallingPage.xaml
/// </summary>
public partial class InstallingPage : UserControl
{
    /// <summary>
    /// Registered with no metadata, so the default is null, which means no operation is running.
    /// </summary>
    public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(nameof(Status), typeof(InstallOperation), typeof(InstallingPage));

    public InstallingPage() => this.InitializeComponent();

    public InstallOperation? Status
    {
        get { return (InstallOperation?)GetValue(StatusProperty); }
        set { SetValue(StatusProperty, value); }
    }

    /// <summary>
    /// This override is async void, so exceptions not caught inside it are not returned to any
    /// caller; the finally block still resets Status and CanClose.
    /// </summary>
    protected override async void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);

        try
        {
            // do not allow the user to alter the main window state
            MainWindow.CanClose = false;

            // SQL Express is installed only when requested, when Postgres is not chosen, and when
            // no "Privobex" instance already exists, so reruns skip it.
            if (InstallSettings.Instance.InstallSqlExpress && !InstallSettings.Instance.UsePostgres && !SystemState.Instance.SqlServers.Contains("Privobex", StringComparer.OrdinalIgnoreCase))
            {
                // A SQL Express failure is reported in a message box and sends the user back to
                // the configure page instead of going on to the product install.
                try
                {
                    var installer = new SqlInstaller();
                    Status = installer;

                    await installer.InstallSqlExpressAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("SQL Express could not be installed automatically: " + ex.Message, Properties.Resources.TordeLin, MessageBoxButton.OK, MessageBoxImage.Error);
                    MainWindow.SetPage(new ConfigureInstallPage());
                    return;
                }
            }

            // The array holds only the chosen product, so the loop below runs once.
            var productsToInstall = new[]
            {
                InstallSettings.Instance.ProductToInstall
            };

            foreach (var product in productsToInstall)
            {
                // Each installer is disposed after its step, and a failed job result stops the
                // loop and shows an error page built from that result.
                using (var installer = new ProductInstaller(product))
                {
                    Status = installer;

                    var jobResult = await installer.InstallAsync();
                    if (!jobResult.Succeeded)
                    {
                        MainWindow.SetPage(new ErrorPage(new ErrorReport(jobResult)));
                        return;
                    }
                }
            }

            // reload data in case this was an upgrade
            InstalledApps.Instance.Loading = true;
            MainWindow.SetPage(new MainPage());
        }
        finally
        {
            Status = null;
            MainWindow.CanClose = true;
        }
    }

    /// <summary>
    /// InstallOperation subclass for the SQL Express download-and-run step; it reports progress
    /// through the base class's CurrentOperation and progress members.
    /// </summary>
    private sealed class SqlInstaller : InstallOperation
    {
        public async Task InstallSqlExpressAsync()
        {
            const string version = "2022";
            const string cabUri = $"https://downloads.example/sql/{version}/SQLEXPR_x64_ENU.exe";

            // A fresh GUID-named folder under the temp path holds the download, and the finally
            // block deletes it recursively while ignoring any failure, such as a file that is
            // still locked.
            var tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

            try
            {
                Directory.CreateDirectory(tempPath);

                var localExePath = Path.Combine(tempPath, "SQLEXPR_x64_ENU.exe");

                this.CurrentOperation = string.Format(Properties.Resources.DownloadingSqlExpress, version);

                var httpClient = new HttpClient();

                // ResponseHeadersRead lets the call return once the headers arrive, so the body is
                // streamed to disk with progress instead of being buffered in memory first.
                using var downloadResponse = await httpClient.GetAsync(cabUri, HttpCompletionOption.ResponseHeadersRead);

                downloadResponse.EnsureSuccessStatusCode();

                using var responseStream = await downloadResponse.Content.ReadAsStreamAsync();
                using (var tempStream = new FileStream(localExePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan))
                {
                    // The total size for progress comes from the response's Content-Length header.
                    await this.DownloadWithProgressAsync(responseStream, tempStream, downloadResponse.Content.Headers.ContentLength!.Value);
                }

                this.CurrentOperation = string.Format(Properties.Resources.InstallingSqlExpress, version);
                this.IndeterminateProgress = false;
                // StartFakeProgress is given a ten-minute span so the bar moves while the setup
                // program runs without reporting any progress.
                this.StartFakeProgress(TimeSpan.FromMinutes(10));

                // Silent install into an instance named Privobex with the current user as admin;
                // this is the same name that OnInitialized checks to skip a second install.
                using var process = System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(localExePath, "/QS /ACTION=install /IACCEPTSQLSERVERLICENSETERMS /INSTANCENAME=Privobex /ADDCURRENTUSERASSQLADMIN /Features=SQLEngine")
                    {
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetTempPath()
                    }
                )!;
                await process.WaitForExitAsync();

                // Only negative exit codes are treated as failure, so any non-negative code,
                // including a nonzero one, lets the install continue.
                if (process.ExitCode < 0)
                    throw new InvalidOperationException($"SQL Express installer returned exit code {process.ExitCode}.");
            }
            finally
            {
                try
                {
                    Directory.Delete(tempPath, recursive: true);
                }
                catch
                {
                }
            }
        }
    }
}

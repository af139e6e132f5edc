/*
 * Shows a failed deployment's log and lets the user save the whole error report as a zip or submit
 * it. The constructor builds the log text once from the report's result: the execution log when an
 * execution id exists, followed by any unhandled exception.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TordeLin.Data;
using Privobex.Romp;
using Microsoft.Win32;

namespace TordeLin.Pages
{
    /// <summary>
    /// Interaction logic for ErrorPage.xaml
    /// </summary>
    public partial class ErrorPage : UserControl
    {
        private readonly ErrorReport errorReport;

        public ErrorPage()
        {
            this.InitializeComponent();
        }
        public ErrorPage(ErrorReport errorReport) : this()
        {
            this.errorReport = errorReport;

            using var stringWriter = new StringWriter();
            // With an execution id the stored log is written out. Without one and without an
            // exception, only "Unknown error." is shown, so the viewer never ends up blank.
            if (errorReport.RompResult.ExecutionId.HasValue)
            {
                RompDeploymentEngine.WriteExecutionLog(errorReport.RompResult.ExecutionId.Value, stringWriter);
            }
            else
            {
                if (errorReport.RompResult.Exception == null)
                {
                    stringWriter.WriteLine("Unknown error.");
                }
            }

            // Written after the execution log, so both appear when a result has an id and an
            // exception.
            if (errorReport.RompResult.Exception != null)
            {
                stringWriter.WriteLine("Unhandled exception: " + errorReport.RompResult.Exception);
            }

            this.logViewer.LogText = stringWriter.ToString();
        }

        private void SaveLog_Click(object sender, RoutedEventArgs e)
        {
            var sd = new SaveFileDialog
            {
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                AddExtension = true,
                DefaultExt = ".zip",
                OverwritePrompt = true,
                Filter = "Zip files (*.zip)|*.zip|All files (*.*)|*.*"
            };

            if (sd.ShowDialog().GetValueOrDefault())
            {
                // File.Create replaces any existing file; the dialog has already asked before
                // overwriting.
                using var zipStream = File.Create(sd.FileName);
                this.errorReport.WriteToZip(zipStream);
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.SetPage(new MainPage());
        }

        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            // Passes on the same report that the constructor loaded, so the submitted data matches
            // what is shown.
            var dialog = new SubmitErrorReportDialog(this.errorReport) { Owner = Application.Current.MainWindow };
            dialog.ShowDialog();
        }
    }
}

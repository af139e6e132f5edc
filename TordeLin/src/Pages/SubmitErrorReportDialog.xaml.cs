/*
 * Sends an error report, with optional email and comments, as a form post to a fixed endpoint. The
 * report is zipped in memory and base64-encoded so that it fits in one form field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using TordeLin.Data;

namespace TordeLin.Pages;

public partial class SubmitErrorReportDialog : Window
{
    private readonly ErrorReport errorReport;

    public SubmitErrorReportDialog()
    {
        this.InitializeComponent();
    }
    public SubmitErrorReportDialog(ErrorReport errorReport)
        : this()
    {
        this.errorReport = errorReport;
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        using var client = new HttpClient();
        using var content = new FormUrlEncodedContent(
            new Dictionary<string, string>
            {
                ["product"] = "Hub",
                ["data"] = this.GetData(),
                ["email"] = this.txtEmail.Text.Trim(),
                ["comments"] = this.txtComments.Text.Trim()
            }
        );
        // Only network failures and cancellations are caught; they show a warning and leave the
        // dialog open so the user can retry. Any completed request closes the dialog, whatever
        // status it returns.
        try
        {
            using var response = await client.PostAsync("https://reports.example/bm/submit-error-report", content);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
        {
            MessageBox.Show(this, "The error report could not be sent: " + ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        this.Close();
    }
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    /// <summary>
    /// Writes the report's zip into memory and returns it as base64 text for the data field.
    /// </summary>
    private string GetData()
    {
        using var stream = new MemoryStream();
        this.errorReport.WriteToZip(stream);
        return Convert.ToBase64String(stream.ToArray());
    }
}

/*
 * Builds a modal page that turns PostgreSQL statement logging on or off and lets the user download
 * the log files. The page has three mutually exclusive states. When logging is on, it offers
 * Disable. When the logging collector is off and the database is not embedded, it shows setup
 * instructions only. In every other case it offers Enable. Both download buttons call an Ajax
 * method that zips every file in the embedded data directory's "log" folder into a temporary
 * stream and sends it as an attachment.
 */
using System.IO;
using System.IO.Compression;
using Privobex.ExecutionEngine;
using Privobex.IO;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Embedded;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Database;

[ModalPage]
[PageTitle("Configure Database Logging")]
[CanonicalUrl("/administration/database/logging")]
[SecuredTaskRequired(ProGetSecuredTask.ConfigureSystem)]
internal sealed class ConfigureDatabaseLoggingPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureDatabaseLoggingPage>();

    protected override void CreateChildControls()
    {
        // The checks run in order, so an enabled state wins even when the collector check would
        // fail.
        if (DatabaseMan.IsPostgresLoggingEnabled())
        {
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Info, new P("Database logging is currently enabled.")),
                new ActionButtonContainer(
                    new PostBackButtonLink("Disable Logging", () =>
                    {
                        DatabaseMan.ConfigurePostgresLogging(false);
                        this.CloseModalWindow();
                    }),
                    new ButtonLink(Ajax.GetUrl(DownloadLogsAsync), "Download Logs"),
                    new CloseModalButtonLink()
                )
            );
        }
        else if (!DatabaseMan.IsPostgresLoggingCollectorEnabled() && !SharedConfig.EmbeddedDatabaseEnabled)
        {
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Info,
                    new P("Before database logging can be enabled, you must enable the logging_collector in your PostgreSQL configuration. This is \ntypically done by adding \"logging_collector = on\" to your postgresql.conf file and restarting the database. Once this is enabled, you can then enable and disable \nlogging here as needed without further database restarts.")
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
        else
        {
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Info, new P("Database logging is resource intensive and can consume a large amount of disk space very quickly. You should only \nenable it for short periods to diagnose specific problems or as directed by Privobex support.")),
                new ActionButtonContainer(
                    new PostBackButtonLink("Enable Logging", () =>
                    {
                        DatabaseMan.ConfigurePostgresLogging(true);
                        this.CloseModalWindow();
                    }) { Color = ButtonColor.Gold },
                    new ButtonLink(Ajax.GetUrl(DownloadLogsAsync), "Download Logs"),
                    new CloseModalButtonLink()
                )
            );
        }
    }

    /// <summary>
    /// This is exposed as an Ajax endpoint so both download buttons can build its URL through
    /// Ajax.GetUrl.
    /// </summary>
    [AjaxMethod]
    private static async Task DownloadLogsAsync(AhHttpContext context)
    {
        // The temporary stream lives until the method ends, so it stays open through the
        // transmission below.
        using var temp = new TemporaryStream();
        // leaveOpen keeps the temp stream usable after the archive is disposed. The archive is
        // disposed at the end of this block, which writes its central directory before the stream
        // is rewound and sent.
        using (var zip = new ZipArchive(temp, ZipArchiveMode.Create, leaveOpen: true))
        {
            var dir = Path.Combine(EmbeddedDatabaseMan.DataDirectory, "log");
            // When the log folder is missing, the download is still a valid but empty zip.
            if (Directory.Exists(dir))
            {
                foreach (var file in Directory.EnumerateFiles(dir))
                {
                    // Sharing ReadWrite lets files that the database still holds open for writing
                    // be copied.
                    using var fs = new FileStream(file, new FileStreamOptions { Access = FileAccess.Read, Mode = FileMode.Open, Share = FileShare.ReadWrite });
                    var zippedFile = zip.CreateEntry(Path.GetFileName(file));
                    using var zs = zippedFile.Open();
                    fs.CopyTo(zs);
                }
            }
        }

        // The stream is rewound after writing because transmission reads from the current
        // position.
        temp.Position = 0;
        await context.Response.TransmitStreamAsync(temp, "proget_embedded_db_logs.zip", "application/zip");
    }
}

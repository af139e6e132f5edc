/*
 * Downloads the requested extensions from the configured update feed into the extensions
 * directory, then asks the service to reload extensions. Progress goes through its own Log. Log
 * keeps the latest message at information level or above, sets an error flag, raises MessageLogged
 * and forwards to the global logger. UpdateAsync sets Done when it finishes, whether it succeeded
 * or failed, so a poller can read LatestMessage, Error and Done while it runs.
 */
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Den;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Extensions;

internal sealed class ExtensionUpdater : ILogger
{
    /// <summary>
    /// Shared static slot: the install page stores a new updater here and the status page reads it,
    /// so each new install replaces the previous one.
    /// </summary>
    public static ExtensionUpdater? Current;
    private readonly string[] extensionNames;

    public ExtensionUpdater(IEnumerable<string> extensionNames)
    {
        this.extensionNames = extensionNames.ToArray();
    }

    public event EventHandler<LogMessageEventArgs>? MessageLogged;

    public string? LatestMessage { get; private set; }
    public bool Done { get; private set; }
    public bool Error { get; private set; }
    public void Log(MessageLevel logLevel, string message) 
    {
        // Debug messages reach listeners and the global log but never change LatestMessage.
        if (logLevel >= MessageLevel.Information)
            this.LatestMessage = message;

        // Once set, Error stays true; nothing in this class clears it.
        if (logLevel >= MessageLevel.Error)
            this.Error = true;

        var e = new LogMessageEventArgs(logLevel, message, "Extension Updater");
        this.MessageLogged?.Invoke(this, e);

        Privobex.Diagnostics.Logger.Log(e);
    }

    public async Task UpdateAsync()
    {
        try
        {
            var client = new ExtensionFeedClient(UpdateFeedUrl);

            this.LogDebug("Getting extension metadata from " + client.FeedUrl + "...");
            // Feed entries are matched to requested names case-insensitively. A requested name
            // with no feed entry is skipped without any message.
            var extensions = (await client.GetExtensionsAsync())
                .Where(e => this.extensionNames.Contains(e.Name, StringComparer.OrdinalIgnoreCase));

            var targetDirectory = ExtensionsPath;

            this.LogDebug("Starting download to " + targetDirectory + "...");
            foreach (var extension in extensions)
            {
                this.LogInformation("Downloading " + extension.Name + "...");
                await client.DownloadFileAsync(extension, targetDirectory);
                this.LogDebug(extension.Name + " downloaded.");
            }

            this.LogInformation("Restarting service...");
            await Task.Delay(1000);
            try
            {
                // A failed restart only logs a warning, so Error stays false and the run continues
                // to the website step.
                RestartService();
            }
            catch (Exception ex)
            {
                this.LogWarning("Service could not be restarted in a timely manner; you may need to restart the service manually to use the updated extensions. The error is: " + ex.Message);
            }

            this.LogInformation("Restarting website...");
            // Done becomes true only after this two-second pause.
            await Task.Delay(2000);
            this.Done = true;
        }
        catch (Exception ex)
        {
            // Any failure, such as a failed download, is logged at error level. That sets Error,
            // and Done ends the run.
            this.LogError("Unhandled exception: " + ex);
            this.Done = true;
        }
    }

    private static string UpdateFeedUrl => ProGetConfig.Extensions.UpdateFeedUrl;
    private static string ExtensionsPath => ProGetConfig.Extensions.ExtensionsPath;

    private static void RestartService() => ProGetServiceMessenger.ReloadExtensions();
}

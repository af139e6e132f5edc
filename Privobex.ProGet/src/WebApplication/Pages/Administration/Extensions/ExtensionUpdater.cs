/*
 * Downloads extensions from the configured update feed into the extensions folder, restarts the
 * service nodes, then reloads extensions and restarts this process, reporting progress through its
 * logger members. The install pages build an instance, store it in Current, and start UpdateAsync
 * on a background task. Anything polling Current can then read LatestMessage, Error and Done. Each
 * request maps an extension name to a pinned version, or to null for the feed's current version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.ProGet.Den;
using ExtensionVersion = Privobex.UPack.UniversalPackageVersion;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Extensions;

internal sealed class ExtensionUpdater : ILogger
{
    /// <summary>
    /// Keys are the feed's extension names. A null value means "whatever the non-all-versions query
    /// returns", and a non-null value must equal a feed entry's version exactly.
    /// </summary>
    private readonly IDictionary<string, ExtensionVersion?> extensionsToBeInstalled;

    /// <summary>
    /// Static, so it is shared by all requests and holds only the most recently started update.
    /// </summary>
    public static ExtensionUpdater? Current;

    private static string OtterDenUrl => ProGetConfig.Extensions.UpdateFeedUrl;
    private static string ExtensionsPath => ProGetConfig.Extensions.ExtensionsPath;

    public ExtensionUpdater(IDictionary<string, ExtensionVersion?> extensions) => this.extensionsToBeInstalled = extensions;
    /// <summary>
    /// ToDictionary throws on duplicate names, so a repeated name fails here, before any update
    /// starts.
    /// </summary>
    public ExtensionUpdater(IEnumerable<string> extensionNames) => this.extensionsToBeInstalled = extensionNames.ToDictionary(e => e, e => default(ExtensionVersion));

    public bool Done { get; private set; }
    public bool Error { get; private set; }

    public event EventHandler<LogMessageEventArgs>? MessageLogged;

    public string? LatestMessage { get; private set; }

    public void Log(MessageLevel logLevel, string message)
    {
        // Debug messages are logged but never replace LatestMessage, so progress displays show
        // only the coarser steps.
        if (logLevel >= MessageLevel.Information) this.LatestMessage = message;
        if (logLevel >= MessageLevel.Error) this.Error = true;
        var args = new LogMessageEventArgs(logLevel, message, nameof(ExtensionUpdater));
        this.MessageLogged?.Invoke(this, args);
        Logger.Log(args);
    }

    public async Task UpdateAsync()
    {
        try
        {
            var client = new PrivobexDenClient(OtterDenUrl);

            this.LogDebug("Getting extension metadata from " + client.FeedUrl + "...");
            // First query lists every version, keeping only names whose requested version is
            // pinned and matches. A pinned version absent from the feed produces no download and
            // no message.
            var extensions = (await client.GetExtensionsAsync(false, true).ConfigureAwait(false))
                .Where(e => this.extensionsToBeInstalled.ContainsKey(e.Name) && this.extensionsToBeInstalled[e.Name] != null && e.Version == this.extensionsToBeInstalled[e.Name]);

            // The second query runs only when at least one name is unpinned. Its results are
            // appended for those names, so pinned and unpinned requests can be mixed.
            if (this.extensionsToBeInstalled.Any(e => e.Value == null))
            {
                extensions = extensions.Concat((await client.GetExtensionsAsync(false, false).ConfigureAwait(false))
                    .Where(e => this.extensionsToBeInstalled.ContainsKey(e.Name) && this.extensionsToBeInstalled[e.Name] == null));
            }
            var targetDirectory = ExtensionsPath;

            this.LogDebug("Starting download to " + targetDirectory + "...");
            foreach (var extension in extensions)
            {
                this.LogInformation($"Downloading {extension.Name} {extension.Version}...");
                await client.DownloadFileAsync(extension, targetDirectory).ConfigureAwait(false);
                this.LogDebug(extension.Name + " downloaded.");
            }

            this.LogInformation("Restarting service...");

            // The one-second pause comes after all downloads and before the node restart.
            await Task.Delay(1000);
            // A restart failure is downgraded to a warning, so the reload below still runs.
            try
            {
                ProGetServiceMessenger.RestartNodes();
            }
            catch (Exception ex)
            {
                this.LogWarning("Service could not be restarted in a timely manner; you may need to restart the service manually to use the updated extensions. The error is: " + ex.Message);
            }
        }
        catch (Exception ex)
        {
            // Any failure in fetching, downloading or setup skips the reload and process restart.
            // Done is still set so waiters stop.
            this.LogError("Unhandled exception: " + ex);
            this.Done = true;
            return;
        }

        this.LogInformation("Reloading Extensions...");

        await Task.Delay(2000).ConfigureAwait(false);
        ExtensionsManager.Reload();

        RestartMan.RestartProcess();

        // Done is set last on success, after the process restart has been requested.
        this.Done = true;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using Privobex.Diagnostics;
using Privobex.ProGet;
using Privobex.ProGet.WebApplication;

namespace Privobex.Common.WebApplication.Pages.Administration.Extensions
{
    /// <summary>
    /// Downloads the named extensions, records progress for the UI and restarts the service and
    /// site; it logs through ILogger.
    /// </summary>
    internal sealed class ExtensionUpdater : ILogger
    {
        private static readonly OtterDenProduct OtterDenProduct = OtterDenProduct.ProGet;

        /// <summary>
        /// Represents the current instance of this operation, for purposes of updating
        /// ProGet.
        /// </summary>
        public static ExtensionUpdater Current;

        private string[] extensionNames;

        private static string OtterDenUrl => ProGetConfig.Extensions.UpdateFeedUrl;
        private static string ExtensionsPath => ProGetConfig.Extensions.ExtensionsPath;

        public ExtensionUpdater(IEnumerable<string> extensionNames)
        {
            this.extensionNames = extensionNames.ToArray();
        }

        /// <summary>
        /// Event for consumers of the updater.
        /// </summary>
        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public string LatestMessage { get; private set; }
        public bool Done { get; private set; }
        public bool Error { get; private set; }

        /// <summary>
        /// Information and above becomes the latest message; Error and above also sets Error
        /// permanently.
        /// </summary>
        public void Log(MessageLevel logLevel, string message)
        {
            // track the latest message for external consumers
            if (logLevel >= MessageLevel.Information)
            {
                this.LatestMessage = message;
            }

            // also track an error occurrence
            if (logLevel >= MessageLevel.Error)
            {
                this.Error = true;
            }

            // create an event for consumers AND ALSO log it to ProGet
            var args = new LogMessageEventArgs(logLevel, message, nameof(ExtensionUpdater));
            this.MessageLogged?.Invoke(this, args);
            // Every message goes both to subscribers and to the product log.
            Logger.Log(args);
        }

        public async Task UpdateAsync()
        {
            try
            {
                var client = new OtterDenClient(
                    OtterDenUrl,
                    OtterDenProduct,
                    typeof(ExtensionUpdater).Assembly.GetName().Version
                );

                this.LogDebug($"Getting extension metadata from {client.Url}...");
                // Gallery names are matched ignoring case but not spaces, unlike the overview
                // comparer.
                var extensions = (await client.GetExtensionsAsync().ConfigureAwait(false))
                    .Where(e => this.extensionNames.Contains(e.Name, StringComparer.OrdinalIgnoreCase));

                var targetDirectory = ExtensionsPath;
                this.LogDebug($"Starting download to {targetDirectory}...");
                // The query is lazy, so the filter is evaluated here; names missing from the
                // gallery are skipped silently.
                foreach (var extension in extensions)
                {
                    this.LogInformation($"Downloading {extension.Name}...");
                    await client.DownloadFileAsync(extension, targetDirectory).ConfigureAwait(false);
                    this.LogDebug(extension.Name + " downloaded.");
                }

                // allow ProGet to be in the updater role for a bit so users can see messages before server restart
                this.LogInformation("Restarting service...");
                await Task.Delay(1000).ConfigureAwait(false);

                // A failed service restart is only a warning, so the website restart below still
                // happens.
                try
                {
                    RestartService();
                }
                catch (Exception ex)
                {
                    this.LogWarning("Service could not be restarted in a timely manner; you may need to restart the service manually to use the updated extensions. The error is: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                this.LogError("Unhandled exception: " + ex);
                // Done is set only on failure; on success the AppDomain shutdown ends the process
                // instead.
                this.Done = true;
                return;
            }

            this.LogInformation("Restarting website...");

            // allow ProGet to be in the updater role for a bit so users can see messages before server restart
            await Task.Delay(2000).ConfigureAwait(false);

            // restart appdomain
            HostingEnvironment.InitiateShutdown();
        }

        private static void RestartService()
        {
            WUtil.Service.Restart();
        }
    }
}

/*
 * Starts the WPF application by adding TLS 1.1 and 1.2, applying the configured proxy, allowing
 * only one running instance and applying any configured culture, all before the base startup runs.
 * The installed version is found lazily through the static Version property. It comes from the
 * package registry entry for this hub when one is present, and otherwise from the assembly
 * version.
 */
using System;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using TordeLin.Configuration;
using Privobex.UPack;
using Privobex.UPack.Packaging;

namespace TordeLin
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Takes a blocking and an asynchronous form of the same version lookup; the blocking form
        /// waits on the async method so the synchronous Version getter can use it.
        /// </summary>
        private static readonly LazyAsync<UniversalPackageVersion> hubVersion = new(
            () => GetInstalledVersionAsync().GetAwaiter().GetResult(),
            GetInstalledVersionAsync
        );
        private static Mutex? singleInstanceMutex;

        public static UniversalPackageVersion Version => hubVersion.Value;

        protected override void OnStartup(StartupEventArgs e)
        {
            // The OR adds these protocols to the ones already enabled rather than replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            try
            {
                // A failure here only shows a message box, and startup continues without the proxy
                // settings.
                HubConfig.Instance.Proxy.Apply();
            }
            catch
            {
                // error applying proxy
                MessageBox.Show("Error applying proxy configuration. A proxy setting may be invalid.", "Northwind Hub", MessageBoxButton.OK);
            }

            // The mutex is requested with initial ownership. isNewInstance is false when another
            // process already holds a mutex of this name, and this second instance then shuts down
            // before showing anything. The static field keeps the mutex referenced for the life of
            // the app.
            singleInstanceMutex = new Mutex(true, "PrivobexDesktopHub", out var isNewInstance);
            if (!isNewInstance)
            {
                this.Shutdown();
                return;
            }

            // A null Culture keeps the system culture; GetCultureInfo throws for an unrecognised
            // culture name.
            var culture = HubConfig.Instance.Culture != null ? CultureInfo.GetCultureInfo(HubConfig.Instance.Culture) : null;
            if (culture != null)
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
                CultureInfo.DefaultThreadCurrentCulture = culture;
                CultureInfo.DefaultThreadCurrentUICulture = culture;
                // Sets the default Language of every FrameworkElement so that WPF binding
                // formatting follows the chosen culture; this runs before base.OnStartup, so later
                // windows pick it up.
                FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(FrameworkElement),
                    new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag))
                );
            }

            base.OnStartup(e);
        }
        private static async Task<UniversalPackageVersion> GetInstalledVersionAsync()
        {
            try
            {
                using var registry = PackageRegistry.GetRegistry(false);
                await registry.LockAsync().ConfigureAwait(false);
                var packages = await registry.GetInstalledPackagesAsync().ConfigureAwait(false);
                var self = packages.FirstOrDefault(
                    p => string.Equals(p.Group, "PrivobexReleases", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(p.Name, "DesktopHub", StringComparison.OrdinalIgnoreCase)
                );
                await registry.UnlockAsync().ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(self?.Version))
                    return UniversalPackageVersion.Parse(self.Version!);
            }
            catch
            {
                // invalid registry
            }

            return UniversalPackageVersion.Parse(typeof(App).Assembly.GetName().Version!.ToString(3));
        }
    }
}

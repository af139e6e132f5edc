/*
 * Base for the application's server-rendered pages: it adds shared head markup, stylesheets and
 * scripts, and fills the page frame's notification bar, navigation bar, user control and footer
 * text. Most of these pieces check DatabaseMan.DatabaseUnavailable first and fall back to empty
 * controls or fixed text, so a page can still render when the database cannot be reached.
 * InitializeAsync drives page building: a noscript warning, then the subclass's
 * CreateChildControlsAsync and CreateChildControls, then localization and white-label additions
 * around the base initialization.
 */
using System.Reflection;
using Privobex.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Resources;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

#nullable disable

namespace Privobex.ProGet.WebApplication.Pages
{
    internal abstract class ProGetSimplePage : SimplePageBase
    {
        /// <summary>
        /// Both flags start true, and the base CreateChildControls and CreateChildControlsAsync
        /// clear them when they run, so a flag still true after both calls means that method was
        /// overridden without calling base.
        /// </summary>
        private bool childControlsOverridden = true;
        private bool childControlsAsyncOverridden = true;
        private LocalizedString overriddenLocalizedTitle = null;

        protected ProGetSimplePage()
        {
            this.HeadContent.AddLiteral("<link rel=\"icon\" type=\"image/x-icon\" href=\"/Resources/Images/favicon.ico\" />");
            this.HeadContent.AddLiteral(" <meta name=\"viewport\" content=\"width=device-width, initial-scale = 1.0\"/> ");
        }

        public LocalizedString LocalizedTitle
        {
            // A title assigned through the setter wins; otherwise the LocalizedPageTitleAttribute
            // on the runtime subclass is used, and null results when neither exists.
            get => this.overriddenLocalizedTitle ?? this.GetType().GetCustomAttribute<LocalizedPageTitleAttribute>()?.Title;
            set => this.overriddenLocalizedTitle = value;
        }

        public override string Title
        {
            // Falls back to the plain base title when no localized title is found.
            get => this.LocalizedTitle?.Value ?? base.Title;
            set => base.Title = value;
        }

        public override bool IsDarkModeEnabled => UserConfig.DarkMode;

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();

            this.IncludeClientResource(ClientResources.proget_css);
            if (this.IsModal)
            {
                this.IncludeClientResource(ClientResources.proget_css_modal);
            }

            // The dictionary-edit and dark-mode settings are read only when DatabaseUnavailable is
            // false.
            if (!DatabaseMan.DatabaseUnavailable && UserConfig.DictionaryEditModeEnabled)
            {
                this.IncludeClientResource(ClientResources.LocalizationCss);
                this.IncludeClientResource(ClientResources.Localization_js);
            }

            if (!DatabaseMan.DatabaseUnavailable && this.IsDarkModeEnabled)
            {
                this.IncludeClientResource(ClientResources.proget_darkmode_css);
                if (this.IsModal)
                {
                    this.IncludeClientResource(ClientResources.proget_darkmode_css_modal);
                }
            }
        }
        protected override async Task InitializeAsync()
        {
            // Added before any child controls so the no-JavaScript warning comes first in the main
            // content.
            this.MainContent.Add(
                new LiteralHtml("<noscript>" + new Div(new Div(Privobex.Web.Controls.InfoBox.Error(
                    new H2("Please Enable JavaScript!"),
                    new P("ProGet requires the use of JavaScript to function properly.  Please enable JavaScript in your browser for this site."))) { Class = "content" })
                    { Class = "content-container" } + "</noscript>")
                );

            // Both hooks always run; a subclass is expected to override at most one of them.
            await this.CreateChildControlsAsync();
            this.CreateChildControls();

            // Only a subclass that overrides both hooks and calls neither base leaves both flags
            // true.
            if (this.childControlsAsyncOverridden && this.childControlsOverridden)
            {
                throw new InvalidOperationException("Cannot override both CreateChildControls and CreateChildControlsAsync");
            }

            if (!DatabaseMan.DatabaseUnavailable && UserConfig.DictionaryEditModeEnabled)
            {
                this.MainContent.Add(new JavascriptBlock("LocalizationDictionaryEdit.Init();"));
            }

            // The white-label head HTML below is appended only after base initialization has run.
            await base.InitializeAsync();

            if (!DatabaseMan.DatabaseUnavailable)
            {
                // The dark-mode head HTML is always added but only rendered while dark mode is on.
                this.HeadContent.Add(
                    new LiteralHtml(ProGetConfig.WhiteLabel.AdditionalHeadHtml),
                    new LiteralHtml(ProGetConfig.WhiteLabel.AdditionalDarkModeHeadHtml) { Visible = this.IsDarkModeEnabled }
                );
            }
        }

        /// <summary>
        /// Overriding this without calling base keeps childControlsOverridden true.
        /// </summary>
        protected virtual void CreateChildControls() => this.childControlsOverridden = false;
        protected virtual Task CreateChildControlsAsync()
        {
            this.childControlsAsyncOverridden = false;
            return Task.CompletedTask;
        }

        protected override string GetProductVersionText() => AH.CoalesceString(productVersion.Value, base.GetProductVersionText());
        public override ISimpleControl GetNotificationBar()
        {
            // An empty control stands in for the notification bar while the database is
            // unavailable.
            return DatabaseMan.DatabaseUnavailable
                ? (ISimpleControl)new SimplePageControl() 
                : new NotificationBar();
        }

        public sealed override ISimpleControl GetNavigationBar()
        {
            if (DatabaseMan.DatabaseUnavailable)
                return new SimplePageControl();

            try
            {
                return new Controls.TopNavigationBar(this);
            }
            catch
            {
                // On an error page, a failing navigation bar is swapped for an empty control so
                // the error can still be shown; any other page rethrows.
                if (this is ErrorPage)
                    return new SimplePageControl();

                throw;
            }
        }
        public sealed override ISimpleControl GetCurrentUserControl() => Controls.CurrentUserControl.Instance;
        protected override object GetAdditionalFauxMasterPageReplacements()
        {
            // Footer suffix precedence: database unavailable, then a white-label product
            // description, then edge node, then the edition from the license key.
            if (DatabaseMan.DatabaseUnavailable)
                return new { RIGHT_SIDE_BUILD_INFO_SUFFIX = $"ProGet © {DateTime.UtcNow.Year} Privobex, LLC" };

            if (!string.IsNullOrEmpty(ProGetConfig.WhiteLabel.ProductDescription))
                return new { RIGHT_SIDE_BUILD_INFO_SUFFIX = ProGetConfig.WhiteLabel.ProductDescription };

            string edition;
            if (ProGetConfig.Licensing.EdgeNode)
            {
                edition = " Edge Node";
            }
            else
            {
                try
                {
                    // Arm order matters: Free and Trial are matched by type first, and a key with
                    // both HighAvailability and LoadBalancing reads as Enterprise because
                    // HighAvailability is tested first.
                    edition = (ProGetLicenseKey)LicensingInformation.Current.LicenseKey switch
                    {
                        null => " (No License)",
                        ProGetLicenseKey key when key.LicenseType == ProGetLicenseType.Free => " Free Edition",
                        ProGetLicenseKey key when key.LicenseType == ProGetLicenseType.Trial => " Trial Edition",
                        ProGetLicenseKey key when key.HighAvailability => " Enterprise Edition",
                        ProGetLicenseKey key when key.LoadBalancing => " Basic with Load Balancing Edition",
                        ProGetLicenseKey key when key.LicenseType == ProGetLicenseType.Basic => " Basic Edition",
                        _ => " (Unknown)"
                    };
                }
                catch
                {
                    // Any exception from reading or casting the license key lands here.
                    edition = " (Invalid License)";
                }
            }

            return new { RIGHT_SIDE_BUILD_INFO_SUFFIX = $"ProGet {edition} © {DateTime.UtcNow.Year} Privobex, LLC" };
        }

        /// <summary>
        /// Built once per process on first use and then shared by every page.
        /// </summary>
        private static readonly Lazy<string> productVersion = new(() =>
        {
            // A missing or unparseable file version yields null, which produces the "DEV BUILD"
            // label.
            var version = Version.TryParse(typeof(ProGetSimplePage).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version, out var v) ? v : null;
            var dotnetVersion = version == null ? "DEV BUILD" : "20" + version.Major + "." + version.Build;

            // Continuing the example on Windows with Postgres enabled and the embedded database
            // disabled, this gives "2024.5 (b-123.w+px)"; a three-part version has Revision -1,
            // which is shown as b-0.
            return $"{dotnetVersion} (b-{((version?.Revision ?? 0) <= 0 ? 0 : version.Revision)}.{(OperatingSystem.IsLinux() ? "l" : "w")}+{(SharedConfig.PostgresEnabled ? "p" : "s")}{(SharedConfig.EmbeddedDatabaseEnabled ? "e" : "x")})";
        });
    }
}

/*
 * Serves as the base for the application's simple pages. It adds the favicon and viewport tags,
 * picks the title from an explicit value or a LocalizedPageTitle attribute, and pulls in the
 * product stylesheet plus optional localization and dark-mode resources. During InitializeAsync it
 * adds a noscript warning, runs whichever of CreateChildControls or CreateChildControlsAsync the
 * subclass overrides, then initializes the base page and appends white-label head HTML. It also
 * supplies the navigation, notification and user controls, and builds the footer product text from
 * white-label settings or the license.
 */
using System.Reflection;
using Privobex.Licensing;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Resources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages;

internal abstract class ProGetSimplePageBase : SimplePageBase
{
    private LocalizedString? overriddenLocalizedTitle;
    /// <summary>
    /// Both flags start true and are cleared only when the base virtual method runs. A flag that is
    /// still true after InitializeAsync means the subclass overrode that method without calling
    /// base.
    /// </summary>
    private bool childControlsOverridden = true;

    private bool childControlsAsyncOverridden = true;

    protected ProGetSimplePageBase()
    {
        this.HeadContent.AddLiteral(@"<link rel=""icon"" type=""image/x-icon"" href=""/Resources/Images/favicon.ico"" />");
        this.HeadContent.AddLiteral(
            @" <meta name=""viewport"" content=""width=device-width, initial-scale = 1.0""/> "
        );
    }

    public LocalizedString? LocalizedTitle
    {
        // An explicitly set value wins; otherwise the attribute on the runtime type, not on this
        // base class, supplies the title.
        get => this.overriddenLocalizedTitle ?? this.GetType().GetCustomAttribute<LocalizedPageTitleAttribute>()?.Title;
        set => this.overriddenLocalizedTitle = value;
    }
    public override string Title
    {
        // A localized title takes priority, so assigning Title has no visible effect on a page
        // whose LocalizedTitle is non-null.
        get => this.LocalizedTitle?.Value ?? base.Title;
        set => base.Title = value;
    }
    public override bool IsDarkModeEnabled => UserConfig.DarkMode;

    /// <summary>
    /// Read from the assembly once per process and shared by every page; the value is null when the
    /// attribute is absent.
    /// </summary>
    private static readonly Lazy<string> productVersion = new(() => typeof(ProGetSimplePageBase).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);

    /// <summary>
    /// Localization assets load only when dictionary edit mode is on, matching the Init script that
    /// InitializeAsync adds under the same condition.
    /// </summary>
    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();

        this.IncludeClientResource(ClientResources.proget_css);

        if (UserConfig.DictionaryEditModeEnabled)
        {
            this.IncludeClientResource(ClientResources.LocalizationCss);
            this.IncludeClientResource(ClientResources.Localization_js);
        }

        if (this.IsDarkModeEnabled)
        {
            this.IncludeClientResource(ClientResources.proget_darkmode_css);
        }
    }
    protected override async Task InitializeAsync()
    {
        var noScriptHtml = new Div(
            InfoBox.Error(
                new H2("Please Enable JavaScript!"),
                new P("ProGet requires the use of JavaScript to function properly.  Please enable JavaScript in your browser for this site.")
            )
        )
        {
            Class = "content"
        };

        var noscript = new Div(noScriptHtml)
        {
            Class = "content-container"
        };

        // Added before any child controls so the JavaScript warning comes ahead of page content.
        this.MainContent.Add(new LiteralHtml("<noscript>" + noscript + "</noscript>"));

        // Both methods are called, and the one that is not overridden merely clears its flag. The
        // check right after throws when both flags are still set.
        await this.CreateChildControlsAsync();
        this.CreateChildControls();

        if (this.childControlsAsyncOverridden && this.childControlsOverridden)
            throw new InvalidOperationException("Cannot override both CreateChildControls and CreateChildControlsAsync");
        if (UserConfig.DictionaryEditModeEnabled)
        {
            this.MainContent.Add(new JavascriptBlock("LocalizationDictionaryEdit.Init();"));
        }

        // White-label head HTML is added after base initialization. The dark-mode fragment is
        // always added but is marked invisible unless dark mode is on.
        await base.InitializeAsync();

        this.HeadContent.Add(new LiteralHtml(ProGetConfig.WhiteLabel.AdditionalHeadHtml),
											new LiteralHtml(ProGetConfig.WhiteLabel.AdditionalDarkModeHeadHtml) { Visible = this.IsDarkModeEnabled });

    }
    protected virtual void CreateChildControls()
    {
        this.childControlsOverridden = false;
    }
    protected virtual Task CreateChildControlsAsync()
    {
        this.childControlsAsyncOverridden = false;
        return Task.CompletedTask;
    }
    protected override string GetProductVersionText()
    {
        return AH.CoalesceString(productVersion.Value, base.GetProductVersionText());
    }

    public override ISimpleControl GetNotificationBar() => new Controls.Layout.NotificationBar();

    public sealed override ISimpleControl GetNavigationBar() => new Controls.TopNavigationBar(this);

    public sealed override ISimpleControl GetCurrentUserControl() => Controls.CurrentUserControl.Instance;

    protected override dynamic GetAdditionalFauxMasterPageReplacements()
    {
        // A white-label description replaces the whole footer text, skipping the license lookup.
        if (!string.IsNullOrEmpty(ProGetConfig.WhiteLabel.ProductDescription))
            return new { ProductVersion = ProGetConfig.WhiteLabel.ProductDescription };

        string productType;

        // Edge nodes skip the license lookup entirely.
        if (ProGetConfig.Licensing.EdgeNode)
        {
            productType = " Edge Node";
        }
        else
        {
            try
            {
                var license = LicensingInformation.Current.LicenseKey;

                // Order matters here. Free and Trial types are decided before either feature flag,
                // and a license with high availability reports Enterprise even if it also has load
                // balancing.
                productType = license == null ? " (No License)" :
                    license.LicenseType == ProGetLicenseType.Free ? " Free Edition" :
                    license.LicenseType == ProGetLicenseType.Trial ? " Trial Edition" :
                    license.HighAvailability ? " Enterprise Edition" :
                    license.LoadBalancing ? " Basic with Load Balancing Edition" :
                    license.LicenseType == ProGetLicenseType.Basic ? " Basic Edition" :
                    " (Unknown)";
            }
            catch
            {
                // Any exception while reading the license, not just a missing key, yields the
                // invalid-license label.
                productType = " (Invalid License)";
            }
        }

        return new { ProductVersion = $"ProGet {productType} © {DateTime.UtcNow.Year} Privobex, LLC" };
    }
}

/*
 * Signs the current user out and redirects to the root page, and defines the shared base class for
 * ProGet's simple pages. The base adds favicon and viewport tags, stylesheets, a noscript warning,
 * navigation and footer text. During InitializeAsync it calls both CreateChildControlsAsync and
 * CreateChildControls, and it throws if a subclass overrides both. Most work that reads user
 * settings, white-label settings or the license is skipped or replaced when the database is
 * unavailable.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Resources;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.Operations;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.ProGet.WebApplication.Pages;

using Controls;

/// <summary>
/// Unlike the log-in page, this class has no AuthenticationNotRequired attribute; its privilege
/// validator performs no check.
/// </summary>
[LicenseNotRequired]
[CanonicalUrl("/log-out")]
internal sealed class LogOutPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<LogOutPage>();
    }
    public void ValidatePrivileges()
    {

    }
    protected override void CreateChildControls()
    {
        // Sign-out runs before the redirect, and the page adds no controls of its own.
        AhAuthentication.SignOut();

        this.Context.Response.Redirect(RootPage.BuildUrl());
    }
    
}

internal abstract class ProGetSimplePage : SimplePageBase
{
    /// <summary>
    /// Read once from the assembly's informational version attribute; a null value falls back to
    /// the base text in GetProductVersionText.
    /// </summary>
    private static readonly Lazy<string> productVersion = new(() => typeof(ProGetSimplePage).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion);

    private LocalizedString overriddenLocalizedTitle;
    /// <summary>
    /// Both flags start true and are cleared only by the base virtual methods. After
    /// InitializeAsync has called both, a flag that is still true means a subclass overrode that
    /// method without calling base.
    /// </summary>
    private bool childControlsOverridden = true;
    private bool childControlsAsyncOverridden = true;

    protected ProGetSimplePage()
    {
        // Added in the constructor so every derived page gets them in the head before any
        // page-specific content.
        AhControls.AddLiteral(this.HeadContent, @"<link rel=""icon"" type=""image/x-icon"" href=""/Resources/Images/favicon.ico"" />");
        AhControls.AddLiteral(this.HeadContent, @" <meta name=""viewport"" content=""width=device-width, initial-scale = 1.0""/> ");
    }

    public LocalizedString LocalizedTitle
    {
        // An explicitly set title takes priority over the LocalizedPageTitle attribute; Title
        // falls back to the base title when neither gives a value.
        get => this.overriddenLocalizedTitle ?? this.GetType().GetCustomAttribute<LocalizedPageTitleAttribute>()?.Title;
        set => this.overriddenLocalizedTitle = value;
    }

    public override string Title
    {
        get => this.LocalizedTitle?.Value ?? base.Title;
        set => base.Title = value;
    }

    public override bool IsDarkModeEnabled => UserConfig.DarkMode;

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
        this.IncludeClientResource(ClientResources.proget_css);
        // Every config-backed resource is guarded by DatabaseUnavailable, because user and
        // white-label settings need the database.
        if (!DatabaseMan.DatabaseUnavailable && UserConfig.DictionaryEditModeEnabled)
        {
            this.IncludeClientResource(ClientResources.LocalizationCss);
            this.IncludeClientResource(ClientResources.Localization_js);
        }
        if(!DatabaseMan.DatabaseUnavailable && this.IsDarkModeEnabled)
        {
            this.IncludeClientResource(ClientResources.proget_darkmode_css);
        }
    }

    protected override async Task InitializeAsync()
    {
        // The noscript block is added to MainContent before the page's own controls, so it comes
        // first in the output.
        var noscriptContent = new SimpleHtml.Div(
            new SimpleHtml.Div(
                InfoBox.Error(
                    new SimpleHtml.H2("Please Enable JavaScript!"),
                    new SimpleHtml.P("ProGet requires the use of JavaScript to function properly.  Please enable JavaScript in your browser for this site.")
                )
            )
            {
                Class = "content"
            }
        )
        {
            Class = "content-container"
        };
        this.MainContent.Add(new LiteralHtml($"<noscript>{noscriptContent}</noscript>"));

        // Both hooks are always called, so the check that both were overridden throws only after
        // both have already run.
        await this.CreateChildControlsAsync();
        this.CreateChildControls();
        if (this.childControlsAsyncOverridden && this.childControlsOverridden)
            throw new InvalidOperationException("Cannot override both CreateChildControls and CreateChildControlsAsync");

        if (!DatabaseMan.DatabaseUnavailable && UserConfig.DictionaryEditModeEnabled)
            this.MainContent.Add(
                new JavascriptBlock("LocalizationDictionaryEdit.Init();")
            );

        // Base initialization runs after the child controls exist. White-label head HTML is
        // appended afterwards, with the dark-mode part hidden unless dark mode is on.
        await base.InitializeAsync();
        if (!DatabaseMan.DatabaseUnavailable)
            AhControls.Add(this.HeadContent,
                new LiteralHtml(ProGetConfig.WhiteLabel.AdditionalHeadHtml),
                new LiteralHtml(ProGetConfig.WhiteLabel.AdditionalDarkModeHeadHtml)
                {
                    Visible = this.IsDarkModeEnabled
                }
            );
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

    public override ISimpleControl GetNotificationBar()
    {
        if (DatabaseMan.DatabaseUnavailable)
            return new SimplePageControl();
        else
            return new NotificationBar();
    }

    public sealed override ISimpleControl GetNavigationBar()
    {
        if (DatabaseMan.DatabaseUnavailable)
            return new SimplePageControl();

        try
        {
            return new TopNavigationBar(this);

        }
        catch
        {
            // A failure while building the navigation bar is swallowed only for ErrorPage, so an
            // error page can still render; other pages rethrow.
            if (this is ErrorPage)
                return new SimplePageControl();
            else
                throw;
        }
    }

    public sealed override ISimpleControl GetCurrentUserControl()
    {
        return CurrentUserControl.Instance;
    }
    /// <summary>
    /// The footer description is chosen in this order: fixed text when there is no database, then a
    /// white-label description, then the license edition. HighAvailability is tested before
    /// LoadBalancing, so a key with both reads " Enterprise Edition". A Basic key with only
    /// LoadBalancing gives "ProGet  Basic with Load Balancing Edition © " plus the current UTC
    /// year.
    /// </summary>
    protected override object GetAdditionalFauxMasterPageReplacements()
    {
        if (DatabaseMan.DatabaseUnavailable)
        {
            return new { ProductDescription = $@"ProGet © {DateTime.UtcNow.Year} Privobex, LLC" };
        }

        if (!string.IsNullOrEmpty(ProGetConfig.WhiteLabel.ProductDescription))
            return new { ProductDescription = ProGetConfig.WhiteLabel.ProductDescription };

        string prodDesc;
        if (ProGetConfig.Licensing.EdgeNode)
        {
            prodDesc = " Edge Node";
        }
        else
        {

            try
            {
                var licenseInfo = LicensingInformation.Current.LicenseKey;
                prodDesc = (licenseInfo == null)
                    ? " (No License)"
                    : (licenseInfo.LicenseType == ProGetLicenseType.FreeEdition) ? " Free Edition" :
                        (licenseInfo.LicenseType == ProGetLicenseType.TrialEdition) ? " Trial Edition" :
                        (licenseInfo.HighAvailability) ? " Enterprise Edition" :
                        (licenseInfo.LoadBalancing) ? " Basic with Load Balancing Edition" :
                        (licenseInfo.LicenseType == ProGetLicenseType.BasicEdition) ? " Basic Edition" :
                        " (Unknown)";
            }
            catch
            {
                // Any exception while reading the license key shows " (Invalid License)" instead
                // of failing the page.
                prodDesc = " (Invalid License)";
            }
        }
        return new { ProductDescription = $"ProGet {prodDesc} © {DateTime.UtcNow.Year} Privobex, LLC" };
    }
}

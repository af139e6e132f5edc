/*
 * Renders the admin form for white-label settings: product text, logos, navigation links, extra
 * head HTML for normal and dark mode, login page HTML and home page HTML. Every input is prefilled
 * from ProGetConfig.WhiteLabel, except the additional home page HTML, which comes from
 * ProGetConfig.Web.CustomHomePageHtml. A dropdown decides whether the home page HTML replaces the
 * page or is added to it. The hidden alternative is saved as null, so only one of the two is kept.
 * Save writes every field, invalidates the config cache, and redirects back to this page.
 */
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration;

[PageTitle("White Label Configuration")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSettings)]
[CanonicalUrl("/administration/whitelabel")]
internal sealed class WhiteLabelPage : ProGetSimplePage
{
    public new static string BuildUrl() => HttpArgumentProvider.BuildUrl<WhiteLabelPage>();

    protected override void CreateChildControls()
    {
        // Used only to decide whether the license error banner is visible.
        var isLicensed = LicensingInformation.IsWhitelabelingInclused;

        // The placeholder year is computed at render time from the current UTC year.
        var txtProductDescription = new AhTextInput
        {
            Value = ProGetConfig.WhiteLabel.ProductDescription,
            Placeholder = $"ProGet © {DateTime.UtcNow.Year} Example Software Corp"
        };
        var txtHomePageTitle = new AhTextInput
        {
            Value = ProGetConfig.WhiteLabel.HomePageTitle,
            Placeholder = "ProGet Home"
        };
        // The mode is inferred from the stored data: a non-blank replacement HTML selects
        // "replace", otherwise "additional". Saving "replace" with blank text therefore loads as
        // "additional" next time.
        var ddlHomePageHtmlType = new Select(
            new Option("Add Additional HTML", "additional", string.IsNullOrWhiteSpace(ProGetConfig.WhiteLabel.HomePageReplacementHtml)),
            new Option("Replace HTML", "replace", !string.IsNullOrWhiteSpace(ProGetConfig.WhiteLabel.HomePageReplacementHtml)));
        // Replacement HTML is stored in WhiteLabel.HomePageReplacementHtml.
        var txtHomePage = new AhTextArea
        {
            Value = ProGetConfig.WhiteLabel.HomePageReplacementHtml,
            Placeholder = "e.g. <h2>Welcome to MyCompany's Download Center!</h2><p>See our <a href=\"https://docs.mycompany.com/portal\">portal documentation</a> to learn more.</p><p>Here are some helpful links for you to get started...</p>",
            Rows = 5
        };
        // Additional HTML is stored in a different section, Web.CustomHomePageHtml, not in
        // WhiteLabel.
        var txtHomePageAdditional = new AhTextArea
        {
            Value = ProGetConfig.Web.CustomHomePageHtml,
            Placeholder = "e.g. <h2>Welcome to MyCompany's Download Center!</h2><p>See our <a href=\"https://docs.mycompany.com/portal\">portal documentation</a> to learn more.</p><p>Here are some helpful links for you to get started...</p>",
            Rows = 5
        };
        var txtLoginPage = new AhTextArea
        {
            Value = ProGetConfig.WhiteLabel.LoginPageAdditionalHtml,
            Placeholder = "e.g. <p>This is portal is for MyCompany customers; contact <a href=\"https://mycompany.com/support\">support</a> if you are having issues logging in.</p>",
            Rows = 5
        };
        var txtNavigation = new AhTextArea
        {
            Value = ProGetConfig.WhiteLabel.NavigationLinksHtml,
            Placeholder = "<li><a href=\"/feeds\">Feeds</a></li>\n<li><a href=\"/packages\">Packages</a></li>\n...",
            Rows = 5
        };
        var txtHead = new AhTextArea
        {
            Value = ProGetConfig.WhiteLabel.AdditionalHeadHtml,
            Placeholder = "e.g. <link type=\"text/css\" rel=\"stylesheet\" href=\"/endpoints/MyAssetDirectory/content/MyCustomStyle.css\" />",
            Rows = 5
        };
        var txtDarkModeHead = new AhTextArea
        {
            Value = ProGetConfig.WhiteLabel.AdditionalDarkModeHeadHtml,
            Placeholder = "e.g. <link type=\"text/css\" rel=\"stylesheet\" href=\"/endpoints/MyAssetDirectory/content/MyCustomDarkStyle.css\" />",
            Rows = 5
        };
        var txtLogo = new AhTextInput
        {
            Value = ProGetConfig.WhiteLabel.LogoUrl,
            Placeholder = "/resources/images/layout/logo.svg"
        };
        var txtLoginLogo = new AhTextInput
        {
            Value = ProGetConfig.WhiteLabel.LoginPageLogoUrl,
            Placeholder = "/Resources/Images/Layout/logo.png"
        };

        AhControls.Add(
            this.MainContent,
            new SimpleAdministrationBanner(
                "White Label Configuration"
            ),
            new ContentContainer(
                new InfoBox(InfoBoxType.Error, new H2("Invalid License Key: White Labeling Not Supported"), new P("The White Labeling feature requires a ", PrivobexDotComLinks.IsvEdition("ProGet ISV Edition"), " license. "))
                {
                    // The form stays usable either way; this box only reports the license state.
                    Visible = !isLicensed
                },
                new InfoBox(InfoBoxType.Notice, "To learn more about how to configure white labeling, please visit our ", PrivobexDocsLink.WhiteLabel("White Labeling"), " documentation."),
                new Div(
                    new TwoColumnContainer(
                        new TitledContainer(
                            "General Settings",
                            new LabeledField("Product Description", txtProductDescription),
                            new LabeledField("Logo URL", txtLogo),
                            new LabeledField("Navigation Links", txtNavigation)),
                        new TitledContainer(
                            "Custom JavaScript/CSS",
                            new LabeledField("Additional <head> Content", txtHead),
                            new LabeledField("DarkMode-only <head> Content", txtDarkModeHead))),
                    new TwoColumnContainer(
                        new TitledContainer(
                            "Login Page Settings",
                            new LabeledField("Logo URL", txtLoginLogo),
                            new LabeledField("Additional HTML", txtLoginPage)),
                        new TitledContainer(
                            "Home Page Settings",
                            new LabeledField("Title", txtHomePageTitle),
                            new LabeledField(
                                "Home page HTML",
                                new Div(
                                    ddlHomePageHtmlType,
                                    new Hideable(txtHomePage).Add(Hideable.ShowIf(ddlHomePageHtmlType, "replace")),
                                    new Hideable(txtHomePageAdditional).Add(Hideable.ShowIf(ddlHomePageHtmlType, "additional")))
                                {
                                    // A CSS hook, presumably for the page stylesheet added in
                                    // AddSideBySideResources.
                                    Class = "homepage-html"
                                }))),
                    new ActionButtonContainer(
                        new PostBackButtonLink(
                            "Save Changes",
                            () =>
                            {
                                // These values are saved exactly as entered, including empty text.
                                ProGetConfig.WhiteLabel.LogoUrl = txtLogo.Value;
                                ProGetConfig.WhiteLabel.LoginPageLogoUrl = txtLoginLogo.Value;
                                ProGetConfig.WhiteLabel.HomePageTitle = txtHomePageTitle.Value;
                                // Clears whichever home page HTML is hidden. With "replace",
                                // HomePageReplacementHtml takes txtHomePage and CustomHomePageHtml
                                // becomes null. With "additional", the reverse happens.
                                ProGetConfig.WhiteLabel.HomePageReplacementHtml = ddlHomePageHtmlType.SelectedValue == "additional" ? null : txtHomePage.Value;
                                ProGetConfig.Web.CustomHomePageHtml = ddlHomePageHtmlType.SelectedValue == "replace" ? null : txtHomePageAdditional.Value;
                                ProGetConfig.WhiteLabel.LoginPageAdditionalHtml = txtLoginPage.Value;
                                ProGetConfig.WhiteLabel.ProductDescription = txtProductDescription.Value;
                                ProGetConfig.WhiteLabel.NavigationLinksHtml = txtNavigation.Value;
                                ProGetConfig.WhiteLabel.AdditionalHeadHtml = txtHead.Value;
                                ProGetConfig.WhiteLabel.AdditionalDarkModeHeadHtml = txtDarkModeHead.Value;
                                // Invalidated after all assignments, so the new values are picked
                                // up in one step.
                                ProGetConfig.InvalidateCache();
                                // Redirecting reloads the page with a GET, so the form shows the
                                // saved values and a refresh does not post again.
                                this.Context.Response.Redirect(BuildUrl());
                            })
                        {
                            Solid = true,
                            Color = Web.Controls.ButtonLinks.ButtonColor.Primary
                        })
                )
            )
        );
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/administration/whitelabelpage.cs.css"));
    }

    /// <summary>
    /// Wraps a field in a label element: the text plus a colon in one div, and the control in a
    /// second div.
    /// </summary>
    private sealed class LabeledField : SimplePageControl
    {
        public LabeledField(string label, SimplePageControl content)
            : base(new Label(
                new Div(label + ":"),
                new Div(content)))
        {
        }
    }
}

/*
 * Builds the white-label settings form. Each input is prefilled from the ProGet configuration and
 * laid out in two two-column sections, and a single Save postback writes every value back. The
 * license check only decides whether a warning banner is visible. Home-page HTML has two mutually
 * exclusive stores in different configuration sections, and a drop-down picks which text area is
 * shown and which store is kept. After saving, the configuration cache is invalidated and the
 * browser is redirected to this page's own URL, so it reloads with the stored values.
 */
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration;

[CanonicalUrl("/administration/whitelabel")]
[PageTitle("White Label Configuration")]
[SecuredTaskRequired(ProGetSecuredTask.ManageAllSettings)]
internal sealed class WhiteLabelPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<WhiteLabelPage>();

    protected override void CreateChildControls()
    {
        // Read only to set the visibility of the license warning below.
        var hasWhiteLabeling = LicensingInformation.IsWhitelabelingInclused;

        var txtProductDescription = new AhTextInput
        {
            Value = ProGetConfig.WhiteLabel.ProductDescription,
            Placeholder = "ProGet © " + DateTime.UtcNow.Year + " Privobex, LLC"
        };
        var txtHomePageTitle = new AhTextInput
        {
            Value = ProGetConfig.WhiteLabel.HomePageTitle,
            Placeholder = "ProGet Home"
        };
        // The starting choice is derived from the stored replacement HTML. Blank or whitespace
        // selects "additional", and anything else selects "replace", so exactly one option starts
        // selected.
        var ddlHomePageHtmlType = new Select(
            new Option("Add Additional HTML", "additional", string.IsNullOrWhiteSpace(ProGetConfig.WhiteLabel.HomePageReplacementHtml)),
            new Option("Replace HTML", "replace", !string.IsNullOrWhiteSpace(ProGetConfig.WhiteLabel.HomePageReplacementHtml))
        );
        // Backs the WhiteLabel replacement HTML, which is shown only when "replace" is chosen.
        var txtHomePage = new AhTextArea
        {
            Value = ProGetConfig.WhiteLabel.HomePageReplacementHtml,
            Placeholder = "e.g. <h2>Welcome to MyCompany's Download Center!</h2><p>See our <a href=\"https://docs.mycompany.com/portal\">portal documentation</a> to learn more.</p><p>Here are some helpful links for you to get started...</p>",
            Rows = 5
        };
        // Backs the separate Web section's custom home-page HTML, which is shown only when
        // "additional" is chosen.
        var txtHomePageAdditional = new AhTextArea
        {
            Value = ProGetConfig.Web.CustomHomePageHtml,
            Placeholder = "e.g. <h2>Welcome to MyCompany's Download Center!</h2><p>See our <a href=\"https://docs.mycompany.com/portal\">portal documentation</a> to learn more.</p><p>Here are some helpful links for you to get started...</p>",
            Rows = 5
        };

        // CRLF is replaced with LF so the multi-line placeholder has the same line breaks whatever
        // line endings the source file was saved with.
        var txtLoginPage = new AhTextArea
        {
            Value = ProGetConfig.WhiteLabel.LoginPageAdditionalHtml,
            Placeholder = """
            e.g. <p>This is portal is for MyCompany customers; contact <a href="https://mycompany.com/support">support</a> if you are having issues logging in.</p>
            """.Replace("\r\n", "\n"),
            Rows = 5
        };

        var txtNavigation = new AhTextArea
        {
            Value = ProGetConfig.WhiteLabel.NavigationLinksHtml,
            Placeholder = """
            <li><a href="/feeds">Feeds</a></li>
            <li><a href="/packages">Packages</a></li>
            ...
            """.Replace("\r\n", "\n"),
            Rows = 5
        };

        var txtHead = new AhTextArea
        {
            Value = ProGetConfig.WhiteLabel.AdditionalHeadHtml,
            Placeholder = """
            e.g. <link type="text/css" rel="stylesheet" href="/endpoints/MyAssetDirectory/content/MyCustomStyle.css" />
            """.Replace("\r\n", "\n"),
            Rows = 5
        };

        var txtDarkModeHead = new AhTextArea
        {
            Value = ProGetConfig.WhiteLabel.AdditionalDarkModeHeadHtml,
            Placeholder = """
            e.g. <link type="text/css" rel="stylesheet" href="/endpoints/MyAssetDirectory/content/MyCustomDarkStyle.css" />
            """.Replace("\r\n", "\n"),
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

        // The warning is rendered only when the license lacks white labeling, and the rest of the
        // form is built either way.
        this.MainContent.Add(
            new SimpleAdministrationBanner("White Label Configuration"),
            new ContentContainer(
                new InfoBox(InfoBoxType.Warning, new H2("Invalid License Key: White Labeling Not Supported"), new P("The White Labeling feature requires a ", PrivobexDotComLinks.IsvEdition(), " license. ")) { Visible = !hasWhiteLabeling },
                new InfoBox(InfoBoxType.Information, "To learn more about how to configure white labeling, please visit our ", PrivobexDocsLink.WhiteLabel(), " documentation."),
                new Div(
                    new TwoColumnContainer(
                        new TitledContainer("General Settings",
                            new LabeledField("Product Description", txtProductDescription),
                            new LabeledField("Logo URL", txtLogo),
                            new LabeledField("Navigation Links", txtNavigation)
                        ),
                        new TitledContainer("Custom JavaScript/CSS",
                            new LabeledField("Additional <head> Content", txtHead),
                            new LabeledField("DarkMode-only <head> Content", txtDarkModeHead)
                        )
                    ),
                    new TwoColumnContainer(
                        new TitledContainer("Login Page Settings",
                            new LabeledField("Logo URL", txtLoginLogo),
                            new LabeledField("Additional HTML", txtLoginPage)
                        ),
                        new TitledContainer("Home Page Settings",
                            new LabeledField("Title", txtHomePageTitle),
                            new LabeledField("Home page HTML",
                                new Div(
                                    ddlHomePageHtmlType,
                                    new Hideable(txtHomePage) { Hideable.ShowIf(ddlHomePageHtmlType, "replace") },
                                    new Hideable(txtHomePageAdditional) { Hideable.ShowIf(ddlHomePageHtmlType, "additional") }
                                ) { Class = "homepage-html" }
                            )
                        )
                    ),
                    new ActionButtonContainer(new PostBackButtonLink("Save Changes",
                        onClick: () =>
                        {
                            // Each remaining field is copied straight from its input with no
                            // validation. An emptied input stores whatever empty value the control
                            // returns.
                            ProGetConfig.WhiteLabel.LogoUrl = txtLogo.Value;
                            ProGetConfig.WhiteLabel.LoginPageLogoUrl = txtLoginLogo.Value;
                            ProGetConfig.WhiteLabel.HomePageTitle = txtHomePageTitle.Value;
                            // With "replace" selected, the replacement HTML gets txtHomePage and
                            // CustomHomePageHtml is set to null. With "additional", the reverse
                            // happens. On the next load the preselection follows the replacement
                            // HTML, so a whitespace-only replacement would reopen as "additional".
                            ProGetConfig.WhiteLabel.HomePageReplacementHtml = ddlHomePageHtmlType.SelectedValue == "additional" ? null : txtHomePage.Value;
                            ProGetConfig.Web.CustomHomePageHtml = ddlHomePageHtmlType.SelectedValue == "replace" ? null : txtHomePageAdditional.Value;
                            ProGetConfig.WhiteLabel.LoginPageAdditionalHtml = txtLoginPage.Value;
                            ProGetConfig.WhiteLabel.ProductDescription = txtProductDescription.Value;
                            ProGetConfig.WhiteLabel.NavigationLinksHtml = txtNavigation.Value;
                            ProGetConfig.WhiteLabel.AdditionalHeadHtml = txtHead.Value;
                            ProGetConfig.WhiteLabel.AdditionalDarkModeHeadHtml = txtDarkModeHead.Value;

                            // Called once, after every value has been written, so the cache is
                            // cleared only when the full set is stored.
                            ProGetConfig.InvalidateCache();

                            // Redirecting to the page's own URL turns the postback into a fresh
                            // GET. The controls are rebuilt from the saved configuration, and
                            // refreshing does not resubmit the form.
                            this.Context.Response.Redirect(BuildUrl());
                        }
                    ) { Solid = true, Color = ButtonColor.Blue })
                )
            )
        );
    }
    protected override void AddSideBySideResources()
    {
        // Adds the page's own stylesheet, whose path mirrors this source file's path.
        this.IncludeClientResource(new StylesheetResource("/pages/administration/whitelabelpage.cs.css"));
    }

    /// <summary>
    /// Wraps a caption and a control in one label element. The first div holds the caption with a
    /// colon appended, so "Logo URL" renders as "Logo URL:", and the second div holds the control.
    /// </summary>
    private class LabeledField : SimplePageControl
    {
        public LabeledField(string label, SimplePageControl content) : base(
                new Label(
                    new Div(label + ":"),
                    new Div(content)
                )
            )
        { }
    }
}

/*
 * Builds the single sign-on login page. Each build creates a new SAML authentication request and
 * turns it, along with the optional return URL, into a redirect URL. The page then shows either an
 * error box carrying the exception message or a Sign In button that links to that URL. The text
 * beside the button depends on whether the licensed edition is Enterprise.
 */
using Privobex.Diagnostics;
using Privobex.AlreFen.Licensing;
using Privobex.AlreFen.WebApplication.Controls;
using Privobex.AlreFen.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.ClientResources;

namespace Privobex.AlreFen.WebApplication.Pages;

#pragma warning disable CS8618

[CanonicalUrl("/saml-login")]
[PageTitle("Single Sign-on Login")]
[AuthenticationNotRequired]
internal sealed class SamlLoginPage : AlreFenSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Taken from the query string when present and passed unchanged into the redirect URL.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? ReturnUrl { get; set; }

    public static string BuildUrl(string? returnUrl = null) => HttpArgumentProvider.BuildUrl<SamlLoginPage>(Arg("ReturnUrl", returnUrl));

    /// <summary>
    /// Left empty, so the privilege check never throws and every caller may view the page.
    /// </summary>
    public void ValidatePrivileges()
    {
    }

    protected override void CreateChildControls()
    {
        string? redirectToSamlIdpUrl = null;
        string? problem = null;

        try
        {
            // A new GUID per build gives each request its own ID. The "ID-" prefix keeps the ID
            // from starting with a digit, which SAML's XML ID type does not allow.
            var authnRequestId = "ID-" + Guid.NewGuid();
            var authnRequest = SAML.CreateBase64AuthnRequest(authnRequestId);
            redirectToSamlIdpUrl = SAML.CreateAuthnRequestUrl(authnRequest, this.ReturnUrl);
        }
        catch (Exception ex)
        {
            // When an exception occurs, the redirect URL stays null, so the error branch below
            // shows this message.
            problem = ex.Message;
            this.LogError(ex);
        }

        var loginForm = new Div(new Div(new Img { Src = "/Resources/Images/Layout/logo.png", Alt = "AlreFen" })
        {
            Class = "logo"
        })
        { Class = "login-form" };

        // An empty URL returned without an exception also lands here, with problem still null, so
        // nothing follows the colon.
        if (string.IsNullOrEmpty(redirectToSamlIdpUrl))
        {
            loginForm.Controls.Add(
                new InfoBox(
                    InfoBoxType.Error,
                    new P("There was an error generating a \"AuthnRequest\" URL: " + problem),
                    new P("This usually happens when the SAML configuration is incorrect. You will be unable to login with SAML until this is resolved, or until an administrator resets the directory configuration. See the ", PrivobexDocsLink.Saml("SAML & Single Sign-on"), " documentation to learn more.")
                )
            );
        }
        else
        {
            if (LicensingInformation.IsEnterpriseEdition)
            {
                loginForm.Controls.Add(new InfoBox(InfoBoxType.Information, "Authentication for this instance of AlreFen is handled by a third-party identity provider. Use the Sign In button below to begin the authentication process. Note that this feature will require a AlreFen Enterprise license."));
            }
            else
            {
                loginForm.Controls.Add(new InfoBox(InfoBoxType.Information, "Although SAML & Single Sign-on is enabled, this feature requires a AlreFen Enterprise license. You can try out the ", "process by using the Sign In button below, but when the process completes, you'll still be on this page. "));
            }

            // The button is added only when a redirect URL exists.
            loginForm.Controls.Add(
                new ActionButtonContainer(
                    new PopupButtonLink
                    { 
                        InnerText = "Sign In...",
                        Href = redirectToSamlIdpUrl
                    }
                )
            );
        }

        this.MainContent.Add(
            new ContentContainer(new Div(loginForm) { Class = "log-in-page" })
        );
    }

    protected override void AddSideBySideResources() => IncludeClientResource(
        new StylesheetResource("/pages/samlloginpage.cs.css")
    );
}

/*
 * Renders the single sign-on login page: each render builds a SAML AuthnRequest with a fresh
 * request ID and turns it into an identity-provider URL that carries the optional return URL. If
 * building the URL throws, the exception message is logged and shown in an error box. Otherwise a
 * warning whose text depends on the licensed edition is shown, along with a popup Sign In button
 * pointing at that URL.
 */
using System;
using Privobex.Diagnostics;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Div = Privobex.Web.Controls.SimpleHtml.Div;

namespace Privobex.ProGet.WebApplication.Pages;

[CanonicalUrl("/saml-login")]
[PageTitle("Single Sign-on Login")]
[AuthenticationNotRequired]
internal sealed class SamlLoginPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Passes returnUrl as the "ReturnUrl" query argument, which binds back to the ReturnUrl
    /// property below when the page loads.
    /// </summary>
    public static string BuildUrl(string returnUrl = null) => HttpArgumentProvider.BuildUrl<SamlLoginPage>(Arg("ReturnUrl", returnUrl));

    /// <summary>
    /// Adds no privilege check of its own, so together with AuthenticationNotRequired the page
    /// opens for users who are not signed in.
    /// </summary>
    public void ValidatePrivileges()
    {
    }

    [QueryStringArgument(IsOptional = true)]
    public string ReturnUrl { get; set; }

    protected override void CreateChildControls()
    {
        string url = null;
        string error = null;
        try
        {
            // The "ID-" prefix keeps the ID from starting with a digit, which a SAML xs:ID value
            // may not do; the GUID makes each request ID unique.
            string requestId = "ID-" + Guid.NewGuid();
            var encodedAuthnRequest = SAML.CreateBase64AuthnRequest(requestId);
            url = SAML.CreateAuthnRequestUrl(encodedAuthnRequest, this.ReturnUrl);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            Logger.Log(MessageLevel.Error, ex.Message, "SAML", ex.ToString(), ex);
        }

        var content = new Div(new Div(new Img { Src = "/Resources/Images/Layout/logo.png", Alt = "ProGet" })
        {
            Class = "logo"
        })
        {
            Class = "login-form"
        };

        // An empty URL counts as a failure even if nothing threw; error then stays null and the
        // message ends after the colon.
        if (string.IsNullOrEmpty(url))
        {
            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.Error,
                    new P("There was an error generating a \"AuthnRequest\" URL: " + error),
                    new P("This usually happens when the SAML configuration is incorrect. You will be unable to login with SAML until this is resolved, or until an administrator resets the directory configuration. See the ", PrivobexDocsLink.Saml("SAML & Single Sign-on") ," documentation to learn more.")
                )
            );
        }
        else
        {
            if (LicensingInformation.IsEnterpriseEdition)
            {
                content.Controls.Add(new InfoBox(InfoBoxType.Warning, "Authentication for this instance of ProGet is handled by a third-party identity provider. Use the Sign In button below to begin the authentication process. Note that this feature will require a ProGet Enterprise license."));
            }
            else
            {
                content.Controls.Add(new InfoBox(InfoBoxType.Warning, "Although SAML & Single Sign-on is enabled, this feature requires a ProGet Enterprise license. You can try out the ", "process by using the Sign In button below, but when the process completes, you'll still be on this page. "));
            }

            // The URL opens in a popup, so this page stays open while the identity provider
            // handles sign-in.
            content.Controls.Add(new ActionButtonContainer(
                new PopupButtonLink
                {
                    Href = url,
                    InnerText = "Sign In..."
                }
            ));
        }

        this.MainContent.Add(new ContentContainer(
            new Div(content)
            {
                Class = "log-in-page"
            }
        ));
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/samlloginpage.cs.css"));
    }
}

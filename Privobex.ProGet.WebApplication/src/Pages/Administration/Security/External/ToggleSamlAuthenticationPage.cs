/*
 * Shows a modal that turns SAML authentication on or off. Two guards run first and end the page
 * with an error: one when no SSO endpoint is stored, which links to the provider selector, and one
 * when the built-in user directory is not active. Past them, the message, the button label and its
 * color all reflect the current setting. The postback inverts the setting, clears the security and
 * configuration caches and closes the modal.
 */
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.ProGet.Web.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.External
{
    [PageTitle("Enable Integrated Authentication"), ModalPage(Height = 250)]
    [CanonicalUrl("/administration/security/toggle-saml-authentication")]
    [SecuredTaskRequired(ProGetSecuredTask.AdministerSecurity)]
    internal sealed class ToggleSamlAuthenticationPage : ProGetSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ToggleSamlAuthenticationPage>();
        }

        protected override void CreateChildControls()
        {
            // A whitespace-only endpoint counts as unset, which matches the visibility rule for
            // the re-enable item on the provider selector.
            if (string.IsNullOrWhiteSpace(ProGetConfig.Saml.SSOEndpoint))
            {
                AhControls.Add
                (
                    this.MainContent,
                    InfoBox.Error
                    (
                        new H2("SAML Configuration Required"),
                        new P("Prior to enabling SAML authentication, you must configure a SAML authentication provider."),
                        new ActionButtonContainer
                        (
                            new ButtonLink(SelectSamlProviderPage.BuildUrl(), "Select SAML Provider")
                        )
                    ),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
                return;
            }

            else if (!WebSecurity.BuiltInActive)
            {
                // This guard applies whether SAML would be enabled or disabled, so while the
                // built-in directory is inactive the setting can't be changed here.
                AhControls.Add(
                    this.MainContent,
                    InfoBox.Error(
                        new H2("Built-In User Directory Required"),
                        new P("SAML authentication requires the use of the Built-In User Directory for tracking permissions for a user.")
                    ),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
                return;
            }

            // Exactly one of the two boxes is visible: the information box while SAML is off, the
            // warning while it is on.
            AhControls.Add
            (
                this.MainContent,
                new InfoBox(InfoBoxType.Information, new P("Enabling SAML authentication allows users to login using a third party single sign-on provider.")) { Visible = !ProGetConfig.Web.SAMLAuthenticationEnabled },
                new InfoBox(InfoBoxType.Warning, new P("Disabling SAML authentication will prevent users from logging in with a third party single sign-on provider.  User's will then need to login via Username/Password or Integrated windows Authentication.")) { Visible = ProGetConfig.Web.SAMLAuthenticationEnabled }
            );

            // The label and color are fixed when the page is built, while the callback reads the
            // setting again at postback and negates it; for example, when SAML is enabled the page
            // shows a red Disable button, and clicking it stores false.
            var ctlSubmit = new PostBackButtonLink(ProGetConfig.Web.SAMLAuthenticationEnabled ? "Disable" : "Enable", () =>
            {
                ProGetConfig.Web.SAMLAuthenticationEnabled = !ProGetConfig.Web.SAMLAuthenticationEnabled;
                // The caches are cleared after the write so that the new setting takes effect for
                // later requests.
                WebSecurity.ClearCache();
                ProGetConfig.InvalidateCache();
                this.CloseModalWindow(true);
            })
            {
                Color = ProGetConfig.Web.SAMLAuthenticationEnabled ? ButtonColor.Red : ButtonColor.Green,
                Solid = true
            };

            this.MainContent.Add(
                new ActionButtonContainer(
                    ctlSubmit,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

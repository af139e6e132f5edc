/*
 * Shows a modal that turns SAML authentication on or off. It checks two preconditions in order,
 * and each failure shows an error with a close button, then returns before any toggle is offered.
 * The first check requires a non-blank SSO endpoint, and the second requires an active user
 * directory that is either BuiltInUserDirectory or ExternalDirectory. When both pass, the modal
 * shows one of two info boxes and a postback button whose label and colour follow the current
 * setting. Clicking that button flips the flag, clears caches, and closes the modal.
 */
using System.Linq;
using System.Web;
using Privobex.ProGet.Extensions;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.External
{
    [PageTitle("Enable Integrated Authentication")]
    [CanonicalUrl("/administration/security/toggle-saml-authentication61")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    [Privobex.Web.PageFree.ModalPage(Height = 250)]
    internal sealed class ToggleSamlAuthenticationPage61 : ProGetSimplePageBase
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ToggleSamlAuthenticationPage61>();
        protected override void CreateChildControls()
        {
            // A blank or whitespace-only endpoint counts as unconfigured, and the error links back
            // to SelectSamlProviderPage61 so a provider can be chosen first.
            if (string.IsNullOrWhiteSpace(ProGetConfig.Saml.SSOEndpoint))
            {
                this.MainContent.Add(
                    InfoBox.Error(
                        new H2("SAML Configuration Required"),
                        new P("Prior to enabling SAML authentication, you must configure a SAML authentication provider."),
                        new ActionButtonContainer(new ButtonLink(SelectSamlProviderPage61.BuildUrl(), "Select SAML Provider"))
                    ),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            // The check accepts an ExternalDirectory as well as the built-in one, even though the
            // message mentions only the Built-In User Directory.
            if (!WebSecurity.ActiveUserDirectories.Any(ud => ud is BuiltInUserDirectory || ud is ExternalDirectory))
            {
                this.MainContent.Add(
                    InfoBox.Error(
                        new H2("Built-In User Directory Required"),
                        new P("SAML authentication requires the use of the Built-In User Directory for tracking permissions for a user.")                        
                    ),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );

                return;
            }

            // Both boxes are always added, and their opposite Visible conditions mean exactly one
            // of them renders.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Info,
                    new P("Enabling SAML authentication allows users to login using a third party single sign-on provider.")
                )
                {
                    Visible = !ProGetConfig.Web.SAMLAuthenticationEnabled
                },
                new InfoBox(
                    InfoBoxType.Warning,
                    new P("Disabling SAML authentication will prevent users from logging in with a third party single sign-on provider.  User's will then need to login via Username/Password or Integrated windows Authentication.")
                )
                {
                    Visible = ProGetConfig.Web.SAMLAuthenticationEnabled
                }
            );

            // The label and colour are computed at render time, but the click handler inverts
            // whatever value is stored when it runs, so the resulting state does not depend on the
            // rendered label.
            var toggleButton = new PostBackButtonLink(ProGetConfig.Web.SAMLAuthenticationEnabled ? "Disable" : "Enable",
                () =>
                {
                    ProGetConfig.Web.SAMLAuthenticationEnabled = !ProGetConfig.Web.SAMLAuthenticationEnabled;

                    // Both caches are cleared only after the new flag value has been written, and
                    // before the modal is closed.
                    WebSecurity.ClearCache();
                    ProGetConfig.InvalidateCache();

                    this.CloseModalWindow(true);
                }
            )
            {
                // The button is red when it will disable SAML and green when it will enable it.
                Color = ProGetConfig.Web.SAMLAuthenticationEnabled ? ButtonColor.Red : ButtonColor.Green,
                Solid = true
            };

            this.MainContent.Add(
                new ActionButtonContainer(
                    toggleButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

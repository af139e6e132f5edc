/*
 * Builds a modal admin page that switches username/password login on or off with a single button.
 * The button's label and color, and which of two info boxes is visible, are all fixed from the
 * current setting when the page is built, so the page always offers the opposite state. On
 * postback, the setting is flipped, the security and config caches are cleared, and the modal
 * closes reporting success. Unlike the integrated-authentication toggle, it neither signs the user
 * out nor shuts down the host.
 */
using Privobex.ProGet.Data;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.Login;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories
{
    [ModalPage(MinimumHeight = 250)]
    [PageTitle("Toggle Username/Password Authentication")]
    [CanonicalUrl("/administration/security/toggle-username-password-authentication")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.Admin_ConfigureProGet)]
    internal sealed class ToggleUserNamePasswordAuthenticationPage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ToggleUserNamePasswordAuthenticationPage>();

        protected override void CreateChildControls()
        {
            var enableUserPassAuthButton = new PostBackButtonLink(
                ProGetConfig.Web.UsernamePasswordAuthenticationEnabled ? "Disable" : "Enable",
                () =>
                {
                    // Both caches are cleared only after the flipped value is written.
                    ProGetConfig.Web.UsernamePasswordAuthenticationEnabled = !ProGetConfig.Web.UsernamePasswordAuthenticationEnabled;
                    ProGet.Web.Security.WebSecurity.ClearCache();
                    ProGetConfig.InvalidateCache();
                    this.CloseModalWindow(success: true);
                }
            )
            {
                Color = ProGetConfig.Web.UsernamePasswordAuthenticationEnabled ? ButtonColor.Red : ButtonColor.Green,
                Solid = true
            };

            // Exactly one of the two boxes is visible, because their Visible flags read the same
            // setting in opposite ways.
            AhControls.Add(
                this.MainContent,
                new InfoBox(InfoBoxType.Info, new P("Enabling Username/Password authentication allows users to login with their username and password."))
                {
                    Visible = !ProGetConfig.Web.UsernamePasswordAuthenticationEnabled
                },
                new InfoBox(InfoBoxType.Warning, new P("Disabling Username/Password authentication will prevent users from logging in with a username and password, and they will only be able to login with Integrated Windows Authentication or SAML."))
                {
                    Visible = ProGetConfig.Web.UsernamePasswordAuthenticationEnabled
                },
                new ActionButtonContainer(
                    enableUserPassAuthButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }

}

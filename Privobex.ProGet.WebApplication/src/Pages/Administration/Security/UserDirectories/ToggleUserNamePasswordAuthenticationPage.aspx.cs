/*
 * Shows a modal for turning username/password login on or off. Both explanatory boxes are always
 * added, and the current setting decides which one is visible. The toggle button's label and
 * colour are also taken from that setting when the page is built. Clicking it flips the setting,
 * clears the security and config caches and closes the modal.
 */
using System.Linq;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories
{
    [CanonicalUrl("/administration/security/toggle-username-password-authentication61")]
    [ModalPage(MinimumHeight = 250)]
    [PageTitle("Toggle Username/Password Authentication")]
    [SecuredTaskRequired(ProGetSecuredTask.Admin_ConfigureProGet)]
    internal sealed class ToggleUserNamePasswordAuthenticationPage61 : ProGetSimplePageBase
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ToggleUserNamePasswordAuthenticationPage61>();

        protected override void CreateChildControls()
        {
            // The label and colour reflect the setting when the page is built. When it is on, the
            // button is a red "Disable"; when it is off, a green "Enable".
            var toggleButton = new PostBackButtonLink(
                ProGetConfig.Web.UsernamePasswordAuthenticationEnabled ? "Disable" : "Enable",
                () =>
                {
                    // The flag is flipped first, then both caches are cleared so that later
                    // requests read the new value rather than a cached one.
                    ProGetConfig.Web.UsernamePasswordAuthenticationEnabled = !ProGetConfig.Web.UsernamePasswordAuthenticationEnabled;
                    WebSecurity.ClearCache();
                    ProGetConfig.InvalidateCache();
                    this.CloseModalWindow(true);
                }
            )
            {
                Color = ProGetConfig.Web.UsernamePasswordAuthenticationEnabled ? ButtonColor.Red : ButtonColor.Green,
                Solid = true
            };

            // Both boxes are added on every render. Visible picks one: the info box when the
            // feature is off, the warning when it is on.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Info,
                    new P("Enabling Username/Password authentication allows users to login with their username and password.")
                )
                {
                    Visible = !ProGetConfig.Web.UsernamePasswordAuthenticationEnabled
                },
                new InfoBox(
                    InfoBoxType.Warning,
                    new P("Disabling Username/Password authentication will prevent users from logging in with a username and password, and they will only be able to login with Integrated Windows Authentication or SAML.")
                )
                {
                    Visible = ProGetConfig.Web.UsernamePasswordAuthenticationEnabled
                }
               ,
                new ActionButtonContainer(
                    toggleButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

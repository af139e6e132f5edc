/*
 * Renders a modal that switches username and password authentication on or off. The toggle
 * button's label and color, and which of two prepared info boxes is visible, all follow the
 * setting as read when the page is built.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using Privobex.Security;
using Privobex.ProGet.Web.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories;

[CanonicalUrl("/administration/security/toggle-username-password-authentication")]
[PageTitle("Toggle Username/Password Authentication")]
[ModalPage(MinimumHeight = 250)]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ConfigureProGet)]
internal sealed class ToggleUserNamePasswordAuthenticationPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ToggleUserNamePasswordAuthenticationPage>();

    protected override void CreateChildControls()
    {
        PostBackButtonLink enableWinAuthButton = new(ProGetConfig.Web.UsernamePasswordAuthenticationEnabled ? "Disable" : "Enable", () =>
        {
            // The click negates the current setting, then clears the web security cache and the
            // configuration cache before closing the modal with the arguments shown.
            ProGetConfig.Web.UsernamePasswordAuthenticationEnabled = !ProGetConfig.Web.UsernamePasswordAuthenticationEnabled;
            WebSecurity.ClearCache();
            ProGetConfig.InvalidateCache();
            this.CloseModalWindow(true, null, null);
        })
        {
            Color = ProGetConfig.Web.UsernamePasswordAuthenticationEnabled ? ButtonColor.Red : ButtonColor.Blue,
            Solid = true
        };

        // Both boxes are always added; their opposite Visible flags mean exactly one renders, the
        // enable note while the feature is off and the warning while it is on.
        var enableBox = new InfoBox(InfoBoxType.Info, new P("Enabling Username/Password authentication allows users to login with their username and password."))
        {
            Visible = !ProGetConfig.Web.UsernamePasswordAuthenticationEnabled
        };

        var disableBox = new InfoBox(InfoBoxType.Warning, new P("Disabling Username/Password authentication will prevent users from logging in with a username and password, and they will only be able to login with Integrated Windows Authentication or SAML."))
        {
            Visible = ProGetConfig.Web.UsernamePasswordAuthenticationEnabled
        };

        AhControls.Add(
            this.MainContent,
            enableBox,
            disableBox,
            new ActionButtonContainer(
                enableWinAuthButton,
                new CloseModalButtonLink()
            )
        );
    }
}

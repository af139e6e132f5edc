/*
 * Renders a modal form where a signed-in user of the built-in user directory can replace their own
 * password. Before building the form, the page turns away anonymous visitors and users that the
 * built-in directory does not hold; each gets an error box and a close button instead. Otherwise
 * it builds three password inputs and a postback button. The button's handler checks the current
 * password, then checks that the two new entries match, stores the new password, clears the
 * security cache and closes the modal so the opener refreshes.
 */
using System.Linq;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages
{
    [PageTitle("Change Password")]
    [CanonicalUrl("/change-password")]
    [ModalPage(MinimumWidth = 640, Height = 300)]
    internal sealed class ChangePasswordPage : ProGetSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ChangePasswordPage>();

        protected override void CreateChildControls()
        {
            // Returning early here keeps the user-name lookups and the form below from running for
            // a visitor with no identity.
            if (WebUserContext.IsAnonymous)
            {
                this.MainContent.Add(
                    InfoBox.Error("You are not currently logged in."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            // A lookup by name alone that returns null means this account is not in the built-in
            // directory, so there is no stored password this page could change.
            if (BuiltInUserDirectory.GetUser(WebSecurity.UserInfo.Name) == null)
            {
                this.MainContent.Add(
                    InfoBox.Error("You can only change your password from ProGet when using the built in user directory."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );

                return;
            }

            var txtCurrentPassword = new AhPasswordInput{Required = true};
            var txtPassword = new AhPasswordInput { Required = true };
            var txtPassword2 = new AhPasswordInput { Required = true };
            // Hidden until the postback handler adds a message and shows it.
            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };
            // The lambda runs on postback and checks in a fixed order: the current password first,
            // then that the new entries match. Any failure shows a message and returns before
            // anything is saved.
            var btnUpdatePassword = new PostBackButtonLink("Change Password", () =>
                {
                    // The two-argument lookup acts as a credential check, and null means the
                    // current password is wrong. Each input's value passes through AH.Unprotect
                    // before it is used.
                    if (BuiltInUserDirectory.GetUser(WebSecurity.UserInfo.Name, AH.Unprotect(txtCurrentPassword.Password)) == null)
                    {
                        ctlError.Visible = true;
                        ctlError.Controls.Add(new Privobex.Web.Controls.LiteralHtml("The current password is incorrect.", false));
                        return;
                    }

                    if (AH.Unprotect(txtPassword.Password) != AH.Unprotect(txtPassword2.Password))
                    {
                        ctlError.Visible = true;
                        ctlError.Controls.Add(new Privobex.Web.Controls.LiteralHtml("New passwords do not match.", false));
                        return;
                    }

                    BuiltInUserDirectory.SetPassword(WebSecurity.UserInfo.Name, AH.Unprotect(txtPassword.Password), null);
                    // The cache is cleared only after the new password is stored; the modal then
                    // closes and asks its opener to refresh its results.
                    WebSecurity.ClearCache();
                    this.CloseModalWindow(refreshResults: true);
                }
            );

            // The error box comes first, so any message appears above the fields.
            this.MainContent.Add(
                ctlError,
                new SlimFormField("User:", WebSecurity.UserInfo.Name),
                new SlimFormField("Current password:", txtCurrentPassword),
                new SlimFormField("New password:", txtPassword),
                new SlimFormField("Confirm new password:", txtPassword2),
                new ActionButtonContainer(btnUpdatePassword, new CloseModalButtonLink())
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            return;
        }
    }
}

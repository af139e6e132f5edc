/*
 * Modal page that lets a signed-in user of the built-in user directory change their own password.
 * CreateChildControls either shows an error and stops, or builds a form with two hidden error
 * boxes, a read-only user name, three password inputs and a postback button. The button's handler
 * runs on postback. It first checks the current password, then checks that the two new entries
 * match, showing the matching error box when a check fails. Only when both checks pass does it
 * store the new password and close the modal.
 */
using Privobex.ProGet.Web.UI;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.ProGet.Web;
using Privobex.Web.PageState;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Extensions.UserDirectories;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.Users
{
    [Privobex.Web.PageFree.ModalPage(Width = 600, Height = 450)]
    [Privobex.Web.PageFree.PageTitle("Change Password")]
    [Privobex.Web.PageFree.CanonicalUrl("/administration/security/users/change-password")]
    internal sealed class ChangePasswordPage : ProGetSimplePageBase, IPrivilegesValidator
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ChangePasswordPage>();
        }

        /// <summary>
        /// Left empty so the page demands no extra privilege. Who may use the form is decided by
        /// the guard at the start of CreateChildControls.
        /// </summary>
        public void ValidatePrivileges()
        {
            // do not require any additional permissions
        }

        protected override void CreateChildControls()
        {
            // All three conditions must hold: a user context exists, the user is not anonymous,
            // and the current directory is the built-in one. Otherwise only the error box is added
            // and no form is built.
            if (!WebUserContext.IsAvailable || WebUserContext.IsAnonymous || !(WebUserContext.CurrentUserDirectory is Privobex.ProGet.Extensions.UserDirectories.BuiltInUserDirectory))
            {
                this.MainContent.Add(
                    new InfoBox(
                        InfoBoxType.Error,
                        new P("You can only change your password while logged in and when the authentication mechanism is \"built in.\"")
                    )
                );

                return;
            }

            // Both boxes start hidden. Each failed check in the handler shows one box and hides
            // the other, so a message from an earlier attempt does not linger.
            var ctlWrongPasswordErrorBox = new InfoBox(InfoBoxType.Error, new Privobex.Web.Controls.LiteralHtml("The current password is incorrect.")) { Visible = false };
            var ctlPasswordsDoNotMatchBox = new InfoBox(InfoBoxType.Error, new Privobex.Web.Controls.LiteralHtml("New passwords do not match.")) { Visible = false };
            
            // Captured once here and reused by the handler, so the password checked and changed
            // belongs to the user shown in the disabled field.
            var userName = WebUserContext.UserInfo.Name;
            var txtUserName = new AhTextInput() { Required = true, MaxLength = 250, Disabled = true, Value = userName };
            var txtPassword = new AhPasswordInput() { Required = true };
            var txtNewPassword = new AhPasswordInput() { Required = true };
            var txtConfirmNewPassword = new AhPasswordInput() { Required = true };

            var btnChangePassword = new Privobex.Web.Controls.ButtonLinks.PostBackButtonLink(
                "Change Password",
                () =>
                {
                    // ensure password is correct
                    var ctlor = new BuiltInUserDirectory();

                    // A null result means the current password was rejected, and the handler
                    // returns before comparing the new passwords.
                    var credentials = ctlor.TryGetAndValidateUser(userName, AH.Unprotect(txtPassword.Password));
                    if (credentials == null)
                    {
                        ctlWrongPasswordErrorBox.Visible = true;
                        ctlPasswordsDoNotMatchBox.Visible = false;
                        return;
                    }

                    // ensure new passwords match each other
                    if (AH.Unprotect(txtNewPassword.Password) != AH.Unprotect(txtConfirmNewPassword.Password))
                    {
                        // Reached when the current password was valid but the two new entries
                        // differ, so nothing is saved.
                        ctlWrongPasswordErrorBox.Visible = false;
                        ctlPasswordsDoNotMatchBox.Visible = true;
                        return;
                    }

                    // everything is how it should be, so go ahead and set the password
                    BuiltInUserDirectory.SetPassword(userName, AH.Unprotect(txtNewPassword.Password));
                    // Reached only after both checks pass and the new password has been set.
                    this.CloseModalWindow();
                }
            );

            // The order of these arguments is the display order, which places the error boxes
            // above the fields.
            this.MainContent.Add(
                ctlWrongPasswordErrorBox,
                ctlPasswordsDoNotMatchBox,
                new SlimFormField("User name:", txtUserName),
                new SlimFormField("Current password:", txtPassword),
                new SlimFormField("New password:", txtNewPassword),
                new SlimFormField("Confirm password:", txtConfirmNewPassword),
                new Privobex.Web.Controls.Layout.ActionButtonContainer(
                    btnChangePassword,
                    new Privobex.Web.Controls.ButtonLinks.CloseModalButtonLink()
                )
            );
        }
    }
}

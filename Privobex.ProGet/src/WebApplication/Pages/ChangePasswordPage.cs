/*
 * Shows a modal form that lets a signed-in user of the built-in user directory change their own
 * password. Anonymous users, and users whose name is not found in the built-in directory, get an
 * error box and a close button, and the method returns before the form is built. On postback, the
 * button callback first checks the current password by looking the user up with it, then compares
 * the two new entries, and only then stores the new password, clears the web security cache and
 * closes the modal. Any failed check reveals a shared hidden error box, adds a message to it and
 * returns without changing anything.
 */
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages;

[CanonicalUrl("/change-password")]
[PageTitle("Change Password")]
[ModalPage(MinimumWidth = 640, Height = 300)]
internal sealed class ChangePasswordPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ChangePasswordPage>();

    protected override void CreateChildControls()
    {
        if (WebUserContext.IsAnonymous)
        {
            this.MainContent.Add(
                InfoBox.Error("You are not currently logged in."),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            return;
        }

        // The lookup here is by name only, so a null result means the account is not in the
        // built-in directory at all, not that a password is wrong.
        var builtInUser = BuiltInUserDirectory.GetUser(WebSecurity.UserInfo.Name);
        if (builtInUser == null)
        {
            this.MainContent.Add(
                InfoBox.Error("You can only change your password from ProGet when using the built in user directory."),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            return;
        }

        var txtCurrentPassword = new AhPasswordInput
        {
            Required = true
        };

        var txtPassword = new AhPasswordInput
        {
            Required = true
        };

        var txtPassword2 = new AhPasswordInput
        {
            Required = true
        };

        // The box starts hidden. A failed check in the callback shows it and adds a message, and
        // the callback returns before any password is stored.
        var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

        var lnkContinue = new PostBackButtonLink(
            "Change Password",
            () =>
            {
                // Passing the typed current password makes this lookup a credential check. A null
                // result is reported as an incorrect current password.
                var user = BuiltInUserDirectory.GetUser(WebSecurity.UserInfo.Name, txtCurrentPassword.Password.Unprotect());
                if (user == null)
                {
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new LiteralHtml("The current password is incorrect."));
                    return;
                }

                // Both new entries are unprotected before they are compared. A mismatch stops the
                // callback here, after the current password has already been accepted.
                if (txtPassword.Password.Unprotect() != txtPassword2.Password.Unprotect())
                {
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new LiteralHtml("New passwords do not match."));
                    return;
                }

                BuiltInUserDirectory.SetPassword(
                    WebSecurity.UserInfo.Name,
                    txtPassword.Password.Unprotect()
                );

                // This runs only after SetPassword returns, so the cache is cleared once the new
                // password is in place and before the modal closes.
                WebSecurity.ClearCache();

                this.CloseModalWindow();
            }
        );

        this.MainContent.Add(
            ctlError,
            new SlimFormField("User:", WebSecurity.UserInfo.Name),
            new SlimFormField("Current password:", txtCurrentPassword),
            new SlimFormField("New password:", txtPassword),
            new SlimFormField("Confirm new password:", txtPassword2),
            new ActionButtonContainer(lnkContinue, new CloseModalButtonLink())
        );
    }

    /// <summary>
    /// The body is empty, so the page asks for no task privilege. Access is limited only by the
    /// anonymous and built-in directory checks in CreateChildControls.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}

/*
 * Shows a modal that turns off sign-on through the built-in user directory, after proving that
 * another configured directory can sign in an administrator. It stops early for a Free license or
 * when no other directory is in use. On submit, the credentials are tried against each active
 * directory until one validates them. The user must be able to manage security; the Administer
 * role is granted when found, and the check is repeated. Only then is the built-in directory
 * disabled, the cache cleared, and the session signed in as that user.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.Web.Security;
using Privobex.Licensing;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories
{
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    [PageTitle("Disable Built-in User Sign-On")]
    [CanonicalUrl("/administration/security/disable-builtin-users")]
    internal sealed class DisableBuiltInUsersPage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<DisableBuiltInUsersPage>();

        protected override void CreateChildControls()
        {
            // Free licenses get only an explanation and a close button; no form is built.
            if (LicensingInformation.Current.LicenseKey.LicenseType == ProGetLicenseType.Free)
            {
                this.MainContent.Add(
                    InfoBox.Warning(
                        new SimpleHtml.P("ProGet Free does not support disabling Built-in User Sign-on."),
                        new Layout.ActionButtonContainer(new ButtonLinks.CloseModalButtonLink())
                    )
                );
                return;
            }
            
            // Disabling built-in sign-on with no other directory in use would leave no way to sign
            // in, so the form is withheld.
            if (WebSecurity.UsingOnlyBuiltIn)
            {
                this.MainContent.Add(
                    InfoBox.Warning(
                        new SimpleHtml.P("You must first enable another user directory before disabling Built-in Sign-on."),
                        new Layout.ActionButtonContainer(new ButtonLinks.CloseModalButtonLink())
                    )
                );
                return;
            }

            var txtUserName = new AhTextInput { Required = true, Placeholder = "a username in one of the configured directories" };
            var txtPassword = new AhPasswordInput { Placeholder = "a password for one of the configured directories" };
            var ctlErrorBox = new InfoBox(InfoBoxType.Error) { Visible = false };

            var btnDisable = new ButtonLinks.PostBackButtonLink(
                "Disable Built-in User Sign-on",
                delegate
                {
                    IUserDirectoryUser user = null;

                    // The first directory in ActiveUserDirectories that validates the pair wins,
                    // so directory order decides which account is used when names overlap.
                    foreach (var inst in WebSecurity.ActiveUserDirectories)
                    {
                        if ((user = inst.TryGetAndValidateUser(txtUserName.Value, AH.Unprotect(txtPassword.Password))) != null)
                            break;
                    }

                    // A null user means no directory accepted the credentials; nothing is changed
                    // in that case.
                    if (user == null)
                    {
                        ctlErrorBox.Visible = true;
                        ctlErrorBox.Controls.Add(new LiteralHtml("Invalid credentials. The user name or password is incorrect.", false));
                        return;
                    }

                    const ProGetSecuredTask task = ProGetSecuredTask.ManageSecurity;
                    // If the user cannot already manage security, the role named "Administer"
                    // (matched case-insensitively) is granted to that user. Nothing is granted if
                    // no such role exists.
                    if (!new TaskChecker().CanPerformTask(user, task, null))
                    {
                        var role = DB.Security_GetRoles().FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase));
                        if (role != null)
                            DB.Security_AddPrivilege(null, user.Name, "U", role.Role_Id, null, null, "G");
                    }

                    // The check is repeated because the grant may not have happened or may not
                    // cover the task; disabling without it could leave no account able to manage
                    // security.
                    if (!new TaskChecker().CanPerformTask(user, task, null))
                    {
                        ctlErrorBox.Visible = true;
                        AhControls.Add(ctlErrorBox.Controls,
                            new SimpleHtml.P("User ", user.Name, $" does not have permission to perform the {task} task attribute, and the \"Administer\" task could not be automatically assigned."),
                            new SimpleHtml.P("Before disabling Built-in User Sign-on, you'll need ", new SimpleHtml.A(TasksPage.BuildUrl(), "assign privileges") { Target = "_top" }, ".")
                        );
                        return;
                    }

                    // The cache is cleared right after the write so the disabled built-in
                    // directory takes effect for later requests.
                    DB.UserDirectories_SetEnabled(WebSecurity.BuiltInDirectoryId, false);
                    WebSecurity.ClearCache();

                    // Signs the session in as the verified directory user, so the current session
                    // belongs to an account from an active directory.
                    AhAuthentication.SetAuthCookie(user.Name, false);
                    CloseModalWindow(ManageUserDirectoriesPage.BuildUrl());
                });

            AhControls.Add(this.MainContent,
                InfoBox.Warning(
                    new SimpleHtml.P("After disabling Built-in User Sign-on , users will no longer be able to sign in using the usernames/passwords configured in ProGet. ", "To make sure the switch works, log-in using a different username/password now."),
                    new SimpleHtml.P("Note that \"Administer\" privilege will automatically be applied to the account, but you can change it later on the ", new SimpleHtml.A(TasksPage.BuildUrl(), "assign privileges") { Target = "_top" }, " page.")
                ),
                ctlErrorBox,
                new SlimFormField("User name:", txtUserName),
                new SlimFormField("Password:", txtPassword),
                new Layout.ActionButtonContainer(btnDisable, new ButtonLinks.CloseModalButtonLink())
            );
        }
    }
}

/*
 * Renders a modal page that switches the web application's active user directory to the one named
 * by the DirectoryId query argument, after proving that a user from that directory can sign in and
 * manage security. CreateChildControls loads the target and current directory rows and builds the
 * target directory object; if that fails, it shows only an error with the reset command. Otherwise
 * it builds a user name and password form. The form's postback action finds or validates the user,
 * grants an "Administer" role when the task check fails, checks again, and only then writes the
 * new directory into configuration and closes the modal toward a web restart.
 */
using System;
using System.Linq;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.Security;
using Privobex.UI;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories
{
    using Web = Privobex.Web;

    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    [ModalPage]
    [CanonicalUrl("/administration/security/change-directory")]
    internal sealed class ChangeUserDirectoryPage : ProGetSimplePageBase
    {
        /// <summary>
        /// The task the chosen user must be able to perform in the new directory; it is checked
        /// both before and after the automatic role grant.
        /// </summary>
        private const ProGetSecuredTask ConfigureProductTask = ProGetSecuredTask.ManageSecurity;
        private const ProGetLicenseType FreeLicenseType = ProGetLicenseType.Free;
        internal const string ResetCommand = "ProGet.Service.exe resetadminpassword";
        [QueryStringArgument]
        public int DirectoryId { get; set; }
        /// <summary>
        /// Puts directoryId into the DirectoryId query argument, so BuildUrl(3) opens this page for
        /// the directory whose id is 3.
        /// </summary>
        public static string BuildUrl(int directoryId) => HttpArgumentProvider.BuildUrl<ChangeUserDirectoryPage>(Arg(nameof(DirectoryId), directoryId));

        protected override void CreateChildControls()
        {
            // Rows are matched by id, and FirstOrDefault gives null when nothing matches: here for
            // the requested directory, and on the next line for the directory currently set in
            // configuration.
            var userDirectoryRaw2 = Data.DB.UserDirectories_GetDirectories().FirstOrDefault(d => d.UserDirectory_Id == this.DirectoryId);
            var current = Data.DB.UserDirectories_GetDirectories().FirstOrDefault(d => d.UserDirectory_Id == ProGetConfig.Web.UserDirectoryId);
            Extensibility.UserDirectories.UserDirectory directory;
            try
            {
                // Any exception while creating the directory object is caught and shown in place
                // of the form, so the page still renders.
                directory = this.Factory.CreateUserDirectory(userDirectoryRaw2);
            }
            catch (Exception ex)
            {
                this.MainContent.Add(
                    Controls.InfoBox.Error(
                        new P("There was an error deserializing this user directory. This is likely because its containing extension is not loaded, or it is misconfigured. ", $"User directories and the default Admin account can be reset by running: {ResetCommand}"),
                        new P("The underlying error was: ", ex.Message)
                   ),
                    new Controls.Layout.ActionButtonContainer(new Web.Controls.ButtonLinks.CloseModalButtonLink())
                );

                // Stops building the page so that no switch form appears without a usable
                // directory object.
                return;
            }

            var proGetLicense = LicensingInformation.Current;
            // This is false when there is no license or no key, and it only controls whether the
            // Free-edition warning paragraph is visible.
            var isFreeLicense = proGetLicense != null && proGetLicense.LicenseKey?.LicenseType == ProGetLicenseType.Free;

            this.Title = "Switch to " + userDirectoryRaw2.UserDirectory_Name + " Directory";
            var txtUserName = new AhTextInput()
            {
                Required = true,
                Placeholder = "a username in the " + userDirectoryRaw2.UserDirectory_Name + " directory",
            };
            var txtPassword = new AhPasswordInput()
            {
                Placeholder = "leave blank for external directories e.g. SAML",
            };
            var ctlErrorBox = new Controls.InfoBox(type: InfoBoxType.Error) { Visible = false };

            var switchPasswordButton = new Web.Controls.ButtonLinks.PostBackButtonLink(
                "Switch to " + userDirectoryRaw2.UserDirectory_Name,
                () =>
                {
                    IUserDirectoryUser user;
                    // External directories are looked up by user name alone, with no password
                    // check, so the password may be left blank for them; every other directory
                    // validates the unprotected password.
                    if (directory is ExternalDirectory extUserDirectory)
                    {
                        user = extUserDirectory.TryGetUser(txtUserName.Value);
                    }
                    else
                    {
                        user = directory.TryGetAndValidateUser(txtUserName.Value, txtPassword.Password.Unprotect());
                    }

                    // A missing user shows the error box and leaves configuration untouched.
                    if (user == null)
                    {
                        ctlErrorBox.Visible = true;
                        ctlErrorBox.Controls.Add(new LiteralHtml("Invalid credentials. The user name or password is incorrect."));
                        return;
                    }

                    // If the user lacks the task, the role named "Administer" is found by a
                    // case-insensitive match and granted to the user within this directory; if no
                    // such role exists, nothing is granted.
                    if (!new TaskChecker(this.DirectoryId).CanPerformTask(user, ConfigureProductTask))
                    {
                        // let's assign the Administer role, it's the best we can do at the point.
                        var adminRole = Data.DB.Security_GetRoles().Roles.FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase));
                        if (adminRole != null)
                        {
                            Data.DB.Security_AddPrivilege(null, this.DirectoryId, user.Name, "U", adminRole.Role_Id, null, null, "G");
                        }
                    }

                    // A fresh check confirms whether the grant took effect; if it still fails,
                    // configuration is left unchanged and the user is pointed to the privileges
                    // page.
                    if (!new TaskChecker(this.DirectoryId).CanPerformTask(user, ConfigureProductTask))
                    {
                        ctlErrorBox.Visible = true;
                        ctlErrorBox.Controls.Add(
                            new P($"User {user.Name} does not have permission to perform the {ConfigureProductTask} task attribute, and the \"Administer\" task could not be automatically assigned."),
                            new P("Before switching, you'll need ", new A(TasksPage.BuildUrl(this.DirectoryId), "assign privileges") { Target = "_top" }, ".")
                        );
                        return;
                    }
                    else
                    {
                        // Configuration is written only after the user has been found and
                        // authorized; the modal then closes toward the restart handler URL, built
                        // with noRedirect set.
                        ProGetConfig.Web.UserDirectoryId = this.DirectoryId;
                        ProGetConfig.Web.IntegratedAuthenticationEnabled = false;
                        this.CloseModalWindow(SimpleHandlers.RestartWebHandler.BuildUrl(noRedirect: true));
                    }
                }
            );

            // The Free-edition paragraph is visible only under a Free license with a directory
            // that is not the built-in one; the next paragraph names the current directory from
            // the row read at the start.
            this.MainContent.Add(
                Controls.InfoBox.Warning(
                    new P("ProGet Free only supports the Built-in user directory; you may still configure and switch to other user directories, but only the Built-in user directory will be used for logging in and authentication.") { Visible = isFreeLicense && directory is not BuiltInUserDirectory },
                    new P($"After switching to the {userDirectoryRaw2.UserDirectory_Name} directory, you will no longer be able to sign in using the ", $"{current.UserDirectory_Name} directory. To make sure the switch works, ", "you'll log-in using a username/password now."),
                    new P("Note that \"Administer\" privilege will automatically be applied to the account, but you can change it later on the ", new A(TasksPage.BuildUrl(this.DirectoryId), "assign privileges") { Target = "_top" }, " page.")
                ),
                ctlErrorBox,
                new SlimFormField("User name:", txtUserName),
                new SlimFormField("Password:", txtPassword),
                new Controls.Layout.ActionButtonContainer(
                    new Controls.Layout.LeftAlignedButtonContainer(new Web.Controls.ButtonLinks.ButtonLink(ManageUserDirectoriesPage.BuildUrl(), "Advanced") { Class = "button solid grey", Target = "_top" }),
                    switchPasswordButton,
                    new Web.Controls.ButtonLinks.CloseModalButtonLink()
                )
            );
        }
    }
}

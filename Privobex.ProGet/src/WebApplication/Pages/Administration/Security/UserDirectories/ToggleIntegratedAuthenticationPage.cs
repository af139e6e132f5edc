/*
 * Renders a modal for administrators that switches Windows integrated authentication on or off. On
 * Linux it shows only an error and a close button. Otherwise, while the feature is off, it tries
 * to resolve the logon name recorded for the request to a directory user and check that user for
 * the configure task. The result is a not-found warning, a not-administrator warning with a button
 * that grants the Administer role, or a confirmation. The toggle flips the setting, signs the user
 * out and restarts the process.
 */
using Privobex.Extensibility;
using Privobex.Extensibility.UserDirectories;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using Privobex.Security;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Data;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Controls;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories;

[CanonicalUrl("/administration/security/toggle-integrated-authentication")]
[PageTitle("Toggle Integrated Authentication")]
[ModalPage(MinimumHeight = 325)]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ConfigureProGet)]
internal sealed class ToggleIntegratedAuthenticationPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ToggleIntegratedAuthenticationPage>();

    protected override void CreateChildControls()
    {
        // The OS check comes first so nothing below, including the config reads, runs on Linux;
        // the early return leaves only the error box and close button.
        if (OperatingSystem.IsLinux())
        {
            AhControls.Add(
                this.MainContent,
                InfoBox.Error(
                    new H2("Windows Server Hosting is Required"),
                    new P("Windows Integrated Authentication allows users to log in to ProGet without needing to enter a username or password by automatically transmitting and verifying their workstation credentials through an Active Directory. Microsoft only supports this on Windows-based networks.")
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );

            return;
        }

        // This is the raw logon name stored under this key in the request's items; it is null when
        // the key is absent, and that null flows on to the parse call and the bold labels below.
        var originalLogonUser = this.Context.Items["ORIGINAL_LOGON_USER"]?.ToString();

        // The label and color come from the setting as read while the page is built, but the
        // handler itself just negates whatever the setting holds at the moment of the click.
        PostBackButtonLink enableWinAuthButton = new(ProGetConfig.Web.IntegratedAuthenticationEnabled ? "Disable" : "Enable", async () =>
        {
            ProGetConfig.Web.IntegratedAuthenticationEnabled = !ProGetConfig.Web.IntegratedAuthenticationEnabled;
            // After the flip, the current session is ended and a process restart is requested. The
            // modal then closes to the user directories page after a one-second wait.
            AhAuthentication.SignOut();
            RestartMan.RestartProcess();

            await Task.Delay(1000);
            this.CloseModalWindow(ManageUserDirectoriesPage.BuildUrl()); 
        })
        {
            Color = ProGetConfig.Web.IntegratedAuthenticationEnabled ? ButtonColor.Red : ButtonColor.Blue,
            Solid = true
        };

        if (!ProGetConfig.Web.IntegratedAuthenticationEnabled)
        {
            this.MainContent.Add(
                InfoBox.Info(
                    new H2("Microsoft is Discontinuing Windows Integrated Authentication"),
                    new P("Windows Integrated Authentication was a technology that allowed users to log in to ProGet without needing to enter a username or password by automatically \ntransmitting and verifying their workstation credentials through an Active Directory."),
                    new P("We do not recommend using this feature in new environments or architectures. See our,", PrivobexDocsLink.IntegratedWindowsAuthentication("Integrated Windows Authentication"), " documentation to learn more.")
                )
            );

            IUserDirectoryUser? parsedLogon = null;
            // Any exception from parsing is discarded and leaves parsedLogon null, so a parse
            // failure is shown the same way as an unknown user.
            try { parsedLogon = WebSecurity.TryParseLogonUser(originalLogonUser); } catch (Exception) { }

            if (parsedLogon == null)
            {
                this.MainContent.Add(
                    InfoBox.Warning(
                        new H2("User Not Found"),
                        new P("Your browser was able to successfully authenticate with the server as ", new B(originalLogonUser), ", but ProGet can't find a user with that name. If you've already connected a domain, then this ", "most likely means that ProGet is unable to automatically determine which domain the alias ", new B(GetDomainAlias(originalLogonUser)), " is referring to. To work-around this, you can set ", PrivobexDocsLink.AdvancedLdap("NETBIOS alias mapping in your Active Directory configuration"), "."),
                        new P("You can still enable this feature, but you won't be able to login with Windows Integrated Authentication.")
                    )
                );
            }
            else if (!new TaskChecker().CanPerformTask(parsedLogon, ProGetSecuredTask.Admin_ConfigureProGet))
            {
                // The parsed user exists but lacks the configure task. The warning offers a
                // post-back that looks up the Administer role by name, ignoring case, and grants
                // it to that user.
                this.MainContent.Add(
                    InfoBox.Warning(
                        new H2("User Not an Administrator"),
                        new P("Your browser was able to successfully authenticate with the server as ", new B(originalLogonUser), ", and ProGet could user with that name. However, that user is not a ProGet administrator. This may caused you to get locked out."),
                        new ActionButtonContainer()
                        {
                            new PostBackButtonLink("Add \"Administer\" Permission", () =>
                            {
                                var adminRole = DB.Security_GetRoles()
                                    .FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase));

                                // With no role of that name, the handler stops after adding an
                                // error box, and no privilege is written.
                                if (adminRole == null)
                                {
                                    this.MainContent.Add(InfoBox.Error("The \"Administer\" task could not be found."));
                                    return;
                                }

                                DB.Security_AddPrivilege(null, parsedLogon.Name, "U", adminRole.Role_Id, null, null, "G");

                                // The check is repeated with a new TaskChecker after the grant; if
                                // it still fails an error box is added, and on success the handler
                                // adds no message.
                                if (!new TaskChecker().CanPerformTask(parsedLogon, ProGetSecuredTask.Admin_ConfigureProGet))
                                {
                                    this.MainContent.Add(InfoBox.Error("User cannot perform Admin_ConfigureProGet despite having \"Administer\" task."));
                                    return;
                                }
                            })
                        }
                    )
                );
            }
            else
            {
                this.MainContent.Add(InfoBox.Info(
                    new P("Windows Integrated Authentication allows users to log in to ProGet without needing to enter a username or password by automatically transmitting and verifying their workstation credentials through an Active Directory. "),
                    new P("Your browser was able to successfully authenticate with the server as ", new B(originalLogonUser), ", and ProGet was able to verify that user is an administrator.")
                ));
            }
        }
        else
        {
            this.MainContent.Add(InfoBox.Warning(
                new P("Disabling Windows Integrated Authentication will require users to login to ProGet using Username/Password or SAML authentication.")
            ));
        }

        // The Advanced Settings link is built every time but is visible only while the feature is
        // enabled; the toggle and close buttons always appear.
        this.MainContent.Add(
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(IntegratedAuthenticationAdvancedPage.BuildUrl(), "Advanced Settings...")
                    {
                        Color = ButtonColor.Gray,
                        Solid = false
                    }
                ) { Visible = ProGetConfig.Web.IntegratedAuthenticationEnabled },
                enableWinAuthButton,
                new CloseModalButtonLink()
            )
        );
    }

    private static string GetDomainAlias(string? logonUser)
    {
        if (String.IsNullOrEmpty(logonUser))
            return string.Empty;

        var diff = logonUser.IndexOf('\\');
        return diff > 0 ? logonUser[..diff] : string.Empty;
    }
}

/*
 * Shows a modal for turning Windows Integrated Authentication on or off. On Linux it shows only an
 * error and a close button, so no toggle is offered. Otherwise, when the feature is on, it shows a
 * warning. When it is off, it checks the logon user supplied by the host, resolves it to a ProGet
 * user and checks that user for admin rights. It then shows one of several boxes, some with
 * postback buttons that force a login or grant the Administer role. Every non-Linux path ends with
 * the toggle button, which flips the setting, clears the security and config caches and restarts
 * the application.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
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
    [CanonicalUrl("/administration/security/toggle-integrated-authentication61")]
    [ModalPage(MinimumHeight = 325)]
    [PageTitle("Toggle Integrated Authentication")]
    [SecuredTaskRequired(ProGetSecuredTask.Admin_ConfigureProGet)]
    internal sealed class ToggleIntegratedAuthenticationPage61 : ProGetSimplePageBase
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ToggleIntegratedAuthenticationPage61>();

        protected override void CreateChildControls()
        {
            // On Linux the method returns before the toggle button is built.
            if (PrivobexLib.IsLinux)
            {
                this.MainContent.Add(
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

            // A missing SERVER_SOFTWARE variable becomes an empty string, so the StartsWith check
            // below never runs on null.
            string serverSoftware = this.Context.Request.ServerVariables["SERVER_SOFTWARE"] ?? string.Empty;
            // The logon user is read from the request's Items collection, not from server
            // variables; `?.` leaves it null when the key is absent.
            string logonUserString = this.Context.Items["ORIGINAL_LOGON_USER"]?.ToString();

            // When the feature is already on, no logon diagnostics run; only the warning is shown
            // before the shared toggle button.
            if (ProGetConfig.Web.IntegratedAuthenticationEnabled)
            {
                this.MainContent.Add(
                    InfoBox.Warning(new P("Disabling Windows Integrated Authentication will require users to login to ProGet using Username/Password or SAML authentication."))
                );
            }
            else
            {
                // The IIS configuration error appears only when no logon user arrived and the host
                // is not Privobex-IWS; that host goes on to parsing even with an empty user.
                if (string.IsNullOrEmpty(logonUserString) && !serverSoftware.StartsWith("Privobex-IWS", StringComparison.OrdinalIgnoreCase))
                {
                    this.MainContent.Add(
                        InfoBox.Error(
                            new H2("Additional IIS Configuration Required"),
                            new P("IIS is not providing ProGet with the \"ORIGINAL_LOGON_USER\" server variable. This usually means that Windows Authentication is not the ", new I("only"), " option enabled under the Website's Authentication settings. "),
                            new P("If you have enabled Windows Authentication in IIS, you can try to force a login by clicking the \"Login\" button."),
                            new ActionButtonContainer(
                                new PostBackButtonLink(
                                    "Login",
                                    () =>
                                    {
                                        // The postback answers with HTTP 401 (Unauthorized), which
                                        // a browser treats as a request for credentials, giving
                                        // Windows Authentication a chance to send them.
                                        PrivobexHttpContext.Current.Response.StatusCode = 401;
                                    }
                                )
                            )
                   )
                    );
                }
                else
                {
                    // The variable is declared outside the try block so that it stays null when
                    // parsing throws. An exception and a failed lookup both end in the "User Not
                    // Found" box.
                    Extensibility.UserDirectories.IUserDirectoryUser parsedLogon = null;
                    try
                    {
                        // This can receive an empty or null string when the host is Privobex-IWS,
                        // because the check above lets that host through without a logon user.
                        parsedLogon = WebSecurity.TryParseLogonUser(logonUserString);
                    }
                    catch (Exception)
                    {
                    }

                    if (parsedLogon == null)
                    {
                        this.MainContent.Add(
                            InfoBox.Warning(
                                new H2("User Not Found"),
                                new P("Your browser was able to successfully authenticate with the server as ", new B(logonUserString), ", but ProGet can't find a user with that name. If you've already connected a domain, then this ",
                                    "most likely means that ProGet is unable to automatically determine which domain the alias ", new B(GetDomainAlias(logonUserString)), " is referring to. To work-around this, you can set ",
                                    Controls.PrivobexDocsLink.AdvancedLdap("NETBIOS alias mapping in your Active Directory configuration"), "."),
                                new P("You can still enable this feature, but you won't be able to login with Windows Integrated Authentication.")
                            )
                        );
                    }
                    else if (!new TaskChecker().CanPerformTask(parsedLogon, ProGetSecuredTask.Admin_ConfigureProGet))
                    {
                        this.MainContent.Add(
                            InfoBox.Warning(
                                new H2("User Not an Administrator"),
                                new P("Your browser was able to successfully authenticate with the server as ", new B(logonUserString), ", and ProGet could user with that name. However, that user is not a ProGet administrator. This may caused you to get locked out."),
                                new ActionButtonContainer(
                                    new PostBackButtonLink(
                                        "Add \"Administer\" Permission",
                                        () =>
                                        {
                                            // The role is looked up by name, ignoring case. If no
                                            // role is named "Administer", an error box is added
                                            // and nothing is granted.
                                            var roles = DB.Security_GetRoles();
                                            var adminRole = roles.Roles.FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase));
                                            if (adminRole == null)
                                            {
                                                this.MainContent.Add(InfoBox.Error("The \"Administer\" task could not be found."));
                                                return;
                                            }

                                            // Grants the Administer role to the resolved user's
                                            // name; the remaining arguments are passed exactly as
                                            // shown.
                                            DB.Security_AddPrivilege(null, null, parsedLogon.Name, "U", adminRole.Role_Id, null, null, "G", null);

                                            // The check is run again after the grant. If the user
                                            // still lacks Admin_ConfigureProGet, an error box
                                            // reports that the role did not carry the permission.
                                            if (!new TaskChecker().CanPerformTask(parsedLogon, ProGetSecuredTask.Admin_ConfigureProGet))
                                            {
                                                this.MainContent.Add(InfoBox.Error("User cannot perform Admin_ConfigureProGet despite having \"Administer\" task."));
                                                return;
                                            }
                                        }
                                    )
                                )
                            )
                        );
                    }
                    else
                    {
                        this.MainContent.Add(
                            InfoBox.Info(
                                new P("Windows Integrated Authentication allows users to log in to ProGet without needing to enter a username or password by automatically transmitting and verifying their workstation credentials through an Active Directory. "),
                                new P("Your browser was able to successfully authenticate with the server as ", new B(logonUserString), ", and ProGet was able to verify that user is an administrator.")
                            )
                        );
                    }
                }
            }

            // The label and colour come from the setting at render time. When it is on, the button
            // is a red "Disable"; when it is off, a green "Enable".
            var toggleButton = new PostBackButtonLink(
                ProGetConfig.Web.IntegratedAuthenticationEnabled ? "Disable" : "Enable",
                () =>
                {
                    // The flag is flipped, then both caches are cleared so that later reads of the
                    // security state and config see the new value.
                    ProGetConfig.Web.IntegratedAuthenticationEnabled = !ProGetConfig.Web.IntegratedAuthenticationEnabled;
                    WebSecurity.ClearCache();
                    ProGetConfig.InvalidateCache();
                    // The modal closes onto the restart handler's URL, built with the management
                    // page as its target, so the application restarts before that page is shown
                    // again.
                    this.CloseModalWindow(WebApplication.SimpleHandlers.RestartWebHandler.BuildUrl(ManageUserDirectoriesPage61.BuildUrl(), true));
                }
            )
            {
                Color = ProGetConfig.Web.IntegratedAuthenticationEnabled ? ButtonColor.Red : ButtonColor.Green,
                Solid = true
           };

            this.MainContent.Add(
                new ActionButtonContainer(
                    toggleButton,
                    new CloseModalButtonLink()
                )
           );
        }

        private static string GetDomainAlias(string logonUser)
        {
            if (string.IsNullOrEmpty(logonUser))
                return string.Empty;

            var index = logonUser.IndexOf('\\');
            if (index <= 0)
                return string.Empty;

            return logonUser.Substring(0, index);
        }
    }
}

/*
 * Builds a modal admin page that turns Windows integrated authentication on or off. Before
 * offering the toggle, it shows a message chosen from the host OS, the current setting and the
 * logon user the web server reports. On Linux, only an error and a close button are shown.
 * Otherwise, while the feature is off and SharedConfig.WebServerEnabled is false, the
 * ORIGINAL_LOGON_USER value is parsed into a directory user and checked for Admin_ConfigureProGet,
 * so the admin can see beforehand whether their own Windows account would map to an administrator.
 * The toggle button then flips the setting, clears the security and config caches, signs the
 * session out and starts a host shutdown.
 */
using System;
using System.Linq;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensibility.AlertingProviders;
using Privobex.ProGet.Security;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.Login;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using Tables = Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories
{
    [ModalPage(MinimumHeight = 325)]
    [PageTitle("Toggle Integrated Authentication")]
    [CanonicalUrl("/administration/security/toggle-integrated-authentication")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.Admin_ConfigureProGet)]
    internal sealed class ToggleIntegratedAuthenticationPage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ToggleIntegratedAuthenticationPage>();

        /// <summary>
        /// Builds everything on the first render. The button lambdas run later, on postback, and
        /// can append further boxes to MainContent.
        /// </summary>
        protected override void CreateChildControls()
        {
            // The whole toggle UI sits in the else branch, so a Linux host never gets an Enable or
            // Disable button.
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
            }
            else
            {
                // Read from the request's Items collection. A missing item gives null, which the
                // IsNullOrEmpty check below treats like an empty value. Only the branch where the
                // feature is off uses it.
                string? serverVariableValue = this.Context.Items["ORIGINAL_LOGON_USER"]?.ToString();
                // The logon-user checks only matter before enabling. When the feature is already
                // on, the page only warns about what disabling does.
                if (!ProGetConfig.Web.IntegratedAuthenticationEnabled)
                {
                    // With SharedConfig.WebServerEnabled true, the logon-user checks are skipped
                    // entirely and only the general description is shown.
                    if (SharedConfig.WebServerEnabled)
                    {
                        this.MainContent.Add(
                            InfoBox.Info(
                                new P("Windows Integrated Authentication allows users to log in to ProGet without needing to enter a username or password by automatically transmitting and verifying their workstation credentials through an Active Directory. ")
                            )
                        );
                    }
                    else if (string.IsNullOrEmpty(serverVariableValue))
                    {
                        // An empty value means IIS passed no Windows identity, so the account
                        // cannot be checked. The Login button gives the admin a way to force a
                        // credential challenge.
                        this.MainContent.Add(
                            InfoBox.Error(
                                new H2("Additional IIS Configuration Required"),
                                new P(
                                    "IIS is not providing ProGet with the \"ORIGINAL_LOGON_USER\" server variable. This usually means that Windows Authentication is not the ",
                                    new I("only"),
                                    " option enabled under the Website's Authentication settings. "
                                ),
                                new P(
                                    "If you have enabled Windows Authentication in IIS, you can try to force a login by clicking the \"Login\" button."
                                ),
                                new ActionButtonContainer(
                                    new PostBackButtonLink(
                                        "Login",
                                        () =>
                                        {
                                            // Answering the postback with 401 challenges the
                                            // browser for credentials instead of rendering the
                                            // page normally.
                                            AhHttpContext.Current.Response.StatusCode = 401;
                                        }
                                    )
                                )
                            )
                        );
                    }
                    else
                    {

                        // Stays null when parsing throws or finds nothing. Both outcomes lead to
                        // the same "User Not Found" warning below.
                        IUserDirectoryUser? parsedLogon = null;
                        try
                        {
                            // Any exception is swallowed so a parse failure renders as a warning
                            // rather than an error page.
                            parsedLogon = WebSecurity.TryParseLogonUser(serverVariableValue);
                        }
                        catch (Exception)
                        {
                            // ignore
                        }

                        // Enabling is still offered here. The warning names the domain alias part
                        // of the logon, for example "CORP" from "CORP\build", so the admin knows
                        // which alias to map.
                        if (parsedLogon == null)
                        {
                            this.MainContent.Add(
                                InfoBox.Warning(
                                    new H2("User Not Found"),
                                    new P(
                                        "Your browser was able to successfully authenticate with the server as ",
                                        new B(serverVariableValue),
                                        ", but ProGet can't find a user with that name. If you've already connected a domain, then this ",
                                        "most likely means that ProGet is unable to automatically determine which domain the alias ",
                                        new B(GetDomainAlias(serverVariableValue)),
                                        " is referring to. To work-around this, you can set ",
                                        PrivobexDocsLink.AdvancedLdap("NETBIOS alias mapping in your Active Directory configuration"),
                                        "."
                                    ),
                                    new P(
                                        "You can still enable this feature, but you won't be able to login with Windows Integrated Authentication."
                                    )
                                )
                            );
                        }
                        else if (!new TaskChecker().CanPerformTask(parsedLogon, Privobex.Security.ProGetSecuredTask.Admin_ConfigureProGet))
                        {
                            // The account resolves but lacks Admin_ConfigureProGet. Enabling signs
                            // everyone out, which could leave this admin without configuration
                            // access, so a button offers to add the Administer role first.
                            this.MainContent.Add(
                                InfoBox.Warning(
                                    new H2("User Not an Administrator"),
                                    new P(
                                        "Your browser was able to successfully authenticate with the server as ",
                                        new B(serverVariableValue),
                                        ", and ProGet could user with that name. However, that user is not a ProGet administrator. This may caused you to get locked out."
                                    ),
                                    new ActionButtonContainer(
                                        new PostBackButtonLink(
                                            "Add \"Administer\" Permission",
                                            () =>
                                            {
                                                // The role is matched by name, ignoring case,
                                                // against all rows DB.Security_GetRoles returns.
                                                // With no match, the lambda appends an error and
                                                // returns without touching privileges.
                                                Tables.Roles administerRole = DB.Security_GetRoles().FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase));
                                                if (administerRole == null)
                                                {
                                                    this.MainContent.Add(InfoBox.Error("The \"Administer\" task could not be found."));
                                                    return;
                                                }

                                                // Passes the parsed user's name, the matched role id
                                                // and the "U" and "G" codes to
                                                // DB.Security_AddPrivilege. The other arguments are
                                                // null.
                                                DB.Security_AddPrivilege(null, parsedLogon.Name, "U", administerRole.Role_Id, null, null, "G");
                                                // A fresh TaskChecker evaluates the user again after
                                                // the call. If the task is still refused, an error
                                                // box is appended to the page.
                                                var tc = new TaskChecker();
                                                if (!tc.CanPerformTask(parsedLogon, Privobex.Security.ProGetSecuredTask.Admin_ConfigureProGet))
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
                            // The only outcome where both the parse and the admin check succeed.
                            this.MainContent.Add(
                                InfoBox.Info(
                                    new P(
                                        "Windows Integrated Authentication allows users to log in to ProGet without needing to enter a username or password by automatically transmitting and verifying their workstation credentials through an Active Directory. "
                                    ),
                                    new P(
                                        "Your browser was able to successfully authenticate with the server as ",
                                        new B(serverVariableValue),
                                        ", and ProGet was able to verify that user is an administrator."
                                    )
                                )
                            );
                        }
                    }
                }
                else
                {
                    this.MainContent.Add(
                        InfoBox.Warning(
                            new P(
                                "Disabling Windows Integrated Authentication will require users to login to ProGet using Username/Password or SAML authentication."
                            )
                        )
                    );
                }

                // The label and color are read from the setting when the page is built, so the
                // button always offers the opposite of the current state.
                var enableAuthButton = new PostBackButtonLink(
                    ProGetConfig.Web.IntegratedAuthenticationEnabled ? "Disable" : "Enable",
                    () =>
                    {
                        // Flips the setting, then clears the WebSecurity and ProGetConfig caches,
                        // then ends the current sign-in. It then tells the modal to close onto the
                        // user directories page, and last starts a shutdown of the hosting
                        // environment.
                        ProGetConfig.Web.IntegratedAuthenticationEnabled = !ProGetConfig.Web.IntegratedAuthenticationEnabled;
                        WebSecurity.ClearCache();
                        ProGetConfig.InvalidateCache();
                        AhAuthentication.SignOut();
                        this.CloseModalWindow(ManageUserDirectoriesPage.BuildUrl());
                        AhHostingEnvironment.InitiateShutdown();
                    }
                )
                {
                    Color = ProGetConfig.Web.IntegratedAuthenticationEnabled ? ButtonColor.Red : ButtonColor.Green,
                    Solid = true
                };

                this.MainContent.Add(
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            new ButtonLink(
                                IntegratedAuthenticationAdvancedPage.BuildUrl(),
                                "Advanced Settings..."
                            )
                            {
                                Color = ButtonColor.Primary,
                                Solid = false
                            }
                        )
                        {
                            // The "Advanced Settings" link is shown only while the feature is on.
                            // Like the button, its visibility is fixed at page build and does not
                            // change after a toggle.
                            Visible = ProGetConfig.Web.IntegratedAuthenticationEnabled
                        },
                        enableAuthButton,
                        new CloseModalButtonLink()
                    )
                );
            }
        }

        private static string GetDomainAlias(string logonUser)
        {
            if (string.IsNullOrEmpty(logonUser))
                return string.Empty;

            var ind = logonUser.IndexOf('\\');
            if (ind <= 0)
                return string.Empty;


            // The range ends at the backslash's index, so the backslash itself is left out.
            return logonUser[..ind];
        }
    }
}

/*
 * Shows an error page when a user name, taken from the query string, cannot be loaded. A red
 * button lets the visitor sign out and overwrite the authentication cookie, and the page gives the
 * command that re-enables the built-in directory. A link calls RestartWeb through Ajax, and that
 * method checks privileges before shutting the application down. Viewing the page itself requires
 * no privilege.
 */
using Privobex.Documentation;
using Privobex.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.ProGet.WebApplication.Pages.Errors;

[CanonicalUrl("/errors/user-not-found")]
[LicenseNotRequired]
internal sealed class UserNotFoundErrorPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Puts the user name into the query string under the same name the UserName property reads.
    /// </summary>
    public static string BuildUrl(string userName) => BuildUrl<UserNotFoundErrorPage>(
        Arg("UserName", userName)
    );

    /// <summary>
    /// Optional, so the page renders without it. A null value shows as empty quotes in the message.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? UserName { get; set; }

    protected override void CreateChildControls()
    {
        var button = new PostBackButtonLink(
            "Clear Authentication Cookies",
            () =>
            {
                // Sends a cookie with the forms-authentication cookie name and a null value,
                // replacing the browser's stored one before sign-out.
                this.Context.Response.Cookies.Add(new AhHttpCookie(AhAuthentication.FormsCookieName, null));
                AhAuthentication.SignOut();
                // Redirecting to the root makes the browser start a new request without the
                // removed authentication state.
                this.Context.Response.Redirect("/");
            }
        )
        {
            // Overrides the button's CSS class so it shows in the solid red style.
            Class = "button solid red"
        };

        this.MainContent.Add(
            new Banner("User Not Found"),
            new ContentContainer(
                InfoBox.Error(
                    new P("There was an error attempting to load the user '" + this.UserName + "'. " + "This can be caused by an invalid user name or if cookies are not cleared after switching directory providers."),
                    new ActionButtonContainer(button)
                ),
                new P("If the user exists and clearing cookies does not resolve the problem, a " + PrivobexLib.ApplicationName + " system administrator " + "can re-enable the built-in directory and Admin account by logging into the " + PrivobexLib.ApplicationName + " server (i.e. " + Environment.MachineName + ") " + "and executing the following command:"),
                new Element(
                    "code",
                    "(" + PrivobexLib.ApplicationName.ToLower() + "-installation-directory)\\Service> .\\proget.exe resetadminpassword"
                )
                {
                    Class = "console"
                },
                new P(
                    "Once the user directory is reset, the " + PrivobexLib.ApplicationName + " web application must be restarted " + "which can be done by clicking here: ",
                    new A(Ajax.GetUrl(RestartWeb), "Restart Web Application")
                ),
                new P("It is also recommended that all users clear their cookies before attempting to visit " + PrivobexLib.ApplicationName + " again.")
            )
        );
    }

    [AjaxMethod]
    private static void RestartWeb(AhHttpContext c)
    {
        // Only holders of ManageAdminSettings get past this check. The shutdown and redirect below
        // never run for anyone else.
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageAdminSettings);
        // Starts the hosting environment's shutdown. The redirect then sends the browser back to
        // the root.
        AhHostingEnvironment.InitiateShutdown();
        c.Response.Redirect("/");
    }
    /// <summary>
    /// Left empty so the page itself needs no privileges, since the visitor's user record may not
    /// load at all.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}

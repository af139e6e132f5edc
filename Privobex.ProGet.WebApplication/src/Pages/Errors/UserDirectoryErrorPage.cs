/*
 * Shows an error page for a user that could not be loaded from the user directory, naming the user
 * from the optional Name query argument. A postback button clears cached security data and the
 * forms authentication cookie, signs out and returns to the root. The page also gives console
 * instructions for resetting the built-in directory on the server. Its restart link calls the
 * RestartWeb Ajax method, which checks the admin-settings privilege before shutting down the
 * hosting environment.
 */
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

[CanonicalUrl("/errors/directory")]
[LicenseNotRequired]
[SkipIntegratedAuthentication]
internal sealed class UserDirectoryErrorPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl(int id, string? name) => HttpArgumentProvider.BuildUrl<UserDirectoryErrorPage>(Arg(nameof(Id), id), Arg(nameof(Name), name));

    [QueryStringArgument(IsOptional = true)]
    public int? Id { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Name { get; set; }

    protected override void CreateChildControls()
    {
        // The handler runs on postback. The cache is cleared and the cookie is overwritten before
        // signing out, and the redirect comes last so those changes go out with the redirect
        // response.
        var clearButton = new PostBackButtonLink("Clear Authentication Cookies", () =>
        {
            WebSecurity.ClearCache();
            // Adding a cookie with the forms cookie name and a null value replaces the browser's
            // authentication cookie in this response.
            this.Context.Response.Cookies.Add(new(AhAuthentication.FormsCookieName, null));
            AhAuthentication.SignOut();
            this.Context.Response.Redirect("/");
        });

        this.MainContent.Add(
            new Banner("User Directory Error"),
            new ContentContainer(
                InfoBox.Error(
                    new P(
                        "There was an error attempting to load the user '" + this.Name + "'. ",
                        "This can be caused by an invalid user name or if cookies are not cleared after switching directory providers."
                    ),
                    new ActionButtonContainer(clearButton)
                ),
                new P(
                    "If the user exists and clearing cookies does not resolve the problem, a " + PrivobexLib.ApplicationName + " system administrator ",
                    $"can re-enable the built-in directory and Admin account by logging into the {PrivobexLib.ApplicationName} server (i.e. {Environment.MachineName}) ",
                    "and executing the following command:"
                ),
                new Element("code", $"({PrivobexLib.ApplicationName.ToLower()}-installation-directory)\\Service> .\\ProGet.Service.exe resetadminpassword") { Class = "console" },
                new P(
                    "Once the user directory is reset, the " + PrivobexLib.ApplicationName + " web application must be restarted ",
                    "which can be done by clicking here: ",
                    new A(Ajax.GetUrl(RestartWeb), "Restart Web Application")
                ),
                new P("It is also recommended that all users clear their cookies before attempting to visit " + PrivobexLib.ApplicationName + " again.")
            )
        );
    }

    /// <summary>
    /// The privilege check comes first, ahead of both the shutdown and the redirect to the root.
    /// </summary>
    [AjaxMethod]
    private static void RestartWeb(AhHttpContext c)
    {
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageAdminSettings);
        AhHostingEnvironment.InitiateShutdown();
        c.Response.Redirect("/");
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}

using Privobex.Licensing;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.ProGet.WebApplication.Pages;

[LicenseNotRequired]
[CanonicalUrl("/log-out")]
internal sealed class LogOutPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<LogOutPage>();
    }
    /// <summary>
    /// Left empty, so sign-out is allowed without any privilege check.
    /// </summary>
    public void ValidatePrivileges()
    {

    }
    protected override void CreateChildControls()
    {
        // The auth cookie is cleared before the redirect, so the root page loads as anonymous.
        AhAuthentication.SignOut();

        this.Context.Response.Redirect(RootPage.BuildUrl());
    }
    
}

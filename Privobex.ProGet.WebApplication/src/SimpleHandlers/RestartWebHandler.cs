/*
 * Admin-only endpoint that can sign the user out of forms authentication, starts shutting down the
 * web application, and then redirects. The redirect goes to RedirectUrl only when it is a path on
 * this site; anything else redirects to the root page.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Security;
using Privobex.ProGet.WebApplication.Pages;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [SecuredTaskRequired(ProGetSecuredTask.ManageAdminSettings)]
    [CanonicalUrl("/administration/security/change-directory/restart")]
    public sealed class RestartWebHandler : SimpleHandler
    {
        [QueryStringArgument(IsOptional = true)]
        public string RedirectUrl { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool SignOut { get; set; }

        public static string BuildUrl(string redirectUrl = null, bool signOut = false)
        {
            return HttpArgumentProvider.BuildUrl<RestartWebHandler>(new KeyValuePair<string, object>(nameof(RedirectUrl), redirectUrl), new KeyValuePair<string, object>(nameof(SignOut), signOut));
        }

        protected override void ProcessRequest(HttpContext context)
        {
            // Sign-out runs before the shutdown and the redirect, so the redirect response carries
            // the cleared forms-authentication cookie.
            if (this.SignOut)
                FormsAuthentication.SignOut();

            // InitiateShutdown only starts the shutdown and returns, so this request still reaches
            // the redirect below.
            HostingEnvironment.InitiateShutdown();

            var url = IsLocalPath(this.RedirectUrl) ? this.RedirectUrl : RootPage.BuildUrl();
            // Passing true ends the response right after the redirect is written.
            context.Response.Redirect(url, true);
        }

        /// <summary>
        /// Accepts only strings that begin with a single slash. For example, /feeds passes, while
        /// //host, /\host, feeds and null all fail, so the root page is used instead.
        /// </summary>
        private static bool IsLocalPath(string url)
        {
            return url != null
                && url.StartsWith("/")
                && !url.StartsWith("//")
                && !url.StartsWith("/\\");
        }
    }
}

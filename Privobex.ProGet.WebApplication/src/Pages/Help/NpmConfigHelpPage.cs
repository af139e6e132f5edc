/*
 * Builds a modal help page listing the npm commands for a feed: one to set the registry, one to
 * turn on always-auth, and adduser to log in. The feed name is an optional query-string argument.
 * The registry URL joins the configured base URL, or the request's scheme and authority when none
 * is configured, with "/npm/" and the escaped feed name.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Help
{
    [CanonicalUrl("/help/npm")]
    [PageTitle("Configuring npm for ProGet")]
    [ModalPage(MinimumWidth = 700, MinimumHeight = 480)]
    internal sealed class NpmConfigHelpPage : ProGetSimplePageBase, IPrivilegesValidator
    {
        [QueryStringArgument(IsOptional = true)]
        public string FeedName { get; set; }

        /// <summary>
        /// Produces this page's URL; a null feedName is passed through as null, matching the
        /// optional FeedName argument.
        /// </summary>
        public static string BuildUrl(string feedName = null)
        {
            return HttpArgumentProvider.BuildUrl<NpmConfigHelpPage>(Arg("FeedName", feedName));
        }

        protected override void CreateChildControls()
        {
            // The name is URI-escaped after a null is turned into an empty string, and that
            // escaped form is what appears in every command below.
            string feedName = AH.CoalesceString(System.Uri.EscapeUriString(this.FeedName ?? string.Empty), "<Feed>");

            var baseUrl = ProGetConfig.Web.BaseUrl;
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = this.Context.Request.Url.GetLeftPart(System.UriPartial.Authority);
            }
            // Trailing slashes are trimmed so joining "/npm/" yields a single slash.
            baseUrl = baseUrl.TrimEnd('/');

            this.MainContent.Add(
                new Div(
                    new P("To configure npm to use the ", new B(feedName), " ProGet feed, run the following command:"),
                    new ConsoleCode("npm config set [@scope]:registry " + baseUrl + "/npm/" + feedName)
                ) { Style = "margin: 0 0 30px 0;" },

                new Div(
                    new P("If your feed does not allow anonymous access, you will also need to run this command:"),
                    new ConsoleCode("npm config set always-auth true [--scope:@scope]")
                ) { Style = "margin: 0 0 30px 0;" },

                new Div(
                    new P("To log in to ProGet using npm, run the adduser command and specify a ProGet user account and password:"),
                    new ConsoleCode("npm adduser --registry=" + baseUrl + "/npm/" + feedName + " [--scope:@scope]")
                ),

                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}

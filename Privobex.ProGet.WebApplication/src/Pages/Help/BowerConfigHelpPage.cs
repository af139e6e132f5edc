/*
 * Builds a modal help page that shows the Bower registry URL for a feed, once as is and once with
 * placeholder credentials inserted after the scheme. The feed name comes from an optional
 * query-string argument. The host part comes from configuration or, when none is configured, from
 * the current request.
 */
using System.Text.RegularExpressions;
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
    [CanonicalUrl("/help/bower")]
    [PageTitle("Configuring Bower for ProGet")]
    [ModalPage(MinimumWidth = 700, MinimumHeight = 480)]
    internal sealed class BowerConfigHelpPage : ProGetSimplePageBase, IPrivilegesValidator
    {
        public void ValidatePrivileges()
        {
        }

        [QueryStringArgument(IsOptional = true)]
        public string FeedName { get; set; }

        /// <summary>
        /// Produces this page's URL; a null feedName is passed straight through, which matches the
        /// optional FeedName argument.
        /// </summary>
        public static string BuildUrl(string feedName = null)
        {
            return HttpArgumentProvider.BuildUrl<BowerConfigHelpPage>(Arg("FeedName", feedName));
        }

        protected override void CreateChildControls()
        {
            // A missing name becomes an empty string before escaping, so the escape call always
            // gets a value. The escaped name is both displayed and joined into the registry URL.
            string feedName = AH.CoalesceString(System.Uri.EscapeUriString(this.FeedName ?? string.Empty), "<Feed>");

            var baseUrl = ProGetConfig.Web.BaseUrl;
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = this.Context.Request.Url.GetLeftPart(System.UriPartial.Authority);
            }
            // Trailing slashes are removed so the "/bower/" join below cannot produce a double
            // slash.
            baseUrl = baseUrl.TrimEnd('/');

            string baseUrlWithAuth = Regex.Replace(baseUrl, "^https?://", (m) => m.Value + "user:password@");

            this.MainContent.Add(
                new Div(
                    new P("To configure Bower to use the ", new B(feedName), " ProGet feed, add this registry to your ", new A(".bowerrc") { Href = "http://bower.io/docs/config/", Target = "_blank" }, " file:"),
                    new ConsoleCode(string.Format("{0}/bower/{1}", baseUrl, feedName))
                ) { IsIdRequired = false, Style = "margin: 0 0 30px 0;" },

                new Div(
                    new P("If your feed does not allow anonymous access, you will need to supply credentials in the URL:"),
                    new ConsoleCode(string.Format("{0}/bower/{1}", baseUrlWithAuth, feedName))
                ) { Style = "margin: 0 0 30px 0;" },

                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}

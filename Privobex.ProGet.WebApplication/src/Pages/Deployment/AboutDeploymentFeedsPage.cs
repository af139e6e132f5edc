/*
 * Renders a fixed informational page about deployment feeds, reading nothing from the request.
 * CreateChildControls first adds a style block to the head content, then fills the main content
 * with a heading and one white box. The box holds paragraphs, two section headings, an image, a
 * feature list and a pair of button links. Every style selector is scoped under .main-content, so
 * the rules reach only this content. BuildUrl lets other pages link here without creating an
 * instance.
 */
using System.Web;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Deployment
{
    [CanonicalUrl("/deployment")]
    [PageTitle("Deployment Feeds in ProGet")]
    internal sealed class AboutDeploymentFeedsPage : ProGetPageBase
    {
        /// <summary>
        /// Static, so callers need no page instance; it passes this page type to the generic base
        /// helper to produce the route.
        /// </summary>
        public static string BuildUrl()
        {
            return BuildBaseUrl<AboutDeploymentFeedsPage>();
        }

        protected override void CreateChildControls()
        {
            // Styles go into the head rather than inline, so the selectors below can target the
            // rendered elements by class. The final rule only takes effect because the closing Div
            // is given the button-container class.
            this.AdditionalHeadContent.Add(
                new StyleBlock(@"
.main-content { font-family: 'PT Sans'; color: #555; }
.main-content p, .main-content li { font-size: 12pt; line-height: 1.5em; }
.main-content h2 { font-size: 14pt; text-align: center; }
.main-content .button-container { margin: 20px 0; text-align:center; }
.main-content .button-container .button { font-size: 14pt; display:inline-block;margin:0 20px; }
")
            );

            // Controls render in the order they are added: heading, then a single white box whose
            // children appear top to bottom. The heading reads this.Title rather than repeating
            // the text, so it follows whatever title the page carries.
            this.MainContent.Add(
                new PageHeading { Title = this.Title },
                new WhiteBox(
                    new P(
                        "With ",
                        new I("Deployment Feeds"),
                        " in ProGet, simply configure your continuous integration server to package your builds and push them to a feed; then use ",
                            new A("BuildMaster") { Href = "http://vendor.example/buildmaster?utm_src=proget&utm_medium=link&utm_campaign=progetapp", Target = "_blank"},
                        " to select which packages to import, and deploy them to any number of servers of environments."
                    ),
                    new H2("Package → Push → Deploy"),
                    new P(
                        new Img { Src = "/resources/images/layout/proget-buildmaster-link.png", Alt = "ProGet and BuildMaster", Style="max-width:100%" }
                    ),
                    new H2("Integration → Test → Production"),
                    new P(
                        "With ProGet managing your packages and feeds, use ", 
                            new A("BuildMaster") { Href = "http://vendor.example/buildmaster?utm_src=proget&utm_medium=link&utm_campaign=progetapp", Target = "_blank"},
                        " to manage delivery and deployment, and easily provide visibility into applications, releases, builds, promotions, and environments:"
                    ),
                    new Ul(
                        new Li("Establish a Deployment Pipeline"),
                        new Li("Integrate with your issue/bug tracker"),
                        new Li("Easily perform rollbacks"),
                        new Li("Manage environment-specific configuration files"),
                        new Li("Model approval & signoff process"),
                        new Li("Deploy to on-prem or cloud easily")
                    ),
                    new P(
                        "To gain access to these features, ",
                        new A("download BuildMaster today") { Href = "http://vendor.example/buildmaster/download?utm_src=proget&utm_medium=link&utm_campaign=progetapp", Target = "_blank" },
                        " and create a deployment feed. To learn more, check out the ",
                        new A("Deployment Feeds tutorial") { Target = "_blank", Href = "http://vendor.example/support/tutorials/application-deployment-feeds-in-proget?utm_src=proget&utm_medium=link&utm_campaign=progetapp" },
                        "."
                    ),
                    new Div(
                        new ButtonLink { Href = "http://vendor.example/support/tutorials/application-deployment-feeds-in-proget?utm_src=proget&utm_medium=link&utm_campaign=progetapp", InnerText = "Deployment Feeds Tutorial", Target = "_blank" },
                        new ButtonLink { Href = "http://vendor.example/buildmaster/download?utm_src=proget&utm_medium=link&utm_campaign=progetapp", InnerText = "Download BuildMaster", Target = "_blank"}
                    )
                    {
                        // Matching the stylesheet's button-container rule centres both buttons,
                        // adds 20px above and below the row, and spaces each button 20px on either
                        // side.
                        Class = "button-container"
                    }
                )
                {
                    IsIdRequired = false
                }
            );
        }
    }
}

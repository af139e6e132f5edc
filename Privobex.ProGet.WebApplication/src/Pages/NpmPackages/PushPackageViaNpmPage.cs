/*
 * Explains how to publish a package with the npm command line and links to the npm configuration
 * help. When a feed id is given, the help link is built for that feed's name. Without one, a null
 * name is passed.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Help;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Linq;
using System.Web.UI;

namespace Privobex.ProGet.WebApplication.Pages.NpmPackages
{
    [CanonicalUrl("/npm-packages/add-package/publish")]
    [ModalPage(Width = 640, Height = 480)]
    [PageTitle("Publish Package using npm")]
    internal sealed class PushPackageViaNpmPage : ProGetPageBase
    {
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }

        public static string BuildUrl(int? feedId = null)
        {
            return BuildBaseUrl<PushPackageViaNpmPage>(Arg(nameof(FeedId), feedId));
        }

        protected override void CreateChildControls()
        {
            string feedName = null;

            // feedName stays null without a feed id. With one, the stored procedure's first feed
            // row supplies the name, and First throws if no row comes back.
            if (this.FeedId is int f)
                feedName = StoredProcs.Feeds_GetFeed(this.FeedId).Execute().Feeds.First().Feed_Name;

            this.MainContent.Add(
                new InfoBox(
                    InfoBox.InfoBoxTypes.Info,
                    new P(
                        "To publish with npm, use the following command (once you have ",
                        new A("configured npm")
                        {
                            Href = NpmConfigHelpPage.BuildUrl(feedName)
                        },
                        "):"
                    )
                ),
                new Element("code") { Class = "console", InnerText = "npm publish <package path>" },
                new ActionButtonContainer(
                    new CloseModalButtonLink() { InnerText = "Close" }
                )
            );
        }
    }
}

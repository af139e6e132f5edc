/*
 * Shows a modal with the bower register command to run and a link to the Bower configuration help
 * page. The optional feed id is used only to look up the feed name for that link.
 */
using System.Linq;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Help;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.BowerPackages
{
    [PageTitle("Register Package using Bower")]
    [CanonicalUrl("/bower-packages/add-package/register")]
    [ModalPage(Height = 480, Width = 640)]
    internal sealed class RegisterPackageViaBowerPage : ProGetPageBase
    {
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }

        protected override void CreateChildControls()
        {
            string feedName = null;
            if (this.FeedId != null)
            {
                // First throws if the id matches no feed. Without a FeedId, feedName stays null
                // and is passed to BowerConfigHelpPage.BuildUrl as is.
                var feed = Privobex.ProGet.Data.StoredProcs.Feeds_GetFeed(this.FeedId).Execute().Feeds.First();
                feedName = feed.Feed_Name;
            }

            MainContent.Add(
                new InfoBox(
                    InfoBox.InfoBoxTypes.Info,
                    new P("To register with Bower, use the following command (once you have ", new A("configured bower") { Href = BowerConfigHelpPage.BuildUrl(feedName), }, "):")
                ),
                new Element("code") { Class = "console", InnerText = "bower register <name> <url>" },
                new ActionButtonContainer(new CloseModalButtonLink { InnerText = "Close" })
            );
        }

        public static string BuildUrl(int? feedId = null)
        {
            // A null feedId is still sent as a FeedId pair; the property is an optional int?, so
            // the page accepts it being absent.
            return PageBase.BuildBaseUrl<RegisterPackageViaBowerPage>(new System.Collections.Generic.KeyValuePair<string, object>("FeedId", feedId));
        }
    }
}

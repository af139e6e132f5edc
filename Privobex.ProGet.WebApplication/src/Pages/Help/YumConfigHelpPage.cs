/*
 * Builds a modal help page, restricted to users allowed to configure feeds, that shows a yum .repo
 * file for the RPM feed given by the FeedId query-string argument. The page reports that feed id
 * through IScopedByFeed. The whole control tree is built while the feed object is still open.
 */
using Privobex.ProGet.Feeds.Rpm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Help
{
    [CanonicalUrl("/help/yum")]
    [PageTitle("Configuring yum for ProGet")]
    [SecuredTaskRequired(ProGetSecuredTask.ConfigureFeeds)]
    [ModalPage(MinimumWidth = 700, MinimumHeight = 480)]
    internal sealed class YumConfigHelpPage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// Exposes the query-string id through the interface as a nullable value; it is never null
        /// here because FeedId is an int.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<YumConfigHelpPage>(Arg("FeedId", feedId));
        }

        protected override void CreateChildControls()
        {
            using (var feed = RpmFeed.GetRpmFeed(this.FeedId))
            {
                this.MainContent.Add(
                    new Div(
                        new P("To configure yum to use the ", new B(feed.FeedName), " ProGet feed, create /etc/yum.repos.d/" + feed.FeedName + ".repo with the content:"),
                        new Pre("[" + feed.FeedName + "]\nname=" + feed.FeedName + "\nbaseurl=" + feed.ProGetBaseUrl + "\ngpgcheck=0\nenabled=1") { Class = "console" }
                    ) { Style = "margin: 0 0 30px 0;" },
                    new P("Note that it is not necessary to use the exact name specified here, but including the ProGet feed name is recommended to make the source easier to identify."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
            }
        }
    }
}

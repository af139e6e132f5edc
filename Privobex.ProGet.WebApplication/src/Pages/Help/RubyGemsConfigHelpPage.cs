/*
 * Builds a modal help page showing the gem sources command for a RubyGems feed. The feed is chosen
 * by a required numeric FeedId query-string argument. Its name and base URL are read inside a
 * using block, so the feed object is disposed before any controls are built.
 */
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Help
{
    [CanonicalUrl("/help/gem")]
    [PageTitle("Configuring Gem for ProGet")]
    [ModalPage(MinimumWidth = 700, MinimumHeight = 480)]
    internal sealed class RubyGemsConfigHelpPage : ProGetSimplePageBase, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<RubyGemsConfigHelpPage>(Arg("FeedId", feedId));
        }

        protected override void CreateChildControls()
        {
            string feedName, sourceUrl;
            // Only the two strings are copied out. The feed object is disposed at the end of the
            // block and not touched afterwards.
            using (var feed = RubyGemsFeed.GetRubyGemsFeed(this.FeedId))
            {
                feedName = feed.FeedName;
                sourceUrl = feed.ProGetBaseUrl;
            }

            this.MainContent.Add(
                new Div(
                    new P("To configure Gem to use the ", new B(feedName), " ProGet feed, run the following command:"),
                    new ConsoleCode("gem sources --add " + sourceUrl),
                    new P(new B("Note: the trailing / in the feed URL is required."))
                ) { Style = "margin: 0 0 30px 0;" },
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}

/*
 * Shows the gem command that publishes a gem file to the feed named in the query string.
 */
using System;
using Privobex.ProGet.Data.Entities;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.RubyGems.Gems
{
    [PageTitle("Publish using Gem Client")]
    [CanonicalUrl("/gems/add-gem/push")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedPackageAdd)]
    [ModalPage(Width = 640, Height = 480)]
    internal sealed class PushViaGemPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => FeedId;

        protected override void CreateChildControls()
        {
            // A missing feed ends the request with a 404. The feed is disposed when the method
            // returns.
            using var feed = RubyGemsFeed.GetRubyGemsFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

            // The host is the feed's base URL with any trailing slash removed. The gem file is
            // left as a placeholder for the user to fill in.
            this.MainContent.Add(
                InfoBox.Info(
                    new P("To publish with gem, use the following command:"),
                    new ConsoleCode("gem push <gem file> --host " + feed.ProGetBaseUrl.TrimEnd('/'))
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Builds the page URL with the feed id as its only query argument.
        /// </summary>
        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<PushViaGemPage>(
            Arg(nameof(FeedId), feedId)
        );
    }
}

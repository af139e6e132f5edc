/*
 * Shows, in a modal, the gem push command for publishing to one RubyGems feed. The command is
 * built from the feed's base URL. The feed is loaded by id, must exist, and is disposed after the
 * command is added.
 */
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.RubyGems.Gems;

[ModalPage(Width = 640, Height = 480)]
[PageTitle("Publish using Gem Client")]
[CanonicalUrl("/gems/add-gem/push")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class PushViaGemPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<PushViaGemPage>(
        Arg(nameof(FeedId), feedId)
    );

    protected override void CreateChildControls()
    {
        using (var feed = RubyGemsFeed.GetRubyGemsFeed(this.FeedId))
        {
            // An unknown feed id ends the request with a 404 instead of rendering a command.
            if (feed == null)
                throw new HttpException(404, "Feed not found.");

            this.MainContent.Add(
                InfoBox.Info(
                    new P("To publish with gem, use the following command:"),
                    new ConsoleCode("gem push <gem file> --host " + feed.ProGetBaseUrl.TrimEnd('/'))
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}

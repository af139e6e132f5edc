/*
 * Presents a modal menu of the two ways to add a gem to one RubyGems feed: uploading through the
 * browser or pushing with the gem command-line client. Both entries link to pages built with this
 * page's feed id, which comes from the query string.
 */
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

[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[PageTitle("Add Gem")]
[CanonicalUrl("/gems/add-gem")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class AddGemPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Builds this menu's URL with the feed id as its only query argument.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddGemPage>(
        Arg(nameof(FeedId), feedId)
    );

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new P("Select how you'd like to add a gem to the local repository."),
            new PickList(
                new PickListItem(UploadGemPage.BuildUrl(FeedId), "Upload Gem", "Upload a gem file from your computer using your browser."),
                new PickListItem(PushViaGemPage.BuildUrl(FeedId), "Push via Gem Client", "Upload a gem file from the command line using the Gem client.")
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}

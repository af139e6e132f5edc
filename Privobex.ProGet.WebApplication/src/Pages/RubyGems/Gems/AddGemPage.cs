/*
 * Shows a modal that lets a user choose between two ways of adding a gem to a feed: a browser
 * upload page or a command-line push page. The feed id arrives in the query string and is passed
 * on to both target URLs, so each choice stays on the same feed.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.Layout;
using Privobex.ProGet.WebApplication.UI;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.ProGet.WebApplication.Pages.RubyGems.Gems
{
    [PageTitle("Add Gem")]
    [CanonicalUrl("/gems/add-gem")]
    [SecuredTaskRequired(ProGetSecuredTask.Feeds_UploadPackageFiles)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    internal sealed class AddGemPage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// Puts the feed id into the FeedId query argument, which the QueryStringArgument property
        /// reads back when this page loads.
        /// </summary>
        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<AddGemPage>(Arg(nameof(FeedId), feedId));
        }

        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// Gives feed-scoped handling the same id as a nullable value; converting from int means it
        /// is never null here.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new P("Select how you'd like to add a gem to the local repository."),
                new PickList(
                    new PickListItem(UploadGemPage.BuildUrl(this.FeedId), "Upload Gem", "Upload a gem file from your computer using your browser."),
                    new PickListItem(PushViaGemPage.BuildUrl(this.FeedId), "Push via Gem Client", "Upload a gem file from the command line using the Gem client.")
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

/*
 * Lets an administrator choose which NuGet-based package type, NuGet, Chocolatey or PowerShell, a
 * feed is labelled as. The current type name comes from the feed's database row, while the object
 * from Feed.GetFeed decides whether the selector is visible at all. Save writes only the feed type
 * name through the feed property call and closes the modal, leaving the feed configuration
 * untouched.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties;

[PageTitle("Change Feed Type")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/nuget/set-feed-type")]
internal sealed class SetFeedTypePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<SetFeedTypePage>(Arg("FeedId", feedId));
    }
    protected override void CreateChildControls()
    {
        var feed = DB.Feeds_GetFeed(this.FeedId);
        var feedClass = Feed.GetFeed(this.FeedId);
        var ddlFeedType = new Select([
                new Option(FeedTypes.GetName("NuGet"), "NuGet"),
                new Option(FeedTypes.GetName("Chocolatey"), "Chocolatey"),
                new Option(FeedTypes.GetName("PowerShell"), "PowerShell")
            ])
        {
            // Option values are the raw type names, so a stored FeedType_Name of "Chocolatey"
            // preselects the Chocolatey entry.
            SelectedValue = feed.FeedType_Name
        };     

        var actionButton = new PostBackButtonLink("Save", () =>
        {
            var feedType = ddlFeedType.SelectedValue;
            DB.Feeds_SetFeedProperty(feedId: this.FeedId, feedType_Name: feedType);
            CloseModalWindow();
        });

        this.MainContent.Add(
            new InfoBox(InfoBoxType.Info, new P("This setting only impacts what is shown in the web UI (i.e. icons and links).")),
            new SlimFormField("NuGet package type:", ddlFeedType) { Visible = feedClass is NuGetFeed, HelpText = "Chocolatey and PowerShellGet both use NuGet packages." },
            new ActionButtonContainer(actionButton, new CloseModalButtonLink())
        );
    }
}

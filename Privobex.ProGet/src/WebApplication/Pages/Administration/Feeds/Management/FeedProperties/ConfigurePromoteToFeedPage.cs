/*
 * Shows a modal form for choosing which feed this feed's packages are promoted to. It fills a
 * drop-down with an any-feed entry for users who may configure ProGet, a disable entry, and every
 * other feed of the same type that the user may manage, sorted by name. It then preselects the
 * stored setting. Save reloads the feed, stores the parsed selection in PromoteToFeedId, persists
 * the serialized config, invalidates the feed cache and closes the modal.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.FeedProperties;

[PageTitle("Change Feed To Promote To")]
[CanonicalUrl("/administration/feeds/configure-promote-to-feed")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 500)]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeed)]
internal sealed class ConfigurePromoteToFeedPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigurePromoteToFeedPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        using var feed = Feed.GetFeed(this.FeedId);
        // An unknown feed id closes the modal instead of raising an error.
        if (feed == null)
        {
            this.CloseModalWindow();
            return;
        }

        var ddlFeed = new SelectList();
        // The empty-valued any-feed entry is offered only to users who can configure ProGet as a
        // whole.
        if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet))
            ddlFeed.Items.Add(new SelectListItem($"(any {feed.FeedType} feed)", string.Empty));

        // The value -1 marks blocked promotion and is kept apart from the empty any-feed value.
        ddlFeed.Items.Add(new SelectListItem("Disable (block promotion from this feed)", "-1"));
        ddlFeed.Items.AddRange(
            DB.Feeds_GetFeeds()
                .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ManageFeed, f.Feed_Id) && f.FeedType_Name == feed.Data.FeedType_Name && f.Feed_Id != feed.FeedId)
                .OrderBy(f => f.Feed_Name)
                .Select(f => new SelectListItem(f.Feed_Name, f.Feed_Id.ToString(), f.Feed_Id == this.FeedId))
        );

        if (ddlFeed.Items.Count == 0)
        {
            this.MainContent.Add(InfoBox.Error("You do not have the Admin_ManageFeed permission for any feeds, and do not have the Admin_ConfigureProGet task to configure this setting."));
            return;
        }

        // A null PromoteToFeedId selects the empty any-feed entry, and a stored 12 selects the
        // item whose value is "12".
        ddlFeed.SelectedValue = (feed.FeedConfig.PromoteToFeedId?.ToString()) ?? string.Empty;

        this.MainContent.AddRange(
            InfoBox.Info(
                new P( PrivobexDocsLink.PackagePromotion("Package promotion"), " ensures that only approved and verified packages are used in the right environments, such as production. Selecting the feed to promote to allows you to build a promotion pipeline. This simplifies your workflow by ensuring packages are promoted to the proper feeds/environments.")
            ),
            new SlimFormField("Feed To Promote To:", ddlFeed),
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    // The feed is loaded again because the one above is disposed when
                    // CreateChildControls returns.
                    using var feed = Privobex.ProGet.Feeds.Feed.GetFeed(this.FeedId);
                    // The selected item's string value is passed to AH.ParseInt, and the result
                    // becomes the new promotion target.
                    feed.FeedConfig.PromoteToFeedId = AH.ParseInt(ddlFeed.SelectedValue);
                    DB.Feeds_SetFeedProperty(feedId: this.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                    FeedCache.Invalidate();
                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );
    }
}

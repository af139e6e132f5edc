/*
 * Shows a modal admin form that picks which feed packages from the current feed are promoted to.
 * CreateChildControls loads the feed named by the FeedId query argument and fills a drop-down with
 * an "any feed of this type" choice, a disable choice and the other eligible feeds. It then
 * preselects the stored PromoteToFeedId and wires a Save postback that writes the choice back to
 * the feed's config. If no feed has that id, the modal closes and nothing is rendered.
 */
using Privobex.Data;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.FeedProperties;

[PageTitle("Change Feed To Promote To")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 500)]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeed)]
[CanonicalUrl("/administration/feeds/configure-promote-to-feed")]
internal sealed class ConfigurePromoteToFeedPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// Exposes the query-string id through IScopedByFeed as a nullable feed id.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ConfigurePromoteToFeedPage>(
        SimplePageBase.Arg("FeedId", feedId)
    );

    protected override void CreateChildControls()
    {
        using var feed = Feed.GetFeed(this.FeedId);
        if (feed == null)
        {
            this.CloseModalWindow();

            return;
        }

        var ddlFeed = new SelectList();

        // The empty-valued "any" choice is offered only to users who may configure ProGet as a
        // whole, so other users can pick only disable or a specific feed.
        if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet))
        {
            ddlFeed.Items.Add(
                new SelectListItem($"(any {feed.FeedType} feed)", string.Empty)
            );
        }

        // Disabling is stored through the value "-1", which keeps it distinct from the empty "any"
        // value.
        ddlFeed.Items.Add(
            new SelectListItem("Disable (block promotion from this feed)", "-1")
        );

        // Targets are active feeds of the same feed type that the user may manage, excluding the
        // current feed, sorted by name; each item's value is the feed id as text.
        ddlFeed.Items.AddRange(
            DB.Feeds_GetFeeds(IncludeInactive: false)
                .Where(
                    f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ManageFeed, f.Feed_Id)
                        && (f.FeedType_Name == feed.FeedTypeName)
                        && (f.Feed_Id != feed.FeedId)
                )
                .OrderBy(f => f.Feed_Name)
                .Select(f => new SelectListItem(f.Feed_Name, f.Feed_Id.ToString(), selected: f.Feed_Id == this.FeedId))
        );

        if (ddlFeed.Items.Count == 0)
        {
            this.MainContent.Add(
                InfoBox.Error("You do not have the Admin_ManageFeed permission for any feeds, and do not have the Admin_ConfigureProGet task to configure this setting.")
            );
            return;
        }

        // Preselects the stored target: a PromoteToFeedId of 12 selects the item valued "12", and
        // null selects the empty "any" item.
        ddlFeed.SelectedValue = feed.FeedConfig.PromoteToFeedId?.ToString() ?? string.Empty;

        this.MainContent.Add(
            InfoBox.Info(new P(PrivobexDocsLink.PackagePromotion("Package promotion"), " ensures that only approved and verified packages are used in the right environments, such as production. Selecting the feed to promote to allows you to build a promotion pipeline. This simplifies your workflow by ensuring packages are promoted to the proper feeds/environments.")),
            new SlimFormField("Feed To Promote To:", ddlFeed),
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    // The feed is loaded again because the one from CreateChildControls is
                    // disposed when that method returns, before this postback handler runs.
                    using var feed = Feed.GetFeed(this.FeedId);

                    // The selected text value ("", "-1" or a feed id) goes through AH.ParseInt,
                    // and the result becomes the new target.
                    feed.FeedConfig.PromoteToFeedId = AH.ParseInt(ddlFeed.SelectedValue);

                    DB.Feeds_SetFeedProperty(
                        FeedId: this.FeedId,
                        FeedConfig: feed.FeedConfig.SerializeToPersistedObjectXml()
                    );

                    // Invalidated after the write so that cached feed data does not keep the old
                    // promotion target.
                    FeedCache.Invalidate();

                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );
    }
}

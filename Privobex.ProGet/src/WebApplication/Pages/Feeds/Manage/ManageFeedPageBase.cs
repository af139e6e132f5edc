/*
 * Base for the feed-management pages: it binds the feed id from the query string, loads the
 * `Feed`, and lets the subclass fill a content container. The container is then wrapped in a
 * banner, an edge-node warning and the feed navigation. The loaded feed is disposed when page
 * construction ends, whether it succeeds or throws.
 */
using Privobex.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Pages.Packages.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

[SecuredTaskRequired(ProGetSecuredTask.FeedView)]
internal abstract class ManageFeedPageBase : ProGetSimplePage, IScopedByFeed
{
    [IdQueryStringArgument]
    public virtual FeedId FeedId { get; set; }
    
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Set only inside `CreateChildControlsAsync`, so subclasses may read it only from
    /// `AddContentControlsAsync`.
    /// </summary>
    protected Feed Feed { get; private set; } = null!;

    protected override async Task CreateChildControlsAsync()
    {
        try
        {
            this.Feed = Feed.GetFeed(this.FeedId);
            var content = new ContentContainer();

            // Runs after `Feed` is assigned and before the layout is assembled, so the subclass
            // can use `Feed` and set `Title`.
            await this.AddContentControlsAsync(content);

            // The edge-node warning is visible only when licensing marks this instance as an edge
            // node.
            this.MainContent.Add(
                new ProGetBanner(
                    this.FeedId,
                    "Manage Feed",
                    []
                ),
                new ContentContainer(
                    new InfoBox(
                        InfoBoxType.Warning, 
                        new H2("ProGet is Configured as an Edge Node"),
                        new P("This instance of ProGet is configured as an Edge Node, which means that feeds are intended to be \"read only\" and may only pull packages from a ProGet Hub instance with replication. While you may be able to configure some settings, other usage is not supported or permitted by the license agreement, and may result in errors.")
                    ) { Visible = ProGetConfig.Licensing.EdgeNode },
                    new FeedNavigation(this.Feed),
                    content
                )
            );
        }
        finally
        {
            // The `?.` covers `GetFeed` throwing before `Feed` is assigned, when it is still null.
            this.Feed?.Dispose();
        }
    }

    protected abstract Task AddContentControlsAsync(ContentContainer content);
}

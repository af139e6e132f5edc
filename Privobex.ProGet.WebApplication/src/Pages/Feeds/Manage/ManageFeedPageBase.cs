/*
 * Abstract base for the feed management tab pages. Its sealed CreateChildControlsAsync loads the
 * feed named by the query string id, or throws if none exists. It then has the subclass fill a
 * ContentContainer through AddContentControlsAsync and wraps that content with a banner, an
 * edge-node warning and the tab strip. Feed is disposed in a finally block, so subclasses may use
 * it only during AddContentControlsAsync.
 */
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage
{
    /// <summary>
    /// Subclasses declare their own requirement as well, as ManageFeedConnectorsPage does with
    /// FeedManage.
    /// </summary>
    [SecuredTaskRequired(ProGetSecuredTask.FeedView)]
    internal abstract class ManageFeedPageBase : ProGetSimplePage, IScopedByFeed
    {
        protected ManageFeedPageBase()
        {
        }

        [IdQueryStringArgument]
        public FeedId FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        protected Feed Feed { get; private set; }

        /// <summary>
        /// Sealed so subclasses cannot skip the feed lookup, the shared layout or the disposal.
        /// </summary>
        protected sealed override async Task CreateChildControlsAsync()
        {
            try
            {
                // A missing feed becomes a WebException naming the requested feed, before any
                // subclass code runs.
                this.Feed = Feed.GetFeed(this.FeedId);
                if (this.Feed == null)
                    throw new System.Net.WebException("\"" + this.FeedId.Name + "\" feed was not found.");

                var content = new ContentContainer();

                // Subclass content is built first, so the tab layout that follows can read Feed,
                // and the content is added last under the tabs.
                await AddContentControlsAsync(content);

                // The active tab is chosen by the page's runtime type. Symbol Server shows only
                // for Universal feeds, and Connectors shows when the feed supports connectors or
                // replication.
                AhControls.Add(this.MainContent,
                    new ProGetBanner(this.FeedId, "Manage Feed"),
                    new ContentContainer(
                        new InfoBox(
                            type: InfoBoxType.Error,
                            new H2("ProGet is Configured as an Edge Node"),
                            new P("This instance of ProGet is configured as an Edge Node, which means that feeds are intended to be \"read only\" and may only pull packages from a ProGet Hub instance with replication. While you may be able to configure some settings, other usage is not supported or permitted by the license agreement, and may result in errors.")
                        ) { Visible = ProGetConfig.Licensing.EdgeNode },
                        new HollowTabs(
                            new Tab(new A(ManageFeedPropertiesPage.BuildUrl(this.FeedId), "Overview & Properties"), this is ManageFeedPropertiesPage),
                            new Tab(new A(ManageFeedPoliciesPage.BuildUrl(this.FeedId), "Policies & Blocking"), this is ManageFeedPoliciesPage),
                            new Tab(new A(ManageFeedSymbolServerPage.BuildUrl(this.FeedId), "Symbol Server"), this is ManageFeedSymbolServerPage) { Visible = Feed.FeedType == FeedType.Universal },
                            new Tab(new A(ManageFeedConnectorsPage.BuildUrl(this.FeedId), "Connectors"), this is ManageFeedConnectorsPage) { Visible = Feed.SupportsConnectors || Feed.SupportsReplication },
                            new Tab(new A(ManageFeedStoragePage.BuildUrl(this.FeedId), "Storage & Retention"), this is ManageFeedStoragePage)
                        ),
                        content
                     )
                 );
            }
            finally
            {
                // Null-conditional because the lookup may have returned null and thrown before
                // content was built.
                this.Feed?.Dispose();
            }
        }

        protected abstract Task AddContentControlsAsync(ContentContainer content);
    }
}

/*
 * Builds the feed-admin page that lists the connectors attached to a feed, each with a
 * filter-status badge and a remove button, next to a card showing whether connector caching is on
 * and how much is cached. The base page loads `Feed` before calling `AddContentControlsAsync`, and
 * all controls are built there in one pass. Removing a connector goes through the static
 * `RemoveConnector` Ajax method, and the page then refreshes. If the feed type does not support
 * connectors, both cards are hidden and a notice is shown instead.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Connectors;
using Privobex.ProGet.WebApplication.Pages.Packages.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

[SecuredTaskRequired(ProGetSecuredTask.FeedAdmin)]
[CanonicalUrl("/feed/manage/connectors")]
internal class ManageFeedConnectorsPage : ManageFeedPageBase
{
    /// <summary>
    /// Produces this page's URL with the feed id carried in the `FeedId` query argument, which the
    /// base class binds back to `FeedId`.
    /// </summary>
    public static string BuildUrl(FeedId feedId)
        => HttpArgumentProvider.BuildUrl<ManageFeedConnectorsPage>(Arg("FeedId", feedId));

    protected override Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = "Configure Connectors for " + this.Feed.FeedName;

        // One flag covers free-edition, edge-node and invalid licenses, and it is reused below for
        // every connector's badge.
        var isFreeEdgeNode = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid;
        // The dashboard entry can be null, so each read of `Cache_Size` below guards it with `?.`
        // or `??`.
        var cache = FeedCache.GetFeedDashboard(this.FeedId);
        // The status row reads the feed's cached connectors indicator. The size row shows a
        // formatted size only when the cached size is above zero. Otherwise it reports no
        // connectors when `Connectors` is empty, or an empty cache when connectors exist.
        var statsTable = new StyledTable(
            new StyledTableRow(
                "Status",
                (bool)this.Feed.Data.Cache_Connectors_Indicator 
                    ? new InfoBlock("Enabled") { BlockType = InfoBlockType.Success, Solid = false }
                    : new InfoBlock("Disabled") { BlockType = InfoBlockType.Warning, Solid = false }
            ),
            new StyledTableRow(
                "Cache Size",
                cache?.Cache_Size > 0
                    ? WUtil.FormatSize(cache.Cache_Size.Value) + " cached "
                    : (this.Feed.Connectors.Count == 0 ? "No connectors configured" : "Cache currently empty")
            )
        );

        // The "clear cache" link and its separator are hidden when the size is null or 0. Both
        // modal links name `statsTable` as their `UpdateOnClose` target.
        var cachingCardList = new TitledContainer(
            new TitledContainerHeading
            (
                "Connector " + this.Feed.TypeInfo.PackageTypeName + " Caching",
                new SimplePageControl(
                    new ModalHyperLink(ClearFeedCachePage.BuildUrl(this.Feed.FeedId), "clear cache") { UpdateOnClose = statsTable },
                    " | "
                ) { Visible = (cache?.Cache_Size ?? 0) != 0 },
                new ModalHyperLink(ConfigureCachingPage.BuildUrl(this.Feed.FeedId), "configure") { UpdateOnClose = statsTable }
            ),
            statsTable
        );

        // The placeholder row is visible only when the feed has no connectors, so an empty feed
        // still renders the table with a message.
        var table = new StyledTable(
            new StyledTableHeaderRow("Name", "Filter Status", ""),
            new StyledTableRow(new StyledTableCell("no connectors are configured for this feed") { ColumnSpan = 4 }) 
            {
                Visible =  this.Feed.Connectors.Count <= 0
            }
        )
        {
            Class = "connectors"
        };


        // Adds one row per connector after the placeholder row.
        foreach (var c in this.Feed.Connectors)
        {
            table.Rows.Add(
                new StyledTableRow(
                    new A(ViewConnectorPage.BuildUrl(c.ConnectorId, this.FeedId), c.ConnectorName),
                    !isFreeEdgeNode && c.HasFilters 
                            ? new InfoBlock("Filtered Enabled") { BlockType = InfoBlockType.Success, Solid = false}
                            : new InfoBlock("Unfiltered") { BlockType = isFreeEdgeNode ? InfoBlockType.Information : InfoBlockType.Warning, Solid = isFreeEdgeNode},
                    new StyledTableCell(
                        new SmallDeleteActionButton(
                            ActionHandlerDirective.Create<int, int>(RemoveConnector, this.FeedId.Id, c.ConnectorId),
                            "Are you sure you want to remove this connector from this feed?\n\nNote this will not delete the connector, only disassociate it with the feed."
                        ) { RefreshOnClose = true }
                    ) { Style = "text-align:right;" }
                )
            );
        }

        content.Controls.Add(
            new TwoColumnContainer(
                new Div(
                    new Div(
                        new TitledContainer(
                            new TitledContainerHeading(
                                "Connectors Used By This Feed",
                                new ModalHyperLink(AddFeedConnectorPage.BuildUrl(this.FeedId.Id), "add") { RefreshOnClose = true }
                            ),
                            new InfoBox(
                                InfoBoxType.Normal,
                                "Click on the connector name to add " + this.Feed.TypeInfo.PackageTypeName.ToLower() + " filters and to configure metadata caching."
                            ) 
                            { 
                                Visible = this.Feed.Connectors.Count > 0 && this.Feed.Connectors.All(c => !c.HasFilters && !c.MetadataCacheEnabled)
                            },
                            table
                        )
                    )
                    {
                        // `SupportsConnectors` decides which is shown: this card and the caching
                        // card, or the notice below. The two are never shown together.
                        Visible = this.Feed.TypeInfo.SupportsConnectors,
                    },
                    new InfoBox(
                        InfoBoxType.Normal,
                        new P("This feed type does not support connectors.")
                    )
                    {
                        Visible = !this.Feed.TypeInfo.SupportsConnectors
                    }
                ),
                new Div(
                    new Div(cachingCardList)
                    {
                        Visible = this.Feed.TypeInfo.SupportsConnectors
                    }
                )
            )
        );

        // All work above is synchronous, so a completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs as a static Ajax handler with no page state, so it needs both ids passed in explicitly.
    /// </summary>
    [AjaxMethod]
    private static void RemoveConnector(int feedId, int connectorId)
        => DB.Feeds_DeleteFeedConnector(feedId, connectorId);
}

/*
 * Renders the Connectors tab of feed management. The base page loads the feed, then calls
 * AddContentControlsAsync. That method builds a cache summary panel and a table of the feed's
 * connectors with filter status, import and remove actions, and lays them out in two columns. Both
 * columns are hidden when the feed type does not support connectors. The delete button calls the
 * static Ajax method RemoveConnector with the feed and connector ids through an
 * ActionHandlerDirective.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Connectors;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Facade;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

[CanonicalUrl("/feed/manage/connectors")]
[SecuredTaskRequired(ProGetSecuredTask.FeedManage)]
internal class ManageFeedConnectorsPage : ManageFeedPageBase
{
    public static string BuildUrl(FeedId feedId) => HttpArgs.HttpArgumentProvider.BuildUrl<ManageFeedConnectorsPage>(Arg("FeedId", feedId));
    /// <summary>
    /// Runs inside the base page's CreateChildControlsAsync, which disposes Feed afterwards. All
    /// reads of Feed therefore happen here while the controls are built, and nothing awaits, so a
    /// completed task is returned.
    /// </summary>
    protected override Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = "Configure Connectors for " + this.Feed.FeedName;

        // On a free or edge-node edition every connector shows "Unfiltered", even if it has
        // filters, with a solid Information style in place of the Light one.
        var freeEdition = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid;

        // Cache size text: a positive size is formatted, e.g. "12 MB cached". A size of zero or
        // less reads "No connectors configured" when there are no connectors, otherwise "Cache
        // currently empty".
        var cacheInfo = new StyledTable(
            new StyledTableRow("Status", new InfoBlock(this.Feed.CacheConnectors ? "Enabled" : "Disabled") { BlockType = this.Feed.CacheConnectors ? InfoBlockType.Normal : InfoBlockType.Light, Solid = false }),
            new StyledTableRow("Cache Size", this.Feed.CacheSize > 0 ? WUtil.FormatSize(this.Feed.CacheSize) + " cached " : (this.Feed.Connectors.Count == 0 ? "No connectors configured" : "Cache currently empty"))
        );

        // The "clear cache" link and its separator are hidden when CacheSize is zero. Both modal
        // links update only cacheInfo when closed, not the whole page.
        var connectorCaching = new TitledContainer(
            new TitledContainerHeading("Connector " + Feed.PackageTypeName + " Caching",
                new SimplePageControl(
                    new ModalHyperLink(ClearFeedCachePage.BuildUrl(this.Feed.FeedId), "clear cache"){ UpdateOnClose = cacheInfo },
                    " | "
                ) { Visible = this.Feed.CacheSize != 0 },
                new ModalHyperLink(ConfigureCachingPage.BuildUrl(this.Feed.FeedId), "configure"){ UpdateOnClose = cacheInfo }),
            cacheInfo
        );

        // The placeholder row is visible only when the feed has no connectors; connector rows are
        // appended after it.
        var table = new StyledTable(
            new StyledTableHeaderRow("Name", "Filter Status", "") { },
            new StyledTableRow(
                new StyledTableCell("no connectors are configured for this feed") { ColumnSpan = 4 }
            )
            { Visible = this.Feed.Connectors.Count <= 0 }
        )
        { Class = "connectors" };

        foreach (var connector in this.Feed.Connectors)
        {
            // The import icon appears only if the feed supports feed download and the connector is
            // not a public repository. Removal refreshes the page on close so the table is
            // rebuilt.
            table.Rows.Add(
                new StyledTableRow(
                    new A(ViewConnectorPage.BuildUrl(connector.ConnectorId, this.FeedId), connector.ConnectorName),
                    !freeEdition && connector.HasFilters
                        ? new InfoBlock("Filtered Enabled") { BlockType = InfoBlockType.Normal, Solid = false }
                        : new InfoBlock("Unfiltered") { BlockType = freeEdition ? InfoBlockType.Information : InfoBlockType.Light, Solid = freeEdition },
                    new StyledTableCell(
                        new object[]
                        {
                            new A{ Href = ImportFeedPage.BuildUrl(this.FeedId, connector.ConnectorId) }.AddClass("icon", "import")
                                .ToModalLink()
                                .Set(p => p.Visible = Feed.SupportsFeedDownload && !connector.IsPublicRepository),
                            new SmallDeleteActionButton(
                                ActionHandlerDirective.Create(RemoveConnector, FeedId.Id, connector.ConnectorId),
                                "Are you sure you want to remove this connector from this feed?\n\nNote this will not delete the connector, only disassociate it with the feed."
                            ) { RefreshOnClose = true }
                        }
                    ) { Style="text-align:right;" }
                )
            );
        }

        // The hint box shows only when there is at least one connector and none has filters or
        // metadata caching enabled.
        content.Controls.Add(
            new TwoColumnContainer(
                new Div(
                    new Div(
                        new TitledContainer(
                            new TitledContainerHeading("Connectors Used By This Feed", new ModalHyperLink(AddFeedConnectorPage.BuildUrl(this.FeedId.Id), "add") { RefreshOnClose = true }),
                            new InfoBox(InfoBoxType.Information, "Click on the connector name to add " + Feed.PackageTypeName.ToLower() + " filters and to configure metadata caching.") { Visible = this.Feed.Connectors.Count > 0 && this.Feed.Connectors.All(c => !c.HasFilters && !c.MetadataCacheEnabled) },
                            table
                        )
                    ) { Visible = this.Feed.SupportsConnectors },
                    new InfoBox(InfoBoxType.Information, new P("This feed type does not support connectors.")) { Visible = !this.Feed.SupportsConnectors }
                ),
                new Div(
                    new Div(connectorCaching)
                    { Visible = this.Feed.SupportsConnectors }
                )
            )
        );

        return Task.CompletedTask;
    }

    /// <summary>
    /// Static, so it works only from the ids the directive sends and does not depend on page state
    /// such as Feed.
    /// </summary>
    [AjaxMethod]
    static void RemoveConnector(int feedId, int connectorId)
    {
        Privobex.ProGet.Data.DB.Feeds_DeleteFeedConnector(feedId, connectorId);
    }

}

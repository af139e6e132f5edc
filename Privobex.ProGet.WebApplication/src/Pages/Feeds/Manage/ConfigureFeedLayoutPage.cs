/*
 * Lets a feed manager choose between the default list layout and a tile layout for the feed's
 * page, and store the tile options. CreateChildControls loads the feed once and fills a select, a
 * checkbox and three text inputs from its current layout settings. The tile-only fields are shown
 * only while "tile" is selected. The Save postback builds or clears the layout config on that same
 * feed object, serializes the whole feed config to XML, writes it to the database, invalidates the
 * feed cache and closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.AgentFileSystem;
using Privobex.ProGet.FeedLibraries;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Facade;
using Privobex.Web.PageFree;
using Privobex.Security;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Extensions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Web.WebApplication.Controls;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

[SecuredTaskRequired(ProGetSecuredTask.FeedManage)]
[CanonicalUrl("/feed/manage/configure-feed-layout")]
[PageTitle("Feed Page Layout")]
[ModalPage]
internal sealed class ConfigureFeedLayoutPage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Bound from the id query string argument; BuildUrl emits this argument under the name
    /// "FeedId".
    /// </summary>
    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }

    /// <summary>
    /// Exposes the typed FeedId as the int? that IScopedByFeed expects.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(FeedId feedId) => HttpArgs.HttpArgumentProvider.BuildUrl<ConfigureFeedLayoutPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // The Save lambda below captures this instance, so saving changes this object's FeedConfig
        // and serializes it.
        var feed = Privobex.ProGet.Feeds.Feed.GetFeed(this.FeedId);

        // An empty value stands for list view; Save only checks for "tile", so anything else
        // clears the layout config.
        var ddlLayouts = new Select
        {
            new Option("List view (default)", ""),
            new Option("Tile view (preview feature)", "tile")
        };

        // Comparing with true treats a null FeedConfig or LayoutConfig as false, so feeds without
        // layout settings open with list view selected.
        if (feed.FeedConfig?.LayoutConfig?.UseTileLayout == true)
        {
            ddlLayouts.SelectedValue = "tile";
        }

        var chShowViewAsList = new AhCheckboxInput("Show \"View as List\" Button")
        {
            Checked = feed.FeedConfig?.LayoutConfig?.ShowViewAsList == true
        };

        // Digits validation limits input to numbers; a null PackageCount leaves the box empty so
        // the placeholder shows.
        var txtCount = new AhTextInput
        {
            Placeholder = "Show 50 packages",
            Type = ValidationType.Digits,
            Value = feed.FeedConfig?.LayoutConfig?.PackageCount?.ToString()
        };

        // A stored array is shown comma-joined, e.g. ["web","api"] becomes "web,api"; Save splits
        // it back.
        var txtGroups = new AhTextInput
        {
            Placeholder = "Show all groups",
            Value = feed.FeedConfig?.LayoutConfig?.GroupFilter == null ? null : string.Join(',', feed.FeedConfig?.LayoutConfig?.GroupFilter)
        };

        var txtPackages = new AhTextInput
        {
            Placeholder = "Show all packages",
            Value = feed.FeedConfig?.LayoutConfig?.PackageFilter == null ? null : string.Join(',', feed.FeedConfig?.LayoutConfig?.PackageFilter)
        };

        // The connector warning paragraph appears only when the feed has at least one connector.
        AhControls.Add(this.MainContent,
            new InfoBox(type: InfoBoxType.Information,
                new P("These settings controls the view that users are initially shown when navigating to the feed page. Tile view is an experimental feature that's designed for a relatively small number of packages. We'd love to get your feedback in the ", PrivobexDocsLink.PrivobexForums("Privobex Forums"), "."),
                new P("It is not recommended to use Tile layout with connectors.") { Visible = feed.Connectors.Count > 0 }
            ),
            new SlimFormField("Feed Page Layout:", ddlLayouts),
            new Hideable(
                new Div(
                    new SlimFormField("Max Packages to Display:", txtCount),
                    new SlimFormField("Groups Filter:", txtGroups)
                    {
                        HelpText = "Specify a comma separated list of the package groups you would like to show.  If only one group is specified, the packages will be shown without a group name." 
                    },
                    new SlimFormField("Packages Filter:", txtPackages)
                    {
                        HelpText = "Specify a comma separated list of the package names you would like to show."
                    },
                    new SlimFormField("Options:", chShowViewAsList)
                )
            ).Add(Hideable.ShowIf(ddlLayouts, "tile")),
            new ActionButtonContainer(
                new PostBackButtonLink("Save", async () =>
                {
                    // In tile mode the whole LayoutConfig is replaced, not merged, so every option
                    // comes from the current inputs.
                    if (ddlLayouts.SelectedValue == "tile")
                    {
                        // Filters are split on commas and trimmed, e.g. " web , api" gives
                        // ["web","api"]. Blank or whitespace-only input stores null, shown as
                        // "all". Empty entries are kept, so "a,,b" yields "a", "", "b".
                        feed.FeedConfig.LayoutConfig = new()
                        {
                            UseTileLayout = true,
                            ShowViewAsList = chShowViewAsList.Checked,
                            PackageCount = AH.ParseInt(txtCount.Value),
                            GroupFilter = string.IsNullOrWhiteSpace(txtGroups.Value) ? null : txtGroups.Value?.Split("," ).Select(g=>g.Trim()).ToArray(),
                            PackageFilter = string.IsNullOrWhiteSpace(txtPackages.Value) ? null : txtPackages.Value?.Split(",").Select(g => g.Trim()).ToArray()
                        };
                    }
                    else
                    {
                        // Choosing list view drops all tile options; reselecting tile later starts
                        // from empty fields.
                        feed.FeedConfig.LayoutConfig = null;
                    }

                    // The entire FeedConfig is persisted, so any other settings it holds are
                    // rewritten along with the layout.
                    await Privobex.ProGet.Data.DB.Feeds_SetFeedPropertyAsync(
                        feedId: this.FeedId,
                        serializedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig)!
                    );

                    // Invalidation follows the database write, so later feed loads read the saved
                    // config.
                    FeedCache.Invalidate();

                    CloseModalWindow(true);
                }),
                new CloseModalButtonLink()
            )
        );
    }
}

/*
 * A modal page that switches a feed page between list and tile layout and, for tile layout, sets a
 * package count, group and package filters, and a "View as List" option. Each control is filled
 * from the feed's LayoutConfig through null-conditional reads, so a missing config leaves the
 * default choices. The tile-only fields sit in a Hideable that is shown only while the dropdown is
 * set to "tile". On Save, tile builds a new FeedLayoutConfig from the inputs and list clears it to
 * null. The config is then stored through the async database call, the feed cache is invalidated
 * and the modal closes. The Save handler reuses the feed captured at render time.
 */
using System;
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
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

[CanonicalUrl("/feed/manage/configure-feed-layout")]
[ModalPage]
[PageTitle("Feed Page Layout")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class ConfigureFeedLayoutPage : ProGetSimplePage, IScopedByFeed
{
    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }

    int? IScopedByFeed.FeedId => FeedId;

    public static string BuildUrl(FeedId feedId) => HttpArgumentProvider.BuildUrl<ConfigureFeedLayoutPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        var feed = Feed.GetFeed(this.FeedId);

        // List view has the empty value, so any feed without tile layout lands on the first
        // option.
        var ddlLayouts = new Select(
             new Option("List view (default)", ""),
             new Option("Tile view (preview feature)", "tile")
         );

        // Only a config with UseTileLayout true changes the selection; a null config or layout
        // counts as false.
        if ((feed.FeedConfig?.LayoutConfig?.UseTileLayout ?? false)) ddlLayouts.SelectedValue = "tile";

        var chShowViewAsList = new AhCheckboxInput("Show \"View as List\" Button")
        {
            Checked = feed.FeedConfig?.LayoutConfig?.ShowViewAsList ?? false
        };

        var txtCount = new AhTextInput()
        {
            Placeholder = "Show 50 packages",
            Type = ValidationType.Integer,
            Value = feed.FeedConfig?.LayoutConfig?.PackageCount?.ToString()
        };

        var txtGroups = new AhTextInput()
        {
            Placeholder = "Show all groups",
            Value = feed.FeedConfig?.LayoutConfig?.GroupFilter == null ? null : string.Join(',', feed.FeedConfig?.LayoutConfig?.GroupFilter)
        };

        var txtPackages = new AhTextInput()
        {
            Placeholder = "Show all packages",
            Value = feed.FeedConfig?.LayoutConfig?.PackageFilter == null ? null : string.Join(',', feed.FeedConfig?.LayoutConfig?.PackageFilter)
        };

        this.MainContent.Add(
            new InfoBox(
                new P("These settings controls the view that users are initially shown when navigating to the feed page. Tile view is an experimental feature that's designed for a relatively small number of packages. We'd love to get your feedback in the ",
                    PrivobexDocsLink.PrivobexForums("Privobex Forums"), "."
                ),
                new P("It is not recommended to use Tile layout with connectors.")
                {
                    Visible = feed.Connectors.Count > 0
                }
            ),
            new SlimFormField("Feed Page Layout:", ddlLayouts),
            new Hideable(
                new Div(
                    new SlimFormField("Max Packages to Display:", txtCount),
                    new SlimFormField("Groups Filter:", txtGroups)
                    {
                        HelpText = "Specify a comma separated list of the package groups you would like to show.  If only one group is specified, " +
                        "the packages will be shown without a group name."
                    },
                    new SlimFormField("Packages Filter:", txtPackages)
                    {
                        HelpText = "Specify a comma separated list of the package names you would like to show."
                    },
                    new SlimFormField("Options:", chShowViewAsList)
                 ))
            {
                // Visibility is keyed to the same "tile" value that the Save handler checks.
                Hideable.ShowIf(ddlLayouts, "tile")
            },
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    async () =>
                    {
                        // The saved layout follows only the dropdown; values left in the hidden
                        // tile fields are discarded when list view is chosen.
                        if (ddlLayouts.SelectedValue == "tile")
                        {
                            var feedConfig = feed.FeedConfig;
                            // The whole LayoutConfig is replaced, not merged. Filter text is split
                            // on commas and trimmed, so " core , tools" becomes ["core","tools"].
                            // A blank or whitespace-only box stores null, which the placeholders
                            // present as showing all.
                            feedConfig.LayoutConfig = new FeedLayoutConfig
                            {
                                UseTileLayout = true,
                                ShowViewAsList = chShowViewAsList.Checked,
                                PackageCount = AH.ParseInt(txtCount.Value),
                                GroupFilter = string.IsNullOrWhiteSpace(txtGroups.Value) ? null : txtGroups.Value?.Split(",").Select(g => g.Trim()).ToArray(),
                                PackageFilter = string.IsNullOrWhiteSpace(txtPackages.Value) ? null : txtPackages.Value?.Split(",").Select(g => g.Trim()).ToArray()
                            };
                        }
                        else
                        {
                            feed.FeedConfig.LayoutConfig = null;
                        }
                        await DB.Feeds_SetFeedPropertyAsync(feed.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                        FeedCache.Invalidate();
                        this.CloseModalWindow(true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}

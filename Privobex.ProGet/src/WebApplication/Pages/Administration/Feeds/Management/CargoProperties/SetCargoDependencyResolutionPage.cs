/*
 * Renders a modal that chooses how a Cargo feed steers dependency resolution, encoding two
 * configuration flags as one three-way dropdown. The feed comes from the FeedId query-string
 * argument, and when no such feed exists the modal is closed without rendering anything. Save maps
 * the selected option back onto both flags and stores the whole configuration as serialized XML.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.CargoProperties;

[PageTitle("Set Dependency Resolution")]
[ModalPage]
[Privobex.Security.SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/cargo/set-dependency-resolution")]
internal sealed class SetCargoDependencyResolutionPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetCargoDependencyResolutionPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        var feed = CargoFeed.GetCargoFeed(this.FeedId);
        if (feed == null)
        {
            this.CloseModalWindow(true);
            return;
        }

        var cConfig = feed.FeedConfig;

        var ddlDependencyResolution = new Select(
            new Option("(Default) Use standard resolution", (string)null),
            new Option("Always use this feed when the registry is unspecified", "U"),
            new Option("Override the registry and force all dependencies to use this feed", "A")
        )
        {
            // Override wins when both flags are set: Override true gives "A", otherwise Force true
            // gives "U", and neither gives null, which is the default option.
            SelectedValue = cConfig.OverrideAllDependencyResolutionThroughFeed
                ? "A"
                : cConfig.ForceUnspecifiedDependencyResolutionThroughFeed
                    ? "U"
                    : null
        };

        var btnSave = new PostBackButtonLink(
            "Save",
            () =>
            {
                // The options nest: "A" sets both flags, "U" sets only
                // ForceUnspecifiedDependencyResolutionThroughFeed, and the default null clears
                // both, so reloading reproduces the same selection through the mapping above.
                cConfig.ForceUnspecifiedDependencyResolutionThroughFeed = ddlDependencyResolution.SelectedValue is "U" or "A";
                cConfig.OverrideAllDependencyResolutionThroughFeed = ddlDependencyResolution.SelectedValue is "A";
                DB.Feeds_SetFeedProperty(this.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(cConfig));

                // Saving writes even when the selection is unchanged, and closes the modal passing
                // false, unlike the missing-feed path above, which passes true.
                this.CloseModalWindow(false);
            }
        );

        AhControls.Add(
            this.MainContent,
            InfoBox.Info(
                new P("By default, when the \"registry\" property is unspecified, ProGet will check if the dependency exists in this feed.  If it exists, ProGet will instruct the client to use this feed.  If it does not exist, ProGet will instruct the cargo client to use crates.io."),
                new P(
                    new I(new B("Note:"), " Standard dependency resolution may require extra web requests when connectors are associated with this feed.")
                ) { Class = "note" }
            ),
            new SlimFormField("Dependency Resolution:", ddlDependencyResolution),
            new ActionButtonContainer(btnSave, new CloseModalButtonLink())
        );
    }
}

/*
 * Renders a modal that turns background index generation on or off for a Debian feed and sets its
 * maximum index age in minutes. Both settings live in the single IndexPollRate value of the feed
 * configuration, where zero means disabled. A missing feed closes the modal. Save recomputes the
 * value from the checkbox and the text box and persists the configuration as serialized XML.
 */
using static Privobex.AH;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.Debian2Properties;

[ModalPage]
[PageTitle("Configure Package Index Generation")]
[Privobex.Security.SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/debian2/set-index-build-mode")]
internal sealed class SetIndexGenerationModePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetIndexGenerationModePage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        using var feed = Debian2Feed.GetDebianFeed(this.FeedId);
        if (feed == null)
        {
            this.CloseModalWindow(true);
            return;
        }

        // Any positive poll rate counts as enabled, so a stored zero or negative value loads
        // unchecked.
        var chkEnabled = new AhCheckboxInput("Generate index files in background")
        {
            Checked = feed.FeedConfig.IndexPollRate > 0
        };

        // NullIf turns a stored 0 into null, so the box is left empty and shows the default-5
        // placeholder instead of a literal 0.
        var txtPollRate = new AhTextInput { Placeholder = "default (5)", Value = AH.NullIf(feed.FeedConfig.IndexPollRate, 0)?.ToString() };

        AhControls.Add(
            this.MainContent,

            InfoBox.Info(
                "When background index generation is enabled, ProGet will attempt to keep the package index and Release/InRelease files for this feed up to date through a combination of polling and change detection. \n" +
                "When not enabled, indexes will be generated and updated if necessary as they are requested."
            ),

            new SlimFormField("Mode:", chkEnabled),

            new Hideable(
                new SlimFormField("Max index age (minutes):", txtPollRate)
            ).Add(chkEnabled.ShowIfChecked()),

            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // Unchecked stores 0. Checked stores the parsed minutes, falling back to 5
                        // when the box is blank or not a number: "15" gives 15 and "" gives 5. An
                        // entered 0 is stored as 0 and reads back as disabled.
                        feed.FeedConfig.IndexPollRate = chkEnabled.Checked ? AH.ParseInt(txtPollRate.Value) ?? 5 : 0;
                        DB.Feeds_SetFeedProperty(this.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                        this.CloseModalWindow(false);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}

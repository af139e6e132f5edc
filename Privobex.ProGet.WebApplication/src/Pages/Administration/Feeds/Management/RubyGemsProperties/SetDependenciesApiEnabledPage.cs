/*
 * Shows a modal that enables or disables the dependencies API of a RubyGems feed. The checkbox
 * starts from the configuration of the feed loaded while the page is built, but Save does not
 * reuse that object. Instead it reads the feed row again inside a database transaction,
 * deserializes the stored configuration XML, changes only EnableDependenciesApi and writes the XML
 * back before committing.
 */
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.RubyGemsProperties;

[ModalPage]
[CanonicalUrl("/administration/feeds/rubygems/set-dependencies-api")]
[PageTitle("Configure Dependencies API")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class SetDependenciesApiEnabledPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetDependenciesApiEnabledPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // The feed is disposed when this method returns; it only supplies the checkbox's initial
        // state, so Save reads the row itself.
        using var feed = RubyGemsFeed.GetRubyGemsFeed(this.FeedId);

        if (feed == null)
        {
            this.CloseModalWindow(true);
            return;
        }

        var chkEnableDependenciesApi = new AhCheckboxInput
        {
            LabelText = "Enable dependencies API",
            Checked = feed.FeedConfig.EnableDependenciesApi
        };

        var btnSet = new PostBackButtonLink("Save", () =>
        {
            // The context and its transaction span both the read and the write, so the change is
            // applied to what the database holds at save time rather than to the copy loaded with
            // the page.
            using var t = new DB.Context();
            t.BeginTransaction();

            var row = t.Feeds_GetFeed(this.FeedId);

            RubyGemsFeedConfig config;

            // A row with null, empty or whitespace-only XML gets a new default configuration
            // instead of a deserialization attempt.
            if (!string.IsNullOrWhiteSpace(row.FeedConfiguration_Xml))
            {
                // The XML is read as the base FeedConfig type and then required to be a
                // RubyGemsFeedConfig through EnsureType.
                config = Persistence.DeserializeFromPersistedObjectXml<FeedConfig>(row.FeedConfiguration_Xml).EnsureType<RubyGemsFeedConfig>();
            }
            else
            {
                config = new RubyGemsFeedConfig();
            }

            config.EnableDependenciesApi = chkEnableDependenciesApi.Checked;

            t.Feeds_SetFeedProperty(feedId: this.FeedId, feedConfiguration_Xml: Persistence.SerializeToPersistedObjectXml(config));

            // Committed before the modal closes; if anything above throws, neither the commit nor
            // the close is reached.
            t.CommitTransaction();
            this.CloseModalWindow();
        });

        AhControls.Add
        (
            this.MainContent,
            InfoBox.Warning(
                new P("The RubyGems dependencies API has been deprecated, and is no longer implemented by most repositories. If you would like to enable it anyway, check the box below.")
            ),
            new SlimFormField("Enable dependencies API:", chkEnableDependenciesApi),
            new ActionButtonContainer(
                btnSet,
                new CloseModalButtonLink()
            )
        );
    }
}

/*
 * Shows and saves the RubyGems dependencies API flag for one feed in a modal. On render, the feed
 * is loaded only to seed the checkbox, and the modal closes if no feed is returned. The Save
 * postback reads the stored feed configuration XML again inside a transaction. It changes only
 * that flag and writes the whole configuration back.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.RubyGems;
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.RubyGemsProperties;

[ModalPage]
[PageTitle("Configure Dependencies API"), CanonicalUrl("/administration/feeds/rubygems/set-dependencies-api"), SecuredTaskRequired(ProGetSecuredTask.Feed_ManageProperties)]
internal sealed class SetDependenciesApiEnabledPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetDependenciesApiEnabledPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // The feed is disposed when CreateChildControls returns, so the Save lambda reads the
        // configuration from the database instead of from this object.
        using var feed = RubyGemsFeed.GetRubyGemsFeed(this.FeedId);

        if (feed == null)
        {
            // When no RubyGems feed is returned for the id, no controls are built.
            this.CloseModalWindow(true);
            return;
        }

        var chkEnableDependenciesApi = new AhCheckboxInput 
        { 
            LabelText = "Enable dependencies API", 
            Checked = feed.FeedConfig.EnableDependenciesApi
        };

        this.MainContent.Add(
            InfoBox.Warning(new P("The RubyGems dependencies API has been deprecated, and is no longer implemented by most repositories. If you would like to enable it anyway, check the box below.")),
            new SlimFormField("Enable dependencies API:", chkEnableDependenciesApi),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // The transaction covers the read and the write of the configuration, so
                        // both commit together.
                        using var context = new DB.Context();
                        context.BeginTransaction();

                        var feedData = context.Feeds_GetFeed(this.FeedId);

                        // A blank or whitespace-only XML value gives a new RubyGemsFeedConfig with
                        // its defaults. Otherwise the XML is deserialized as the base FeedConfig
                        // and converted to the RubyGems type with EnsureType.
                        var config = !string.IsNullOrWhiteSpace(feedData.FeedConfiguration_Xml)
                            ? Persistence.DeserializeFromPersistedObjectXml<FeedConfig>(feedData.FeedConfiguration_Xml, true).EnsureType<RubyGemsFeedConfig>()
                            : new RubyGemsFeedConfig();

                        // Only this property changes, so every other setting read from the stored
                        // XML is written back as it was.
                        config.EnableDependenciesApi = chkEnableDependenciesApi.Checked;

                        context.Feeds_SetFeedProperty(
                            feedId: this.FeedId,
                            feedConfig: Persistence.SerializeToPersistedObjectXml(config)
                        );

                        context.CommitTransaction();
                        // The modal closes only after the commit succeeds.
                        this.CloseModalWindow(false);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}

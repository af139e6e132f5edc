/*
 * Renders a modal form that lets users with the settings permission switch four recording options
 * for one feed: download statistics, restricting who may view them, deployment records and usage
 * records. The feed is loaded once while controls are built, and each checkbox starts from its
 * current config flag. The Save handler copies all four checkbox states onto that same loaded
 * config object, serializes the whole config, writes it to the feed and closes the modal. The
 * free-edition notice appears only when licensing reports a free or invalid edition.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using static Privobex.Serialization.Persistence;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[PageTitle("Configure Package Statistics")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManageSettings)]
[CanonicalUrl("/administration/feeds/package-stats")]
internal sealed class SetPackageStatisticsPage : ProGetSimplePageBase, IScopedByFeed
{
    /// <summary>
    /// Read from the query string; BuildUrl sets it, and it also scopes the page to one feed
    /// through IScopedByFeed.
    /// </summary>
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// The feed id is passed as the FeedId argument, so the page reads the same value back on load.
    /// </summary>
    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetPackageStatisticsPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // The Save closure captures this instance, so what gets saved is this loaded snapshot with
        // only the four flags changed.
        var feed = Feed.GetFeed(this.FeedId);
        var chkPackageStatisticsEnabled = new AhCheckboxInput
        {
            LabelText = "Record individual downloads for advanced statistics",
            Checked = feed.FeedConfig.PackageStatisticsEnabled,
        };
        var chkRestrictPackageStatistics = new AhCheckboxInput
        {
            LabelText = "Restrict viewing download statistics to Feed Administrators",
            Checked = feed.FeedConfig.RestrictPackageStatistics,
        };
        var chkDeploymentRecordsEnabled = new AhCheckboxInput
        {
            LabelText = "Record where packages have been deployed",
            Checked = feed.FeedConfig.DeploymentRecordsEnabled,
        };
        var chkUsageRecordsEnabled = new AhCheckboxInput
        {
            LabelText = "Record where packages are being used",
            Checked = feed.FeedConfig.UsageRecordsEnabled,
        };
        
        var btnSubmit = new PostBackButtonLink("Save", () =>
        {
            feed.FeedConfig.PackageStatisticsEnabled = chkPackageStatisticsEnabled.Checked;
            feed.FeedConfig.RestrictPackageStatistics = chkRestrictPackageStatistics.Checked;
            feed.FeedConfig.DeploymentRecordsEnabled = chkDeploymentRecordsEnabled.Checked;
            feed.FeedConfig.UsageRecordsEnabled = chkUsageRecordsEnabled.Checked;
            
            // The whole config is serialized and stored, not just these flags, so its other
            // settings are written back as they were loaded.
            DB.Feeds_SetFeedProperty(
                this.FeedId,
                feedConfig: PersistedObjectXmlSerializer.SerializeToPersistedObjectXml(feed.FeedConfig)
            );

            // Reached only after the write returns; if the write throws, this close is skipped.
            this.CloseModalWindow();
        });

        this.MainContent.Add(
            new InfoBox(InfoBoxType.Information, "These features may be enabled in ProGet Free, but they will operate with some limitations. ", "See the ", PrivobexDocsLink.PackageStatistics("Package Statistics"), " to learn more.")
            {
                Visible = LicensingInformation.IsFreeEditionOrInvalid
            },
            new SlimFormField("Downloads:",
                new Div(chkPackageStatisticsEnabled),
                new Div(chkRestrictPackageStatistics)
            ),
            new SlimFormField("Deployments:", chkDeploymentRecordsEnabled),
            new SlimFormField("Usage:", chkUsageRecordsEnabled),
            new ActionButtonContainer(btnSubmit, new CloseModalButtonLink())
        );
    }
}

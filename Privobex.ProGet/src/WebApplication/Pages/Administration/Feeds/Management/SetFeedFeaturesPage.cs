/*
 * Lets an administrator switch per-feed feature flags on or off and writes the result back into
 * the feed's configuration. The feed is loaded once, when the controls are built, and each
 * checkbox starts from whether its flag is set in FeedConfig.FeedFeatures. The local Save handler
 * closes over that same feed object and the checkboxes. It folds each checkbox state into the flag
 * set, serializes the whole FeedConfig, writes it in one database call and closes the modal.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[PageTitle("Configure Feed Features")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/features")]
internal sealed class SetFeedFeaturesPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetFeedFeaturesPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // This one feed instance supplies the initial checkbox states and is also the object Save
        // changes and stores, so other FeedConfig settings loaded here are written back unchanged.
        var feed = Feed.GetFeed(this.FeedId);

        // Each checkbox maps to exactly one FeedFeatures flag, and HasFlag is true only when every
        // bit of that flag is present.
        var chkPackageStatisticsEnabled = new AhCheckboxInput { LabelText = "Record individual downloads for advanced statistics", Checked = feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatistics) };
        var chkRestrictPackageStatistics = new AhCheckboxInput { LabelText = "Restrict viewing download statistics to Feed Administrators", Checked = feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatisticsRestricted)};
        var chkDeploymentRecordsEnabled = new AhCheckboxInput { LabelText = "Record where packages have been deployed", Checked = feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.DeploymentRecords) };
        var chkUsageRecordsEnabled = new AhCheckboxInput { LabelText = "Record where packages are being used", Checked = feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.UsageRecords) };
        var chkVulnerabilitiesEnabled = new AhCheckboxInput { LabelText = "Display vulnerability information and enforce vulnerability compliance rules", Checked = feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning) };
        var chkLicensesEnabled = new AhCheckboxInput { LabelText = "Display license information and enforce license compliance rules", Checked = feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.LicenseDetection) };
        var chkUseWithProjects = new AhCheckboxInput { LabelText = "Show package usage in Projects & Builds (SCA)", Checked = feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.ProjectsAndBuilds) };

        var btnSave = new PostBackButtonLink("Save", Save);

        // The licensing notice appears only when licensing reports a free or invalid license. The
        // vulnerability and license rows appear only when the feed type supports them.
        this.MainContent.Add(
            new InfoBox(InfoBoxType.Information, "These features may be enabled in ProGet Free, but they will operate with some limitations. ") { Visible = LicensingInformation.IsFreeEditionOrInvalid },
            new SlimFormField("Downloads:", new Div(chkPackageStatisticsEnabled), new Div(chkRestrictPackageStatistics)),
            new SlimFormField("Deployments:", chkDeploymentRecordsEnabled),
            new SlimFormField("Usage:", chkUsageRecordsEnabled),
            new SlimFormField("Vulnerabilities:", chkVulnerabilitiesEnabled) { Visible = feed.TypeInfo.SupportsVulnerabilities },
            new SlimFormField("Licenses:", chkLicensesEnabled) { Visible = feed.TypeInfo.SupportsLicenses },
            new SlimFormField("Software Component Analysis:", new Div(chkUseWithProjects)),
            new ActionButtonContainer(btnSave, new CloseModalButtonLink())
        );

        // Save is a local function, so it can reach feed and the checkbox variables without
        // fields. btnSave refers to it before its declaration, which C# allows for local
        // functions.
        void Save()
        {
            // Flags are updated one at a time on the same FeedFeatures value, so any bits that
            // have no checkbox on this page keep their loaded state.
            UpdateFeature(FeedFeatures.PackageDownloadStatistics, chkPackageStatisticsEnabled.Checked);
            UpdateFeature(FeedFeatures.PackageDownloadStatisticsRestricted, chkRestrictPackageStatistics.Checked);
            UpdateFeature(FeedFeatures.DeploymentRecords, chkDeploymentRecordsEnabled.Checked);
            UpdateFeature(FeedFeatures.UsageRecords, chkUsageRecordsEnabled.Checked);
            UpdateFeature(FeedFeatures.VulnerabilityScanning, chkVulnerabilitiesEnabled.Checked);
            UpdateFeature(FeedFeatures.LicenseDetection, chkLicensesEnabled.Checked);
            UpdateFeature(FeedFeatures.ProjectsAndBuilds, chkUseWithProjects.Checked);

            // Serialization runs after every flag has been applied, so a single write carries all
            // the changes.
            var xml = feed.FeedConfig.SerializeToPersistedObjectXml();
            DB.Feeds_SetFeedProperty(this.FeedId, feedConfig: xml);

            this.CloseModalWindow();

            // True sets the bit with OR, false clears it with AND against its complement, and null
            // leaves it untouched. Example: starting from DeploymentRecords | UsageRecords,
            // passing false for UsageRecords leaves only DeploymentRecords set.
            void UpdateFeature(FeedFeatures flag, bool? value)
            {
                if (value == true)
                    feed.FeedConfig.FeedFeatures |= flag;
                else if (value == false)
                    feed.FeedConfig.FeedFeatures &= ~flag;
            }
        }
    }
}

/*
 * Lets an administrator switch per-feed recording and analysis features that are stored in the
 * feed's configuration object. The page loads the feed through Feed.GetFeed and fills one checkbox
 * from each FeedConfig flag. On Save, it copies every checkbox back onto that same FeedConfig
 * instance, serializes the whole object and stores it as the feed's configuration XML. A free or
 * invalid license only adds a warning; nothing on this page blocks turning a feature on.
 */
using System.ComponentModel;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Extensions;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management
{
    [PageTitle("Configure Feed Features")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedSecurity)]
    [CanonicalUrl("/administration/feeds/features")]
    internal sealed class SetFeedFeaturesPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<SetFeedFeaturesPage>(Arg("FeedId", feedId));
        }
        protected override void CreateChildControls()
        {
            // Feed.GetFeed supplies both the parsed FeedConfig and the SupportsVulnerabilities and
            // SupportsLicenses flags used below.
            var feed = Privobex.ProGet.Feeds.Feed.GetFeed(this.FeedId);

            // Each checkbox starts from its matching FeedConfig flag, so saving without changes
            // writes the same values back.
            var chkPackageStatisticsEnabled = new AhCheckboxInput { LabelText = "Record individual downloads for advanced statistics", Checked = feed.FeedConfig.PackageStatisticsEnabled };
            var chkRestrictPackageStatistics = new AhCheckboxInput { LabelText = "Restrict viewing download statistics to Feed Administrators", Checked = feed.FeedConfig.RestrictPackageStatistics };
            var chkDeploymentRecordsEnabled = new AhCheckboxInput { LabelText = "Record where packages have been deployed", Checked = feed.FeedConfig.DeploymentRecordsEnabled };
            var chkUsageRecordsEnabled = new AhCheckboxInput { LabelText = "Record where packages are being used", Checked = feed.FeedConfig.UsageRecordsEnabled };
            var chkVulnerabilitiesEnabled = new AhCheckboxInput { LabelText = "Display vulnerability information and enforce vulnerability compliance rules", Checked = feed.FeedConfig.VulnerabilitiesEnabled };
            var chkLicensesEnabled = new AhCheckboxInput { LabelText = "Display license information and enforce license compliance rules", Checked = feed.FeedConfig.LicensesEnabled };
            var chkUseWithProjects = new AhCheckboxInput { LabelText = "Show package usage in Projects & Builds (SCA)", Checked = feed.FeedConfig.UseWithProjects };

            var btnSave = new PostBackButtonLink(
                "Save",
                () =>
                {
                    // The loaded FeedConfig is changed in place and then serialized whole, so any
                    // configuration properties this page does not show are written back as they
                    // were loaded. The vulnerability and license flags are still assigned from
                    // their checkboxes even when those rows are hidden for the feed type.
                    feed.FeedConfig.PackageStatisticsEnabled = chkPackageStatisticsEnabled.Checked;
                    feed.FeedConfig.RestrictPackageStatistics = chkRestrictPackageStatistics.Checked;
                    feed.FeedConfig.DeploymentRecordsEnabled = chkDeploymentRecordsEnabled.Checked;
                    feed.FeedConfig.UsageRecordsEnabled = chkUsageRecordsEnabled.Checked;
                    feed.FeedConfig.VulnerabilitiesEnabled = chkVulnerabilitiesEnabled.Checked;
                    feed.FeedConfig.LicensesEnabled = chkLicensesEnabled.Checked;
                    feed.FeedConfig.UseWithProjects = chkUseWithProjects.Checked;

                    // FeedConfiguration_Xml is the only column written; all seven flags travel
                    // inside it.
                    DB.Feeds_SetFeedProperty(Feed_Id: this.FeedId, FeedConfiguration_Xml: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                    this.CloseModalWindow(false);
                }
            );

            // The license warning is always built but shown only on a free or invalid license. The
            // vulnerability and license rows appear only when the feed reports support for them.
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, "These features may be enabled in ProGet Free, but they will operate with some limitations. ") { Visible = Licensing.LicensingInformation.IsFreeEditionOrInvalid },
                new SlimFormField(
                    "Downloads:",
                    new Div(chkPackageStatisticsEnabled),
                    new Div(chkRestrictPackageStatistics)
                ),
                new SlimFormField("Deployments:", chkDeploymentRecordsEnabled),
                new SlimFormField("Usage:", chkUsageRecordsEnabled),
                new SlimFormField("Vulnerabilities:", chkVulnerabilitiesEnabled) { Visible = feed.SupportsVulnerabilities },
                new SlimFormField("Licenses:", chkLicensesEnabled) { Visible = feed.SupportsLicenses },
                new SlimFormField("Software Component Analysis:", new Div(chkUseWithProjects)),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

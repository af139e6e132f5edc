/*
 * Shows a modal form that adds one download record for a package version in a feed. The form is
 * prefilled with the current user's name, IP address and user agent. Posting it passes the edited
 * values, along with the feed name, package id and version from the query string, to
 * PackageDownloads_AddDownload and then closes the modal. The page closes itself at once when the
 * feed can't be found or has package statistics turned off. PackageUsagePage links here from its
 * downloads and statistics sections.
 */
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Security.Scanners;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Packages;

internal sealed partial class PackageUsagePage
{
    [ModalPage]
    [CanonicalUrl("/packages/add-download")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedView)]
    [PageTitle("Add Manual Download Record")]
    internal sealed class AddManualDownloadPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public string? PackageId { get; set; }
        [QueryStringArgument]
        public string? Version { get; set; }
        [IdQueryStringArgument]
        public FeedId? FeedId { get; set; }

        /// <summary>
        /// Gives IScopedByFeed the feed id as a nullable int through an explicit cast; a null
        /// FeedId stays null.
        /// </summary>
        int? IScopedByFeed.FeedId => (int?)this.FeedId;

        /// <summary>
        /// Builds this page's URL from the three query-string arguments, using nameof so the
        /// argument names always match the properties above.
        /// </summary>
        public static string BuildUrl(FeedId? feedId, string packageId, string version)
        {
            return HttpArgumentProvider.BuildUrl<AddManualDownloadPage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(PackageId), packageId),
                Arg(nameof(Version), version)
            );
        }

        protected override void CreateChildControls()
        {
            var feed = Privobex.ProGet.Feeds.Feed.GetFeed(this.FeedId);

            // A missing feed, or one with package statistics disabled, leaves nothing to record,
            // so the modal closes without a form; the return keeps the code below from using a
            // null feed.
            if (feed is null || !feed.FeedConfig.PackageStatisticsEnabled)
            {
                this.CloseModalWindow();
                return;
            }

            var ip = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid ? "127.0.0.2" : this.Context.Request.GetClientIPAddress();
            if (ip == "127.0.0.1")
                ip = "127.0.0.2";

            // The username defaults to the signed-in user's name, or the anonymous user's name
            // when that is null, and is the only required field; IP address and user agent may be
            // left empty.
            var txtUsername = new AhTextInput { Value = UserContext.Current.UserInfo!.Name ?? UserDirectory.AnonymousUser.Name, Required = true };
            var txtIpAddress = new AhTextInput { Value = ip };
            var txtUserAgent = new AhTextInput { Value = this.Context.Request.UserAgent };

            // Runs on postback with the values as edited in the three inputs, then closes the
            // modal.
            var saveButton = new PostBackButtonLink("Add Manual Download", () =>
            {
                DB.PackageDownloads_AddDownload(
                    feed.FeedName, 
                    this.PackageId,
                    this.Version,
                    txtUsername.Value,
                    txtIpAddress.Value, 
                    txtUserAgent.Value
                );
                this.CloseModalWindow();
            });

            // Exactly one of the two notices is visible, chosen by the same license check that
            // picked the default IP.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    PrivobexDocsLink.PackageStatistics("Package Statistics"),
                    " are not available in ProGet Free edition, but individual package downloads are still being recorded, ",
                    "and you can add manual download records. ProGet Free will, however, display statistics for downloads from all 127.0.0.x addresses (except 127.0.0.1), ",
                    "so feel free to add these records to see what it'd look like. It's easy to delete them later.")
                {
                    Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
                },
                new InfoBox(
                    InfoBoxType.Information,
                    "Individual package downloads are being recorded, but you can manually download records if needed. To test this feature, feel free to add records from ",
                    "127.0.0.2 and up (such as 127.0.0.3). There will be a button to delete all of them if needed.")
                {
                    Visible = !LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
                },
                new SlimFormField("Feed:", feed.FeedName),
                new SlimFormField("Package:", $"{this.PackageId} {this.Version}"),
                new SlimFormField("Username:", txtUsername),
                new SlimFormField("IP Address:", txtIpAddress),
                new SlimFormField("User Agent:", txtUserAgent),
                new ActionButtonContainer(
                    saveButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

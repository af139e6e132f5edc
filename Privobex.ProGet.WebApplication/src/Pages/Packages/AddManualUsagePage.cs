/*
 * Shows a modal form that records by hand that a package version is installed on, or removed from,
 * a named server. The package name id is resolved from the query-string group, name and version
 * when the form is built. On save, a single transaction gets or creates the name id row and the
 * version id row and then adds the usage record, after which the modal closes. Unlike the download
 * form, opening this page requires the manage-feed task. PackageUsagePage links here and refreshes
 * its usage section when the modal closes.
 */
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
    [CanonicalUrl("/packages/add-usage")]
    [SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeed)]
    [PageTitle("Add Manual Package Usage Record")]
    internal sealed class AddManualUsagePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public string? PackageName { get; set; }
        /// <summary>
        /// The only optional argument; it may be null, and the package label below then shows just
        /// the name and version.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string? PackageGroup { get; set; }
        [QueryStringArgument]
        public string? Version { get; set; }
        [IdQueryStringArgument]
        public FeedId? FeedId { get; set; }

        /// <summary>
        /// Explicit cast of the feed id for IScopedByFeed.
        /// </summary>
        int? IScopedByFeed.FeedId => (int?)this.FeedId;

        public static string BuildUrl(FeedId? feedId, string packageName, string packageGroup, string version)
        {
            return HttpArgumentProvider.BuildUrl<AddManualUsagePage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(PackageName), packageName),
                Arg(nameof(PackageGroup), packageGroup),
                Arg(nameof(Version), version)
            );
        }

        protected override void CreateChildControls()
        {
            // Declared with using, so the feed is disposed when this method returns; the save
            // callback below reads packageNameId and the inputs, not feed.
            using var feed = Privobex.ProGet.Feeds.Feed.GetFeed(this.FeedId);

            // Without a feed there is nothing to attach usage to, so the modal closes.
            if (feed is null)
            {
                this.CloseModalWindow();
                return;
            }

            // The hard cast throws for a feed that doesn't implement IBrowsablePackageFeed; the
            // feed parses the version string before the name id is looked up.
            var packageNameId = ((IBrowsablePackageFeed)feed).GetPackageNameId(new BrowsablePackageId(this.PackageGroup, this.PackageName, feed.ParseVersion(this.Version)));
            
            var txtServerName = new AhTextInput { Required = true, Placeholder = "e.g. server.local" };
            var txtDetailsUrl = new AhTextInput { Placeholder = "e.g. https://otter.local/servers/..." };
            var ddlStatus = new Select(
                new Option("installed", "I"),
                new Option("removed", "R")
            );

            // The name id and version id are fetched or created inside the same transaction as the
            // usage record, and CommitTransaction is reached only after all three calls return.
            var saveButton = new PostBackButtonLink("Add Manual Package Usage", () =>
            {
                using var context = new DB.Context();
                context.BeginTransaction();

                var packageNameIdId = context.PackageNameIds_GetOrCreatePackageNameId(
                    packageNameId.Type,
                    packageNameId.Group,
                    packageNameId.Name,
                    true
                );

                var packageVersionId = context.PackageVersionIds_GetOrCreatePackageVersionId(
                    packageNameIdId,
                    this.Version,
                    null,
                    true
                );

                // Server name is required by the form; the details URL may be empty and is only
                // shown as a link on the usage page if it is an absolute http or https URL.
                context.PackageUsage_AddManualUsage(
                    txtServerName.Value,
                    packageVersionId,
                    txtDetailsUrl.Value,
                    ddlStatus.SelectedValue
                );

                context.CommitTransaction();

                this.CloseModalWindow();
            });

            // On Free edition, edge node or an invalid license, a sentence is appended to the
            // notice; otherwise note is null and the string concatenation adds nothing.
            var note = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
                ? " However, ProGet Free only supports manually-added package usage."
                : null;

            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    "Package usage should be added automatically, using package scanners that are configured on the manage feed. ",
                    "See the ", PrivobexDocsLink.PackageUsage("Package Usage"), " documentation to learn more. " + note),
                new SlimFormField("Feed:", feed.FeedName),
                new SlimFormField("Package:", $"{AH.NullIf(this.PackageGroup + "/", "/")}{this.PackageName} {this.Version}"),
                new SlimFormField("Server name:", txtServerName),
                new SlimFormField("Details url:", txtDetailsUrl),
                new SlimFormField("Status:", ddlStatus),
                new ActionButtonContainer(
                    saveButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}

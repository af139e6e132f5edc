/*
 * Builds a package's history page from four sources: the publish date in the package metadata, the
 * deployment records for this feed, the promotions for this package, and its repackage history.
 * Each source row is turned into an Entry, and all entries are sorted newest first and shown in a
 * three-column table. A link in the table heading opens a nested modal page where an authorized
 * user can record a manual deployment. That page's postback writes the record through the database
 * layer and then closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.QueryableFeeds;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    /// <summary>
    /// Merges publication, deployments, promotions and repackaging events into one table, newest
    /// first.
    /// </summary>
    [PackagePageUrl("history")]
    [SecuredTaskRequired(ProGetSecuredTask.Package_ViewDetails)]
    internal sealed class PackageHistoryPage : PackagePageBase
    {
        protected override string WhiteLabelClasses => "package-history";

        /// <summary>
        /// Passes this page's own type to the shared package URL builder, so callers need only the
        /// feed and the package id.
        /// </summary>
        public static string BuildUrl(FeedId feedId, BrowsablePackageId package) => BuildPackageUrl<PackageHistoryPage>(feedId, package);

        /// <summary>
        /// Entries are collected in a fixed order: publication, deployments, promotions,
        /// repackagings. OrderByDescending is a stable sort, so entries with equal dates keep that
        /// order in the table.
        /// </summary>
        protected override async Task AddContentControlsAsync(ContentContainer content)
        {
            this.Title = this.Package.Title + " History";

            // One context serves both synchronous queries below and is disposed when the method
            // returns.
            using var db = new DB.Context();

            // Entries are kept unsorted here and are ordered only when the table is built.
            var history = new List<Entry>();
            var metadata = await this.Package.GetMetadataAsync();
            var packageUploadLabel = "Published";
            // Cached takes precedence over local when choosing the label; if it is neither, the
            // label stays "Published".
            if (this.Package.IsCached)
            {
                packageUploadLabel = "Cached in ProGet";
            }
            else if (this.Package.IsLocal)
            {
                packageUploadLabel = "Added to ProGet";
            }
            // With no publish date, no publication row is added.
            if (metadata.Published != null)
            {
                // The publication entry uses the general constructor, so its FreeEdition flag
                // stays false and its date and user are never hidden.
                history.Add(new Entry(
                    metadata.Published.Value.UtcDateTime,
                    packageUploadLabel,
                    WUtil.FormatFriendlyUserActionTime(metadata.PublishedBy, metadata.Published!.Value.UtcDateTime, DateTimeFormat.Full),
                    string.Empty
                ));
            }

            // Deployments are filtered by the current feed id, unlike the promotions query below.
            var deployments = db.Packages_GetPackageDeployments(this.Feed.FeedId, this.PackageName, this.PackageGroup, this.PackageVersion);
            history.AddRange(
                deployments.Select(d => new Entry(d))
            );

            // Promotions are queried by name, group and version, with the two null arguments, and
            // no feed id is passed. They can therefore include promotions involving other feeds.
            var promotions = db.Packages_GetPackagePromotions(this.PackageName, this.PackageGroup, null, null, this.PackageVersion);
            history.AddRange(
                promotions.Select(p => new Entry(p))
            );

            var repackageHistory = await this.Package.GetRepackageHistoryAsync();
            // A null repackage history is treated as empty.
            if (repackageHistory != null)
                history.AddRange(repackageHistory.Select(r => new Entry(r)));

            // When an entry's FreeEdition is true, its On cell shows two faded placeholder blocks
            // joined by " by " instead of the user and time. Only promotion and repackage entries
            // can set that flag. The cast to object gives both branches of the conditional a
            // common type.
            var tabular = new StyledTable(
                new StyledTableHeaderRow("Action", "On", "Detail"),
                history.OrderByDescending(o => o.Date).Select(o => new StyledTableRow(o.Action, o.FreeEdition ? (object)new SimplePageControl(new InfoBlock("Date hidden") { BlockType = InfoBlockType.Fade, Title = "Hidden in ProGet Free", Solid = false }, " by ", new InfoBlock("Username hidden") { BlockType = InfoBlockType.Fade, Title = "Hidden in ProGet Free", Solid = false }) : o.On, o.Detail))
            );

            // The "add deployment record" link is visible only when the feed enables deployment
            // records and the user may run Package_Deploy on this feed. The modal page repeats the
            // feed-setting check, and its attribute requires the same task.
            content.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Package History", new ModalHyperLink(AddManualDeploymentPage.BuildUrl(this.Feed.FeedId, this.PackageName, this.PackageGroup, this.PackageVersion), "add deployment record")
                    {
                        Visible = this.Feed.FeedConfig.DeploymentRecordsEnabled && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Package_Deploy, this.Feed.FeedId)
                    }),
                    tabular
                )
            );
        }

        /// <summary>
        /// A modal dialog that takes its feed and package identity from the query string and
        /// records one manual deployment for that package version.
        /// </summary>
        [ModalPage]
        [CanonicalUrl("/packages/add-deployment")]
        [PageTitle("Add Manual Package Deployment Record")]
        [SecuredTaskRequired(ProGetSecuredTask.Package_Deploy)]
        internal sealed class AddManualDeploymentPage : ProGetSimplePage, IScopedByFeed
        {
            [QueryStringArgument]
            public string PackageName { get; set; } = null!;
            [QueryStringArgument(IsOptional = true)]
            public string? PackageGroup { get; set; }
            [QueryStringArgument]
            public string Version { get; set; } = null!;
            [IdQueryStringArgument]
            public FeedId FeedId { get; set; }
            /// <summary>
            /// The explicit interface member exposes the same feed id as the nullable int that
            /// IScopedByFeed declares.
            /// </summary>
            int? IScopedByFeed.FeedId => this.FeedId;

            /// <summary>
            /// Argument names come from nameof on the properties, so the query string names match
            /// the properties they bind back to. A null group is passed along because that argument
            /// is optional.
            /// </summary>
            public static string BuildUrl(FeedId feedId, string packageName, string? packageGroup, string version)
            {
                return BuildUrl<AddManualDeploymentPage>(
                    Arg(nameof(FeedId), feedId),
                    Arg(nameof(PackageName), packageName),
                    Arg(nameof(PackageGroup), packageGroup),
                    Arg(nameof(Version), version)
                );
            }

            protected override void CreateChildControls()
            {
                var feed = Feeds.Feed.GetFeed(this.FeedId);
                // An unknown feed, or one with deployment records disabled, closes the dialog
                // without showing the form.
                if (feed == null || !feed.FeedConfig.DeploymentRecordsEnabled)
                {
                    this.CloseModalWindow();
                    return;
                }

                // The four inputs are read only inside the postback callback below, which captures
                // them.
                var txtApplicationName = new AhTextInput { Placeholder = "the name of the tool used to perform deployment" };
                var txtTargetName = new AhTextInput { Placeholder = "server/host name where the package was deployed to" };
                var txtUrl = new AhTextInput { Placeholder = "reference url of the deployment" };
                var txtDescription = new AhTextInput { Placeholder = "notes about the deployment; Markdown is supported" };

                // The callback runs on postback. It writes one deployment record and then closes
                // the dialog, so a successful submit never re-renders the form.
                var postbackButton = new PostBackButtonLink(
                    "Add Manual Deployment Record",
                    () =>
                    {
                        // Optional fields are trimmed, and blank ones are stored as null. The
                        // application name is passed as entered, without trimming. The deployment
                        // date is the UTC time of submission.
                        DB.Packages_RecordPackageDeployment(
                            this.FeedId,
                            packageName: this.PackageName,
                            packageGroup: this.PackageGroup,
                            packageVersion: this.Version,
                            applicationName: txtApplicationName.Value,
                            url: txtUrl.Value?.Trim().NullIf(""),
                            deploymentTargetName: txtTargetName.Value?.Trim().NullIf(""),
                            deploymentDate: DateTime.UtcNow,
                            user: UserContext.Current.UserInfo.Name,
                            description: txtDescription.Value?.Trim().NullIf("")
                        );
                        // Closing happens only after the record call returns. If that call throws,
                        // the dialog does not reach this line.
                        this.CloseModalWindow();
                    }
                );

                // The package label prefixes the group and a slash only when a group exists. For
                // example, group "acme", name "lib" and version "1.0" give "acme/lib 1.0". A null
                // group yields "/", which NullIf turns into null, so the label is "lib 1.0".
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Information, "Deployment records should be automatically, at deployment-time. See the ", PrivobexDocsLink.PackageDeployment("Package Deployment", null), " documentation to learn more, and see how you can track when and where this package was deployed, and by whom."),
                    new SlimFormField("Feed:", feed.FeedName),
                    new SlimFormField("Package:", (this.PackageGroup + "/").NullIf("/") + this.PackageName + " " + this.Version),
                    new SlimFormField("Deployed to:", txtTargetName),
                    new SlimFormField("Deployed by:", txtApplicationName),
                    new SlimFormField("Informational url:", txtUrl),
                    new SlimFormField("Notes:", txtDescription),
                    new ActionButtonContainer(postbackButton, new CloseModalButtonLink())
                );
            }
        }

        /// <summary>
        /// One history row. Date is used only for ordering. Action, On and Detail are rendered
        /// directly as cell content. FreeEdition hides the On cell.
        /// </summary>
        private sealed class Entry
        {
            /// <summary>
            /// Builds a deployment row. FreeEdition is never set here, so deployment dates and
            /// users are always shown.
            /// </summary>
            public Entry(PackageDeployments deploy)
            {
                this.Date = deploy.Deployment_Date;
                this.Action = "Deployed";
                this.On = WUtil.FormatFriendlyUserActionTime(deploy.DeployedBy_User_Name, deploy.Deployment_Date, DateTimeFormat.Full);

                var builder = new StringBuilder();
                // The detail text is built from the parts present, e.g. " to web01 using Jenkins".
                // It is empty if both are missing.
                if (!string.IsNullOrEmpty(deploy.DeploymentTarget_Name))
                {
                    builder.Append(" to ");
                    builder.Append(deploy.DeploymentTarget_Name);
                }
                if (!string.IsNullOrEmpty(deploy.Application_Name))
                {
                    builder.Append(" using ");
                    builder.Append(deploy.Application_Name);
                }

                object detail;
                // With an http or https URL, the whole detail text becomes a link opened in a new window.
                if (Uri.TryCreate(deploy.Url_Text, UriKind.Absolute, out var deployUri) && (deployUri.Scheme == Uri.UriSchemeHttp || deployUri.Scheme == Uri.UriSchemeHttps))
                    detail = new SimpleHtml.A(builder) { Href = deploy.Url_Text, Target = "_blank" };
                else
                    detail = builder;

                // A description is rendered as Markdown below the detail.
                if (!string.IsNullOrEmpty(deploy.Description_Text))
                    detail = new SimplePageControl(new SimpleHtml.Div(detail), new Controls.MarkdownTextElement(deploy.Description_Text));

                // Detail ends up as one of four shapes: the plain builder, a link wrapping it, or
                // either of those inside a Div followed by the Markdown description.
                this.Detail = detail;
            }
            /// <summary>
            /// Builds a promotion row. Both feed names become links to the same package in the
            /// source and target feeds, each secured by Package_ViewDetails for that feed.
            /// </summary>
            public Entry(Data.Tables.PackagePromotions_Extended promote)
            {
                this.Date = promote.Promoted_Date;
                this.Action = "Promoted";
                this.On = WUtil.FormatFriendlyUserActionTime(promote.PromotedBy_User_Name, promote.Promoted_Date, DateTimeFormat.Full);
                // The licensing flag is read once per entry when the entry is built, not when the
                // table is rendered.
                this.FreeEdition = Licensing.LicensingInformation.IsFreeEditionEdgeNodeOrInvalid;

                ISimpleControl detail = new SimpleHtml.Div(
                    "from ",
                    new SimpleHtml.A(PackageOverviewPage.BuildUrl(promote.From_Feed_Id, promote.Group_Name, promote.Package_Name, promote.Version_Text), promote.From_Feed_Name).ToSecuredLink(ProGetSecuredTask.Package_ViewDetails, promote.From_Feed_Id, true),
                    " to ",
                    new SimpleHtml.A(PackageOverviewPage.BuildUrl(promote.To_Feed_Id, promote.Group_Name, promote.Package_Name, promote.Version_Text), promote.To_Feed_Name).ToSecuredLink(ProGetSecuredTask.Package_ViewDetails, promote.To_Feed_Id, true)
                );
                // Comments are rendered as Markdown after the from/to line. Without comments, the
                // Div alone is the detail.
                if (!string.IsNullOrEmpty(promote.Comments_Text))
                    detail = new SimplePageControl(detail, new Controls.MarkdownTextElement(promote.Comments_Text));

                this.Detail = detail;
            }

            /// <summary>
            /// Builds a repackage row. The source package name and version become the detail text.
            /// </summary>
            public Entry(RepackageHistory r)
            {
                // A missing date sorts as the default DateTimeOffset (the oldest possible), so
                // such rows end up last. The On text receives null rather than that default.
                this.Date = r.Date.GetValueOrDefault().UtcDateTime;
                this.Action = "Repackaged";

                this.On = WUtil.FormatFriendlyUserActionTime(r.User, r.Date?.UtcDateTime, DateTimeFormat.Full);
                // For example, FromName "lib" and FromVersion "1.0.0-rc1" give "from lib
                // 1.0.0-rc1".
                this.Detail = "from " + r.FromName + " " + r.FromVersion;
                this.FreeEdition = Licensing.LicensingInformation.IsFreeEditionEdgeNodeOrInvalid;
            }

            /// <summary>
            /// General constructor, used for the publication row. It leaves FreeEdition false.
            /// </summary>
            public Entry(DateTime date, object action, object on, object detail)
            {
                this.Date = date;
                this.Action = action;
                this.On = on;
                this.Detail = detail;
            }

            /// <summary>
            /// This value is used only by the descending sort in AddContentControlsAsync.
            /// </summary>
            public DateTime Date { get; }
            public object Action { get; }
            public object On { get; }
            public object Detail { get; }
            /// <summary>
            /// False unless a promotion or repackage constructor sets it from the licensing check.
            /// </summary>
            public bool FreeEdition { get; }
        }
    }
}

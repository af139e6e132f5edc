/*
 * Renders the history of one package version. It gathers the publish event, the deployments, the
 * promotions and the repackagings into Entry objects, sorts them newest first and shows them as an
 * Action/On/Detail table. A nested modal page lets a user add a deployment record by hand. The
 * history heading links to that page only when the feed has deployment records turned on and the
 * user holds Package_Deployment_Write for that feed.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [PackagePageUrl("history")]
    [SecuredTaskRequired(ProGetSecuredTask.Package_View)]
    internal sealed class PackageHistoryPage : PackagePageBase
    {
        protected override string WhiteLabelClasses => "package-history";

        /// <summary>
        /// Passes this page type to the base class's package URL builder, so other pages can link
        /// here with only a feed and a package version.
        /// </summary>
        public static string BuildUrl(FeedId feedId, PackageVersionId package) => BuildPackageUrl<PackageHistoryPage>(feedId, package);

        protected override async Task AddContentControlsAsync(ContentContainer content)
        {
            this.Title = $"{this.Package.DisplayName} {this.Package.Version} History";

            using var db = new DB.Context();

            List<Entry> history;
            history = [];

            // The publish row goes through the general Entry constructor with empty detail, so its
            // FreeEdition flag stays false and its date is never masked.
            if (this.Package.Published != null)
            {
                history.Add(new(this.Package.Published.Value, "Published", WUtil.FormatFriendlyUserActionTime(this.Package.PublishedBy, this.Package.Published.Value, DateTimeFormat.Full), string.Empty));
            }

            // Deployments are looked up with this feed's id.
            var deployments = db.Packages_GetPackageDeployments(this.PackageFeed.FeedId, this.PackageName, this.PackageGroup, this.PackageVersion);
            history.AddRange(deployments.Select(d => new Entry(d)));
            // The promotions query gets no feed id, so it matches on name, group and version only.
            var promotions = db.Packages_GetPackagePromotions(this.PackageName, this.PackageGroup, null, null, this.PackageVersion);
            history.AddRange(promotions.Select(p => new Entry(p)));

            // Uses the request's cancellation token. The result may be null, in which case no
            // repackage rows are added.
            var repackages = await this.Package.GetRepackageHistoryAsync(this.Context.CancellationToken);
            if (repackages != null)
            {
                history.AddRange(repackages.Select(r => new Entry(r)));
            }

            // Rows are sorted by Entry.Date, newest first. A repackage with no date gets
            // DateTime.MinValue and sinks to the bottom. For FreeEdition rows, the On column is
            // replaced by two "hidden" note blocks joined by " by ".
            var table = new StyledTable(
                new StyledTableHeaderRow("Action", "On", "Detail"),
                history.OrderByDescending(o => o.Date).Select(o => new StyledTableRow(
                    o.Action,
                    o.FreeEdition ? new SimplePageControl(new InfoBlock("Date hidden") { BlockType = InfoBlockType.Note, Title = "Hidden in ProGet Free", Solid = false}, " by ", new InfoBlock("Username hidden") { BlockType = InfoBlockType.Note, Title = "Hidden in ProGet Free", Solid = false }) : o.On,
                    o.Detail
                ))
            );

            // The link is built even when it is hidden. Visible needs both the DeploymentRecords
            // flag on the feed and Package_Deployment_Write for this feed.
            content.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        "Package History",
                        new ModalHyperLink(AddManualDeploymentPage.BuildUrl(this.PackageFeed.FeedId, this.PackageName, this.PackageGroup, this.PackageVersion), "add deployment record")
                        {
                            Visible = this.PackageFeed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.DeploymentRecords) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Package_Deployment_Write, this.PackageFeed.FeedId, null)
                        }
                    ),
                    table
                )
            );
        }

        /// <summary>
        /// Turns each kind of history record into the same four display values plus a flag. Action,
        /// On and Detail are typed as object, so they can hold either strings or controls.
        /// </summary>
        private sealed class Entry
        {
            public Entry(PackageDeployments deploy)
            {
                this.Date = deploy.Deployment_Date;
                this.Action = "Deployed";
                this.On = WUtil.FormatFriendlyUserActionTime(deploy.DeployedBy_User_Name, deploy.Deployment_Date, DateTimeFormat.Full);

                // Builds the detail text from whichever of target and application are present. For
                // example, target "web01" and application "deployer" give " to web01 using
                // deployer", and if both are empty the text is empty.
                var descBuilder = new StringBuilder();
                if (!string.IsNullOrEmpty(deploy.DeploymentTarget_Name))
                {
                    descBuilder.Append(" to ");
                    descBuilder.Append(deploy.DeploymentTarget_Name);
                }
                if (!string.IsNullOrEmpty(deploy.Application_Name))
                {
                    descBuilder.Append(" using ");
                    descBuilder.Append(deploy.Application_Name);
                }

                // The StringBuilder itself is used as the detail object when there is no link or
                // description to wrap it in.
                object descControl = descBuilder;

                // Only absolute http or https URLs turn the text into a link that opens in a new
                // tab. Any other value leaves the text unlinked.
                if (!string.IsNullOrEmpty(deploy.Url_Text) && IsWebUrl(deploy.Url_Text))
                {
                    descControl = new A(descBuilder) { Href = deploy.Url_Text, Target = "_blank" };
                }

                // The description goes below the target/application text, which is placed in its
                // own Div (a link too, if one was made above), and it is rendered as Markdown.
                if (!string.IsNullOrEmpty(deploy.Description_Text))
                {
                    descControl = new SimplePageControl(new Div(descControl), new MarkdownTextElement(deploy.Description_Text));
                }

                this.Detail = descControl;
            }
            public Entry(PackagePromotions_Extended promote)
            {
                this.Date = promote.Promoted_Date;
                this.Action = "Promoted";
                this.On = WUtil.FormatFriendlyUserActionTime(promote.PromotedBy_User_Name, promote.Promoted_Date, DateTimeFormat.Full);
                // Promotions and repackagings take this flag from the license state. Deployments
                // and the publish row leave it false.
                this.FreeEdition = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid;

                // Each feed name links to the package's overview in that feed. The link goes
                // through ToSecuredLink with Feed_Browse for that feed's own id.
                ISimpleControl detail = new Div(
                    "from ",
                    new A(PackageOverviewPage.BuildUrl(promote.From_Feed_Id, promote.Group_Name, promote.Package_Name, promote.Version_Text), promote.From_Feed_Name).ToSecuredLink(ProGetSecuredTask.Feed_Browse, promote.From_Feed_Id),
                    " to ",
                    new A(PackageOverviewPage.BuildUrl(promote.To_Feed_Id, promote.Group_Name, promote.Package_Name, promote.Version_Text), promote.To_Feed_Name).ToSecuredLink(ProGetSecuredTask.Feed_Browse, promote.To_Feed_Id)
                );

                // Comments are added after the from/to line only when they are non-empty.
                if (!string.IsNullOrEmpty(promote.Comments_Text))
                {
                    detail = new SimplePageControl(detail, new MarkdownTextElement(promote.Comments_Text));
                }

                this.Detail = detail;
            }
            public Entry(RepackageHistory r)
            {
                this.Date = r.Date.GetValueOrDefault().UtcDateTime;
                this.Action = "Repackaged";
                this.On = WUtil.FormatFriendlyUserActionTime(r.User, r.Date?.UtcDateTime, DateTimeFormat.Full);
                // Plain concatenation, so a null name or version adds nothing. For example, "Foo"
                // and "2.0" give "from Foo 2.0".
                this.Detail = "from " + r.FromName + " " + r.FromVersion;
                this.FreeEdition = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid;
            }
            /// <summary>
            /// Used for the publish row, where the caller has already formatted every value.
            /// </summary>
            public Entry(DateTime date, object action, object on, object detail)
            {
                this.Date = date;
                this.Action = action;
                this.On = on;
                this.Detail = detail;
            }

            private static bool IsWebUrl(string url)
            {
                // The URL is trimmed before parsing, and relative URLs fail because
                // UriKind.Absolute is required.
                return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            }

            public DateTime Date { get; }
            public object Action { get; }
            public object On { get; }
            public object Detail { get; }
            public bool FreeEdition { get; }
        }

        /// <summary>
        /// A modal form for recording one deployment of a package version. The version is named by
        /// query-string arguments, and the feed id also scopes the page through IScopedByFeed.
        /// </summary>
        [ModalPage]
        [CanonicalUrl("/packages/add-deployment")]
        [SecuredTaskRequired(ProGetSecuredTask.Package_Deployment_Write)]
        [PageTitle("Add Manual Package Deployment Record")]
        internal sealed class AddManualDeploymentPage : ProGetSimplePage, IScopedByFeed
        {
            [QueryStringArgument]
            public string PackageName { get; set; }

            [QueryStringArgument(IsOptional = true)]
            public string PackageGroup { get; set; }

            [QueryStringArgument]
            public string Version { get; set; }

            [IdQueryStringArgument]
            public FeedId FeedId { get; set; }
            int? IScopedByFeed.FeedId => this.FeedId;

            /// <summary>
            /// The argument names come from nameof on the properties, so the generated query string
            /// binds back to the same properties.
            /// </summary>
            public static string BuildUrl(FeedId feedId, string packageName, string packageGroup, string version) => HttpArgumentProvider.BuildUrl<AddManualDeploymentPage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(PackageName), packageName),
                Arg(nameof(PackageGroup), packageGroup),
                Arg(nameof(Version), version)
            );

            protected override void CreateChildControls()
            {
                // If the feed is missing or has no deployment-record feature, the modal closes
                // before any input is built.
                var feed = Feed.GetFeedOrNull(this.FeedId);
                if (feed == null || !feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.DeploymentRecords))
                {
                    this.CloseModalWindow();
                    return;
                }

                var txtApplicationName = new AhTextInput
                {
                    Placeholder = "the name of the tool used to perform deployment"
                };
                var txtTargetName = new AhTextInput
                {
                    Placeholder = "server/host name where the package was deployed to"
                };
                var txtUrl = new AhTextInput
                {
                    Placeholder = "reference url of the deployment"
                };
                var txtDescription = new AhTextInput
                {
                    Placeholder = "notes about the deployment; Markdown is supported"
                };

                // On postback, the record is stamped with the current UTC time and the signed-in
                // user's name. URL, target and notes are trimmed, and blank values become null.
                // The application name is passed exactly as typed.
                var btnAdd = new PostBackButtonLink(
                    "Add Manual Deployment Record",
                    () =>
                    {
                        DB.Packages_RecordPackageDeployment(
                            this.FeedId,
                            this.PackageName,
                            this.PackageGroup,
                            this.Version,
                            txtApplicationName.Value,
                            txtUrl.Value?.Trim().NullIf(""),
                            txtTargetName.Value?.Trim().NullIf(""),
                            DateTime.UtcNow,
                            UserContext.Current.UserInfo.Name,
                            txtDescription.Value?.Trim().NullIf(""),
                            null
                        );

                        // Closes the modal only after the record has been written.
                        this.CloseModalWindow();
                    }
                );


                // The "Deployed by:" field is bound to the application-name input. In the package
                // label, a null or empty group collapses "/" to null, so group "g" shows "g/pkg
                // 1.0" and no group shows "pkg 1.0".
                AhControls.Add(
                    this.MainContent,
                    new InfoBox(
                        InfoBoxType.Note,
                        "Deployment records should be automatically, at deployment-time. See the ",
                        PrivobexDocsLink.PackageDeployment("Package Deployment"),
                        " documentation to learn more, and see how you can track when and where this package was deployed, and by whom."
                    ),
                    new SlimFormField("Feed:", feed.FeedName),
                    new SlimFormField("Package:", (this.PackageGroup + "/").NullIf("/") + this.PackageName + " " + this.Version),
                    new SlimFormField("Deployed to:", txtTargetName),
                    new SlimFormField("Deployed by:", txtApplicationName),
                    new SlimFormField("Informational url:", txtUrl),
                    new SlimFormField("Notes:", txtDescription),

                    new ActionButtonContainer(
                        btnAdd,
                        new CloseModalButtonLink()
                    )
                );
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds.Manage;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags
{
    using Web = Privobex.Web;

    [DockerPageUrl("usage")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedContents)]
    internal sealed class ImageUsagePage : DockerTagPageBase
    {
        protected override RepositoryHeader.TagTabs TagTab => RepositoryHeader.TagTabs.Usage;

        /// <summary>
        /// Delegates to the base tag URL builder, with this page type choosing the route.
        /// </summary>
        public static string BuildUrl(FeedId feedId, string repositoryName, string tag) => DockerTagPageBase.BuildTagUrl<ImageUsagePage>(feedId, repositoryName, tag);

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();

            this.IncludeClientResource(Web.ClientResources.PrivobexLibWebCR.inedojq_actionhyperlink);
        }
        protected override async Task AddContentControlsAsync(ContentContainer content)
        {
            this.Title = this.Image.Repository_Name + ":" + this.Tag + " Usage";

            // Splits a full repository name at its last slash into an optional feed part and an
            // image part. For "library/nginx" it returns ("library", "nginx"); for "a/b/c" it
            // returns ("a/b", "c"); for "nginx" it returns (null, "nginx"); for "/nginx" the empty
            // prefix becomes null.
            static (string? FeedName, string ImageName) fss(string fullName)
            {
                var lior = fullName.LastIndexOf('/');
                if (lior < 0)
                    return (null, fullName);

                var (repoName, imageName) = (fullName[..lior], fullName[(lior + 1)..]);
                return (AH.NullIf(repoName, string.Empty), imageName);
            }

            var otherFeed = fss(this.RepositoryName);

            var deploys = DB.Packages_GetPackageDeployments(this.FeedId, this.RepositoryName, null, this.Tag).AsEnumerable();
            // A second deployment lookup runs only when the repository name has a non-empty prefix
            // before its last slash. That lookup uses the split image and feed names, and its rows
            // are appended to the first lookup's rows.
            if (this.RepositoryName != otherFeed.ImageName && !string.IsNullOrEmpty(otherFeed.FeedName))
                deploys = deploys.Concat(DB.Packages_GetPackageDeployments(this.FeedId, otherFeed.ImageName, otherFeed.FeedName, this.Tag));

            var deployTable = new AhTable(
                new AhTableHeaderRow("Host", "Name", "Url", "Deployed", "Description", "User"),
                []
            );

            // Only the 20 newest deployments are listed, but the empty check below counts every
            // deployment returned.
            foreach (var d in deploys.OrderByDescending(o => o.Deployment_Date).Take(20))
            {
                // Missing values get fallbacks: an unknown target shows an italic "unknown", a
                // missing application name shows the repository name, and a missing URL shows "-".
                // The description is rendered as Markdown.
                deployTable.AddRow(new AhTableRow(
                    (object?)d.DeploymentTarget_Name ?? new SimpleHtml.I("unknown"),
                    d.Application_Name ?? this.RepositoryName,
                    d.Url_Text != null ? new SimpleHtml.A(d.Url_Text, d.Url_Text) : "-",
                    WUtil.FormatUtcDateTime(d.Deployment_Date, DateTimeFormat.Relative),
                    new MarkdownTextElement(d.Description_Text ?? "-"),
                    d.DeployedBy_User_Name ?? ""
                ));
            }

            if (deploys.Count() == 0)
            {
                // A single cell spanning all six columns stands in for the rows when no
                // deployments exist.
                deployTable.AddRow(new AhTableRow(new AhTableCell("There is no deployment information for this container image.") { ColumnSpan = 6 }));
            }

            content.Controls.Add(new TitledContainer("Image Deployments", deployTable));

            // Both names refer to the page content itself. They are registered below for partial
            // rendering, so closing the "add record" modal or the delete action can redraw the
            // panels.
            var downloadsContainer = content;
            var advancedStatsContainer = content;

            // when dealing with ANY negotiated media type, history includes the tag, so to count those downloads we need to use the digest then add also tags that use the image digest
            var packageDownloads = (await DB.PackageDownloads_GetDownloadsAsync(this.Feed.FeedName, this.RepositoryName, this.Tag)).ToList();
            // Records logged under the image digest are added to those logged under the tag name.
            packageDownloads.AddRange(await DB.PackageDownloads_GetDownloadsAsync(this.Feed.FeedName, this.RepositoryName, this.Image.Image_Digest));

            // For local images only, records from every other tag that points to the same digest
            // are added too. The current tag is excluded case-insensitively so its records are not
            // counted twice.
            if (this.Image.IsRemote == false)
            {
                var historicalTags = (await this.Feed.GetRepositoryTagsAsync(this.RepositoryName))
                    .Where(tag => !string.Equals(tag.Tag_Name, this.Tag, StringComparison.OrdinalIgnoreCase))
                    .Where(tag => tag.Image_Digest == this.Image.Image_Digest)
                    .Select(tag => tag.Tag_Name)
                    .ToList();

                if (historicalTags.Count > 0)
                {
                    foreach (var tag in historicalTags)
                        packageDownloads.AddRange(await DB.PackageDownloads_GetDownloadsAsync(this.Feed.FeedName, this.RepositoryName, tag));
                }
            }

            // The "add record" link appears only when download statistics are enabled and the user
            // is a feed admin. Closing its modal refreshes downloadsContainer.
            var downloadsContainerComponent = new TitledContainer(new TitledContainerHeading(this.Feed.TypeInfo.PackageTypeName + " Downloads", new ModalHyperLink(AddImageManualDownloadPage.BuildUrl(this.Feed.FeedId, this.RepositoryName, this.Tag), "add record")
            {
                Visible = this.Feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatistics) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.FeedAdmin, this.Feed.FeedId),
                UpdateOnClose = downloadsContainer
            }));
            downloadsContainer.Controls.Add(downloadsContainerComponent);

            this.addDownloadsContents(downloadsContainerComponent, packageDownloads);

            this.addAdvancedStatisticsContents(advancedStatsContainer, packageDownloads);

            base.HeadContent.Add(new PartialRenderSetRegistration(downloadsContainer, advancedStatsContainer));
        }

        private void addDownloadsContents(Element content, IList<PackageDownloads> downloads)
        {
            // Statistics are visible unless the feed restricts them and the current user cannot
            // perform the feed admin task.
            var showStats = !this.Feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatisticsRestricted)
                || UserContext.Current.CanPerformTask(ProGetSecuredTask.FeedAdmin);

            // When statistics cannot be shown, one message explains why. Users allowed to see
            // statistics are told the feature is disabled on the feed; everyone else is told
            // viewing is restricted.
            if (!this.Feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatistics) || !showStats)
            {
                if (showStats)
                {
                    content.Controls.Add(new InfoBox(InfoBoxType.Information, new SimpleHtml.P("Image download statistics are not enabled on this feed."), new SimpleHtml.P(
                        "You can enable them on the ",
                        new SimpleHtml.A(ManageFeedPropertiesPage.BuildUrl(this.Feed.FeedId), "manage feed page"),
                        " or learn more about ", PrivobexDocsLink.PackageStatistics("Package Statistics"), " in our documentation."
                    )));
                }
                else
                {
                    content.Controls.Add(new InfoBox(InfoBoxType.Information, "Viewing Image Statistics is restricted to users with the Admin_ManageFeed task attribute."));
                }

                return;
            }

            if (!downloads.Any())
            {
                // With no records, the panel offers a modal link for adding manual records instead
                // of an empty table.
                content.Controls.Add(new InfoBox(new SimpleHtml.P("This image tag has no recorded downloads. ", "You can ",
                    new ModalHyperLink(AddImageManualDownloadPage.BuildUrl(this.Feed.FeedId, this.RepositoryName, this.Tag), "add manual download records if you'd like to see how the feature works."))));

                return;
            }

            var downloadsTable = new StyledTable(new StyledTableHeaderRow("Recent Downloads", "User"));
            foreach (var dl in downloads.OrderByDescending(d => d.Download_Date).Take(10))
            {
                if (LicensingInformation.IsFreeEditionOrInvalid && (!dl.IP_Address.StartsWith("127.0.0.") || dl.IP_Address == "127.0.0.1"))
                {
                    downloadsTable.Rows.Add(new StyledTableRow(
                        new InfoBlock("Date hidden")
                        {
                            BlockType = InfoBlockType.Hidden,
                            Title = "Date not displayed on ProGet Free Edition for this IP Address."
                        },
                        new StyledTableCell(new SimpleHtml.I("«hidden username»"), " at ", new SimpleHtml.I("«hidden IP»"))
                    ));
                    // Skips the full row, so a masked record never exposes its date, user or IP.
                    continue;
                }

                downloadsTable.Rows.Add(new StyledTableRow(
                    WUtil.FormatUtcDateTime(dl.Download_Date, DateTimeFormat.Full),
                    dl.User_Name + " at " + dl.IP_Address
                ));
            }

            content.Controls.Add(downloadsTable);
        }
        /// <summary>
        /// Builds the statistics panel from the same list and the same visibility gate as
        /// addDownloadsContents.
        /// </summary>
        private void addAdvancedStatisticsContents(Element content, IList<PackageDownloads> downloads)
        {
            var showStats = !this.Feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatisticsRestricted)
                || UserContext.Current.CanPerformTask(ProGetSecuredTask.FeedAdmin);

            if (!this.Feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatistics) || !showStats)
                return;

            var statsContainer = new TitledContainer("Advanced Image Statistics");
            content.Controls.Add(statsContainer);
            // From here on, every control goes inside the titled statistics container rather than
            // the page content.
            content = statsContainer;

            bool hasFake = false;
            int suppressedCount = 0;

            if (LicensingInformation.IsFreeEditionOrInvalid)
            {
                var originalCount = downloads.Count;
                downloads = downloads.Where(d => d.IP_Address.StartsWith("127.0.0.") && d.IP_Address != "127.0.0.1").ToList();

                suppressedCount = originalCount - downloads.Count;

                hasFake = downloads.Count > 0;
                // This also holds when there were no records at all (0 equals 0), so an empty list
                // shows the warning instead of statistics.
                if (originalCount == suppressedCount)
                {
                    content.Controls.Add(new InfoBox(InfoBoxType.Warning,
                        new SimpleHtml.P(new SimpleHtml.B("No download records available for statistics.")),
                        new SimpleHtml.P(
                            "ProGet Free only aggregates information from 127.0.0.x addresses (except 127.0.0.1). ",
                            "You can ", new ModalHyperLink(AddImageManualDownloadPage.BuildUrl(this.Feed.FeedId, this.RepositoryName, this.Tag), "add manual download records"),
                            " using these addresses if you'd like to see how the feature works."
                        )
                    ));
                    return;
                }
            }
            else
            {
                // On a licensed edition nothing is filtered; hasFake only notes whether
                // manual-style 127.0.0.x records are present.
                hasFake = downloads.Any(d => d.IP_Address.StartsWith("127.0.0.") && d.IP_Address != "127.0.0.1");
            }

            // Wraps a displayed value in a warning block only when filtered records exist on a
            // free or invalid license. With the example above, the title reads "using only 3 / 10
            // records"; otherwise the value is returned unchanged.
            static object freeWarn(bool hasFake, bool isLicensed, object v, int sup, int count) =>
                hasFake && isLicensed
                    ? new InfoBlock(v)
                    {
                        BlockType = InfoBlockType.Warning,
                        Solid = false,
                        Title = $"ProGet Free is using only {count} / {sup + count} records to generate this information."
                    }
                    : v;

            // Averages downloads over the days that have at least one download, so empty days are
            // not counted. Three downloads on one day and one on another give 2.0, and an empty
            // list falls back to a single zero group, giving 0.0.
            var averageUsage = downloads
                .Select(d => d.Download_Date.Date)
                .GroupBy(d => d)
                .Select(g => new { Date = g.Key, Count = g.Count() })
                .DefaultIfEmpty(new { Date = DateTime.MinValue, Count = 0 })
                .Average(a => a!.Count);

            content.Controls.Add(new InfoBox(
                new SimpleHtml.P(
                    $"{this.RepositoryName}:{this.Tag} is downloaded ",
                    freeWarn(hasFake, LicensingInformation.IsFreeEditionOrInvalid, $"{averageUsage:N1} times per day", suppressedCount, downloads.Count),
                    " on average."
                )
            ));

            var mostCommonUsers = new StyledTable(new StyledTableHeaderRow("Most Common Users", "Count"))
            {
                Class = "most-common-table"
            };

            // User names are grouped case-insensitively, and each group shows its first spelling
            // encountered, most frequent first.
            var groupedUsers = downloads
                .GroupBy(d => d.User_Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { UserName = g.Key, Count = g.Count() })
                .OrderByDescending(a => a.Count);

            foreach (var usr in groupedUsers)
                mostCommonUsers.Rows.Add(new StyledTableRow(freeWarn(hasFake, LicensingInformation.IsFreeEditionOrInvalid, usr.UserName, suppressedCount, downloads.Count), usr.Count));

            content.Controls.Add(mostCommonUsers);

            var mostCommonAgents = new StyledTable(new StyledTableHeaderRow("Most Common User Agents", "Count"))
            {
                Class = "most-common-table"
            };

            // User agents are grouped case-insensitively in the same way.
            var groupedAgents = downloads
                .GroupBy(d => d.UserAgent_Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { UserAgent = g.Key, Count = g.Count() })
                .OrderByDescending(a => a.Count);

            foreach (var gg in groupedAgents)
                mostCommonAgents.Rows.Add(new StyledTableRow(freeWarn(hasFake, LicensingInformation.IsFreeEditionOrInvalid, gg.UserAgent, suppressedCount, downloads.Count), gg.Count));

            content.Controls.Add(mostCommonAgents);

            // Feed admins get a notice and a delete button when manual-style records exist. The
            // first paragraph shows only on a licensed edition, the second only on a free or
            // invalid one. The button refreshes the statistics container when it completes.
            if (hasFake && UserContext.Current.CanPerformTask(ProGetSecuredTask.FeedAdmin, this.Feed.FeedId))
            {
                content.Controls.Add(new InfoBox(InfoBoxType.Warning,
                    new SimpleHtml.P("There appear to be manually added records from 127.0.0.x addresses (except 127.0.0.1).") { Visible = !LicensingInformation.IsFreeEditionOrInvalid },
                    new SimpleHtml.P(
                        new SimpleHtml.B($"Only {downloads.Count}/{suppressedCount + downloads.Count} download records were used to generate statistics."),
                        "ProGet Free only aggregates information from 127.0.0.x addresses (except 127.0.0.1). ",
                        "You can ", new ModalHyperLink(AddImageManualDownloadPage.BuildUrl(this.Feed.FeedId, this.RepositoryName, this.Tag), "add manual download records"),
                        " using these addresses if you'd like to see how the feature works."
                    ) { Visible = LicensingInformation.IsFreeEditionOrInvalid },
                    new ActionButtonContainer(
                        new ActionButtonLink(ActionHandlerDirective.Create(DeleteManualRecords, this.Feed.FeedName, this.RepositoryName, this.Tag), "Delete 127.0.0.x Records")
                        {
                            UpdateOnClose = content
                        }
                    )
                ));
            }
        }

        /// <summary>
        /// Ajax action behind the delete button, restricted to feed admins. It removes the records
        /// the database call deletes for the given feed, repository and tag.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.FeedAdmin)]
        private static void DeleteManualRecords(string Feed_Name, string Repository_Name, string Tag)
        {
            DB.PackageDownloads_DeleteFakeDownloads(Feed_Name, Repository_Name, Tag);
        }

        protected override void AddSideBySideResources() => base.IncludeClientResource(new Web.ClientResources.StylesheetResource("/pages/docker/repositories/tags/imageusagepage.cs.css"));

        /// <summary>
        /// Modal form for adding one manual download record to the current feed, repository and
        /// tag.
        /// </summary>
        [ModalPage]
        [CanonicalUrl("/containers/add-download")]
        [SecuredTaskRequired(ProGetSecuredTask.FeedAdmin)]
        [PageTitle("Add Manual Download Record")]
        internal sealed class AddImageManualDownloadPage : ProGetSimplePage, IScopedByFeed
        {
            [QueryStringArgument]
            public string RepositoryName { get; set; }
            [QueryStringArgument]
            public string Tag { get; set; }
            [IdQueryStringArgument]
            public FeedId FeedId { get; set; }
            /// <summary>
            /// Exposes the feed id through IScopedByFeed, which uses a nullable integer.
            /// </summary>
            int? IScopedByFeed.FeedId => this.FeedId;

            public static string BuildUrl(FeedId feedId, string repositoryName, string tag) => BuildUrl<AddImageManualDownloadPage>(Arg("FeedId", feedId), Arg("RepositoryName", repositoryName), Arg("Tag", tag));

            protected override void CreateChildControls()
            {
                var feed = ProGet.Feeds.Feed.GetFeed(this.FeedId);
                // The modal closes immediately when the feed does not have download statistics
                // enabled.
                if (!feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatistics))
                {
                    this.CloseModalWindow();
                    return;
                }

                var ipAddr = LicensingInformation.IsFreeEditionOrInvalid ? "127.0.0.2" : this.Context.Request.GetClientIPAddress();
                if (ipAddr == "127.0.0.1")
                    ipAddr = "127.0.0.2";

                // Defaults to the signed-in user's name, or the anonymous user's name when there
                // is none.
                var txtUsername = new AhTextInput
                {
                    Value = UserContext.Current.UserInfo.Name ?? UserDirectory.AnonymousUser.Name,
                    Required = true
                };
                var txtIpAddress = new AhTextInput
                {
                    Value = ipAddr
                };
                var txtUserAgent = new AhTextInput
                {
                    Value = this.Context.Request.UserAgent
                };

                // On postback, the record is saved with whatever values are in the three fields,
                // which the user may have edited, and the modal closes.
                var btnSave = new PostBackButtonLink("Add Manual Download", () =>
                {
                    DB.PackageDownloads_AddDownload(feed.FeedName, this.RepositoryName, this.Tag, txtUsername.Value, txtIpAddress.Value, txtUserAgent.Value);
                    this.CloseModalWindow();
                });

                // Exactly one of the two explanatory boxes is visible, depending on whether the
                // license is free or invalid.
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Information,
                        PrivobexDocsLink.PackageStatistics("Image Statistics"), " are not available in ProGet Free edition, but individual image downloads are still being recorded, ",
                        "and you can add manual download records. ProGet Free will, however, display statistics for downloads from all 127.0.0.x addresses (except 127.0.0.1), ",
                        "so feel free to add these records to see what it'd look like. It's easy to delete them later."
                    ) { Visible = LicensingInformation.IsFreeEditionOrInvalid },

                    new InfoBox(InfoBoxType.Information,
                        "Individual image downloads are being recorded, but you can manually download records if needed. To test this feature, feel free to add records from ",
                        "127.0.0.2 and up (such as 127.0.0.3). There will be a button to delete all of them if needed."
                    ) { Visible = !LicensingInformation.IsFreeEditionOrInvalid },

                    new SlimFormField("Feed:", feed.FeedName),
                    new SlimFormField("Package:", this.RepositoryName + ":" + this.Tag),
                    new SlimFormField("Username:", txtUsername),
                    new SlimFormField("IP Address:", txtIpAddress),
                    new SlimFormField("User Agent:", txtUserAgent),

                    new ActionButtonContainer(btnSave, new CloseModalButtonLink())
                );
            }
        }
    }
}

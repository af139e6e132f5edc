/*
 * Renders a package's vulnerabilities page along one of two paths. For most feeds it looks up the
 * vulnerabilities recorded against the package version and lists each one with its severity,
 * assessment and expiry. For Helm feeds it reads the container images referenced in the chart's
 * values.yaml instead. For each image it reports whether the image can be checked, whether layer
 * scanning is on in its Docker feed, and how many vulnerabilities were found. Both paths add a
 * single explanatory row when the table ends up empty, and both wrap the table in a titled
 * container.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;


namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [PackagePageUrl("vulnerabilities")]
    [SecuredTaskRequired(ProGetSecuredTask.PromotePackages)]
    internal class PackageVulnerabilitiesPage : PackagePageBase
    {
        [QueryStringArgument(IsOptional = true)]
        public bool BulkEdit { get; set; }

        protected override string WhiteLabelClasses => "package-vulnerabilities";

        public static string BuildUrl(FeedId feedId, BrowsablePackageId package) => BuildPackageUrl<PackageVulnerabilitiesPage>(feedId, package);
        /// <summary>
        /// The BulkEdit query argument is appended only when bulkAssess is true. With false, the
        /// result is the same URL the two-argument overload returns.
        /// </summary>
        public static string BuildUrl(FeedId feedId, BrowsablePackageId package, bool bulkAssess) => BuildPackageUrl<PackageVulnerabilitiesPage>(feedId, package) + (bulkAssess ? "?BulkEdit=True" : string.Empty);

        protected override Task AddContentControlsAsync(ContentContainer content)
        {
            this.Title = this.Package.Title + " Vulnerabilities";

            // For a Helm chart, the result comes from the images it references rather than from
            // the package itself. This path returns that async task, and the rest of the method is
            // skipped.
            if (this.Feed is HelmFeed)
                return this.AddHelmContentControlsAsync(content);

            var tblVulnerabilities = new AhTable();
            // The lookup key uses the normalized unique string form of the version rather than the
            // version object itself.
            var pvid = new PackageVersionId(new PackageNameId(this.Package.Feed.FeedType, this.Package.Name, this.Package.Group), this.Package.Version.ToNormalizedUniqueString());
            tblVulnerabilities.AddHeaderRow(new AhTableHeaderRow("Title", "Severity", "Assessment", "Expires"));
            // Each vulnerability becomes one row whose title links to the details page. The feed,
            // name, group and version are passed in so that the details page knows this package's
            // context.
            foreach (var vul in VulnerabilityMan.GetVulnerabilitiesForPackageVersion(pvid))
            {
                tblVulnerabilities.AddRow(
                    new AhTableRow(
                    new VulnerabilityLink(VulnerabilityDetailsPage.BuildUrl(vul.VulnerabilityInfo.Pgvd_Id, this.Feed.FeedId, this.PackageName, this.PackageGroup, this.PackageVersion), vul.VulnerabilityInfo),
                    new CvssScoreDisplay(vul.VulnerabilityInfo),
                    new VulnerabilityAssessmentStatus(vul.VulnerabilityInfo),
                    !vul.VulnerabilityInfo.Expiry_Date.HasValue ? "-" : WUtil.FormatUtcDateTime(vul.VulnerabilityInfo.Expiry_Date, DateTimeFormat.DateOnly)
                    )
                );
            }
            // When the lookup returned nothing, one italic message row fills the body so the table
            // is not blank.
            if (tblVulnerabilities.Body.Rows.Count == 0)
            {
                tblVulnerabilities.AddRow(
                    new AhTableRow(
                        new AhTableCell(new I("This package has no known vulnerabilities.")) { ColumnSpan = 5 }
                    )
                );
            }
            content.Controls.Add(
                new TitledContainer("Vulnerabilities in " + this.Package.Title, tblVulnerabilities)
            );

            // The non-Helm path does all its work synchronously, so an already completed task is
            // returned.
            return Task.CompletedTask;
        }

        private async Task AddHelmContentControlsAsync(ContentContainer content)
        {
            var feed = (HelmFeed)this.Feed;
            var tblImages = new AhTable(new AhTableHeaderRow("Repository", "Tag", ""));
            // The request's cancellation token is passed through, so reading the chart's
            // values.yaml stops if the request is cancelled.
            foreach (var image in await feed.GetContainerImagesFromValuesYamlAsync((IHelmChart)this.Package.StandardCanonicalPackage, this.Context.CancellationToken))
            {
                // The repository becomes a link to the tag overview, labelled with the feed's
                // ProGet base URL plus the repository name, only when the image resolved to a feed
                // name. Otherwise the bare repository name is shown.
                var repositoryCell = image.FeedName != null 
                    ? (object)new A(TagOverviewPage.BuildUrl(image.FeedId!.Value, image.RepositoryName, image.Tag), Feed.GetFeed(image.FeedId!.Value).ProGetBaseUrl + image.RepositoryName)
                    : image.RepositoryName;
                object tagCell = !string.IsNullOrEmpty(image.Tag) ? (object)image.Tag : new I("not specified");
                InfoBlock assessment;
                DockerImages_Extended img;
                List<PgvdVulnerabilities_Extended> vuls;

                // The checks run in order, so each later step only happens when the earlier ones
                // pass. The Docker feed is loaded only when the image has a feed id and a tag, and
                // the image is fetched only when layer scanning is enabled.
                if (!image.FeedId!.HasValue || string.IsNullOrEmpty(image.Tag))
                {
                    assessment = new InfoBlock(InfoBlockType.Warning, "Images Unknown") { Solid = false, Title = "Container images must be referenced by tag and be in ProGet to detected vulnerabilities" };
                }
                else
                {
                    var dockerFeed = DockerFeed.GetDockerFeed(image.FeedId!.Value);
                    if (!dockerFeed.FeedConfig.EnableLayerScanning)
                    {
                        assessment = new InfoBlock(InfoBlockType.Gray, "Scanning Not Enabled") { Solid = false, Title = "Layer scanning not enabled on " + dockerFeed.FeedName + " feed" };
                    }
                    else
                    {
                        img = await dockerFeed.GetImageAsync(image.RepositoryName, image.Tag);
                        if (img == null)
                        {
                            assessment = new InfoBlock(InfoBlockType.Warning, "Images Not Found") { Solid = false, Title = "Container image not found in ProGet" };
                        }
                        else
                        {
                            (vuls, _, _) = await dockerFeed.GetImageVulnerabilitiesAsync(img.DockerImage_Id);
                            // Only the vulnerability list from the returned tuple is used. For
                            // example, three entries display a gray "3 Vulnerabilities", while
                            // zero entries display a green "No Vulnerabilities Found".
                            if (vuls.Count == 0)
                            {
                                assessment = new InfoBlock(InfoBlockType.Green, "No Vulnerabilities Found");
                            }
                            else
                            {
                                assessment = new InfoBlock(InfoBlockType.Gray, $"{vuls.Count} Vulnerabilities");
                            }
                        }
                    }
                }

                tblImages.AddRow(new AhTableRow(
                    repositoryCell, 
                    tagCell, 
                    assessment
                ));
            }

            // Which empty-state message appears depends on whether the package file is local or
            // cached. Its message is that otherwise the images cannot be detected.
            if (tblImages.Body.Rows.Count == 0)
            {
                if (this.Package.IsCached || this.Package.IsLocal)
                    tblImages.AddRow(new AhTableRow(new AhTableCell("No container images found in values.yaml file.") { ColumnSpan = 2 }));
                else
                    tblImages.AddRow(new AhTableRow(new AhTableCell("Package file must be local or cached to detect vulnerable container usage.") { ColumnSpan = 2 }));
            }


            // The Helm path ends by adding the same kind of titled container as the standard path.
            content.Controls.Add(
                new TitledContainer("Vulnerabilities in " + this.Package.Title, tblImages)
            );
        }
    }
}

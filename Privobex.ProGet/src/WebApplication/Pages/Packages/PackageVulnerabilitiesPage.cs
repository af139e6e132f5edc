/*
 * Renders the vulnerabilities view for one package version. For most feeds it looks up the
 * vulnerabilities recorded for the package's PURL with its qualifier removed, and lists each one
 * in a three-column table with a details link, a score display and an assessment status. For Helm
 * feeds it reads the container images referenced in the chart's values.yaml instead. For each
 * image it reports whether a vulnerability check was possible and, if so, how many vulnerabilities
 * the matching Docker feed image has. Both paths finish by adding one titled container holding the
 * table to the page content.
 */
using Privobex.ExecutionEngine.Executer;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[PackagePageUrl("vulnerabilities")]
[SecuredTaskRequired(ProGetSecuredTask.ViewPkgsInFeed)]
internal class PackageVulnerabilitiesPage : PackagePageBase
{
    [QueryStringArgument(IsOptional = true)]
    public bool BulkEdit { get; set; }

    protected override string WhiteLabelClasses => "package-vulnerabilities";

    /// <summary>
    /// The URL comes from the base helper using the "vulnerabilities" segment declared on the
    /// class.
    /// </summary>
    public static string BuildUrl(FeedId feedId, PackageVersionId package) => BuildPackageUrl<PackageVulnerabilitiesPage>(feedId, package);

    protected override Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = $"{this.Package.DisplayName} {this.Package.Version} Vulnerabilities";
        // The Helm path returns its own async task, which lets the general path stay synchronous
        // and return Task.CompletedTask.
        if (this.PackageFeed is HelmFeed helmFeed)
            return AddHelmContentControlsAsync(content);

        var table = new AhTable();
        // Removing the qualifier means vulnerabilities match on the package identity and version
        // whatever qualifier the package carries.
        var package = this.Package.PUrl.WithoutQualifier();
        table.AddHeaderRow(new AhTableHeaderRow("Title", "Category", "Assessment"));

        foreach (var vuln in VulnerabilityMan.EnumerateVulnerabilitiesForPackageVersion(package))
        {
            table.AddRow(new AhTableRow(
                new VulnerabilityLink(VulnerabilityDetailsPage.BuildUrl(vuln.PgvdId, feedId: this.PackageFeed.FeedId, packageName: this.PackageName, packageGroup: this.PackageGroup, packageVersion: this.PackageVersion), vuln),
                new PvrsScoreDisplay(vuln, feedId: this.FeedData.Feed_Id),
                new VulnerabilityAssessmentStatus(vuln, feedId: this.FeedData.Feed_Id)
            ));
        }

        // An empty result still shows one row, spanning all three header columns, so the table
        // never renders with no body.
        if (table.Body.Rows.Count == 0)
            table.AddRow(new AhTableRow(new AhTableCell(new I("This package has no known vulnerabilities.")) { ColumnSpan = 3 }));

        content.Controls.Add(new TitledContainer(title: $"Vulnerabilities in {this.Package.DisplayName} {this.Package.Version}", content: table));
        return Task.CompletedTask;
    }

    private async Task AddHelmContentControlsAsync(ContentContainer content)
    {
        // This cast only holds because AddContentControlsAsync calls this method after checking
        // that PackageFeed is a HelmFeed.
        var helmFeed = (HelmFeed)this.PackageFeed!;

        // The unlabeled third column holds the status block built for each image.
        var tblImages = new AhTable(new AhTableHeaderRow("Repository", "Tag", ""));

        foreach (var img in await helmFeed.GetContainerImagesFromValuesYamlAsync((IHelmChart)this.Package, this.Context.CancellationToken))
        {
            object repository;
            // The null-forgiving operators rely on FeedId and Tag being set whenever FeedName is.
            // The link text is the feed's base URL followed by the repository name.
            if (img.FeedName != null)
                repository = new SimpleHtml.A(Docker.Repositories.Tags.TagOverviewPage.BuildUrl(img.FeedId!.Value, img.RepositoryName!, img.Tag!), Feed.GetFeed(img.FeedId.Value).ProGetBaseUrl + img.RepositoryName);
            else
                repository = img.RepositoryName;

            object tag;
            if (!string.IsNullOrEmpty(img.Tag))
                tag = img.Tag;
            else
                tag = new I("not specified");


            InfoBlock infoBlock;
            // The checks run from cheapest to most expensive: an image with no feed or no tag
            // cannot be looked up, so the feed's scanning setting and the image lookup are only
            // reached once both are known.
            if (img.FeedId == null || string.IsNullOrEmpty(img.Tag))
            {
                infoBlock = new InfoBlock(InfoBlockType.Information, innerHtml: "Images Unknown") { Solid = false, Title = "Container images must be referenced by tag and be in ProGet to detected vulnerabilities" };
            }
            else
            {
                var fdDocker = Privobex.ProGet.Feeds.Docker.DockerFeed.GetDockerFeed(img.FeedId.Value);
                if (!fdDocker.FeedConfig.EnableLayerScanning)
                {
                    infoBlock = new InfoBlock(InfoBlockType.Warning, innerHtml: "Scanning Not Enabled") { Solid = false, Title = $"Layer scanning not enabled on {fdDocker.FeedName} feed" };
                }
                else
                {
                    var imageData = await fdDocker.GetImageAsync(img.RepositoryName!, img.Tag, false, false);
                    if (imageData == null)
                    {
                        infoBlock = new InfoBlock(InfoBlockType.Information, innerHtml: "Images Not Found") { Solid = false, Title = $"Container image not found in ProGet" };
                    }
                    else
                    {
                        // The list is materialized so its count can choose between the success
                        // block and the warning block.
                        var vulns = VulnerabilityMan.EnumerateVulnerabilitiesForImage(imageData.DockerImage_Id).ToList();
                        if (vulns.Count == 0)
                        {
                            infoBlock = new InfoBlock(InfoBlockType.Success, innerHtml: "No Vulnerabilities Found");
                        }
                        else
                        {
                            infoBlock = new InfoBlock(InfoBlockType.Warning, innerHtml: $"{vulns.Count} Vulnerabilities");
                        }
                    }
                }
            }

            tblImages.AddRow(new AhTableRow(repository, tag, infoBlock));
        }

        // With no image rows, remote packages get a different message than local ones, because
        // their chart file is not stored locally to be read.
        if (tblImages.Body.Rows.Count == 0)
        {
            if (this.Package.PackageState != FeedPackageState.Remote)
                tblImages.AddRow(new AhTableRow(new AhTableCell("No container images found in values.yaml file.") { ColumnSpan = 2 }));
            else
                tblImages.AddRow(new AhTableRow(new AhTableCell("Package file must be local or cached to detect vulnerable container usage.") { ColumnSpan = 2 }));
        }

        content.Controls.Add(new TitledContainer(title: $"Vulnerabilities in {this.Package.DisplayName} {this.Package.Version}", content: tblImages));
    }


}

/*
 * Renders a package's dependencies, one titled section per dependency group, each a Name/Version
 * table. A dependency links to its overview page in the same feed when it carries a
 * PackageVersionId; otherwise it shows as plain text. A package with no groups gets a single "no
 * dependencies" section. Every path ends by adding an "Associated Container Images" table, but
 * only for locally stored charts in a Helm feed, with images read from the chart's values.yaml.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using A = Privobex.Web.Controls.SimpleHtml.A;
using I = Privobex.Web.Controls.SimpleHtml.I;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[PackagePageUrl("dependencies")]
[SecuredTaskRequired(ProGetSecuredTask.FeedView)]
internal class PackageDependenciesPage : PackagePageBase
{
    protected override string WhiteLabelClasses => "package-dependencies";

    public static string BuildUrl(FeedId feedId, PackageVersionId package) => BuildPackageUrl<PackageDependenciesPage>(feedId, package);

    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = this.Package.DisplayName + ' ' + this.Package.Version + " Dependencies";

        var groups = this.Package.DependencyGroups;
        // Null and empty are treated alike, and the container-image section is still added before
        // returning early.
        if (groups is null || groups.Count == 0)
        {
            content.Controls.Add(new TitledContainer("Dependencies", new I("no dependencies")));
            await AddAssociatedContainerImages(content);
            return;
        }

        foreach (var group in groups)
        {
            // Materialised once so the emptiness check and the row loop read the same items.
            List<IDisplayableDependency>? dependencies = group.Dependencies?.ToList();
            if (dependencies is null || dependencies.Count == 0)
            {
                // An empty group is still shown under its own title, falling back to
                // "Dependencies" when it has none.
                content.Controls.Add(new TitledContainer(group.Title ?? "Dependencies", new I("no dependencies")));
            }
            else
            {
                StyledTable tblDependencies = new(new StyledTableHeaderRow("Name", "Version"));

                foreach (var dependency in dependencies)
                {
                    if (dependency.PackageVersionId is not null)
                    {
                        // The link uses this page's feed id, so the dependency is looked up in the
                        // same feed as the package.
                        tblDependencies.Rows.Add(new StyledTableRow([new A(PackageOverviewPage.BuildUrl(this.PackageFeed.FeedId, dependency.PackageVersionId), dependency.DisplayName), dependency.DisplayVersion ?? string.Empty]));
                    }
                    else
                    {
                        tblDependencies.Rows.Add(new StyledTableRow([dependency.DisplayName, dependency.DisplayVersion ?? string.Empty]));
                    }
                }

                content.Controls.Add(new TitledContainer(group.Title ?? "Dependencies", tblDependencies));
            }
        }

        await AddAssociatedContainerImages(content);
    }

    private async Task AddAssociatedContainerImages(ContentContainer content)
    {
        // Images are read only for charts stored locally in a Helm feed; otherwise the section is
        // omitted entirely.
        if (this.PackageFeed is not HelmFeed helmFeed || this.Package.PackageState != FeedPackageState.Local)
            return;

        var tblImages = new AhTable(new AhTableHeaderRow("Repository", "Tag"));

        // The cast relies on local packages in a Helm feed being IHelmChart instances.
        var images = await helmFeed.GetContainerImagesFromValuesYamlAsync((IHelmChart)this.Package, this.Context.CancellationToken);

        foreach (var img in images)
        {
            tblImages.AddRow(new(
                img.FeedName is not null
                    ? new A(Docker.Repositories.Tags.TagOverviewPage.BuildUrl(img.FeedId!.Value, img.RepositoryName, img.Tag), Feed.GetFeed(img.FeedId!.Value).ProGetBaseUrl + img.RepositoryName)
                    : img.RepositoryName,
                img.Tag
            ));
        }

        // A placeholder row spanning both columns keeps the section visible when values.yaml names
        // no images.
        if (tblImages.Body.Rows.Count == 0)
        {
            tblImages.AddRow(new(new AhTableCell("No container images found in values.yaml file.") { ColumnSpan = 2 }));
        }

        content.Controls.Add(
            new TitledContainer(
                new TitledContainerHeading("Associated Container Images", PrivobexDocsLink.HelmContainerImages()),
                tblImages
            )
        );
    }
}

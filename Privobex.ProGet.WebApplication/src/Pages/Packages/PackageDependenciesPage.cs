/*
 * Builds a package's dependencies page. It loads the package's dependency groups and adds one
 * titled table per group, or a "no dependencies" placeholder. It then appends a section listing
 * the container images found in a Helm chart's values.yaml. That image section is attempted on
 * both the empty path and the populated path, but it only appears for local packages in a Helm
 * feed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.Packages;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;
using Privobex.ProGet.WebApplication.Pages.Packages.Versions;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [PackagePageUrl("dependencies")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedView)]
    internal class PackageDependenciesPage : PackagePageBase
    {
        protected override string WhiteLabelClasses => "package-dependencies";

        public static string BuildUrl(FeedId feedId, BrowsablePackageId package) => BuildPackageUrl<PackageDependenciesPage>(feedId, package);

        protected override async Task AddContentControlsAsync(ContentContainer content)
        {
            this.Title = this.Package.Title + " Dependencies";

            var dependencyGroups = await this.Package.GetDependenciesAsync();
            // A null result and an empty result are treated alike: one "Dependencies" placeholder
            // is shown. The early return still runs the image section, so a Helm chart with no
            // dependencies keeps it.
            if (dependencyGroups is null || dependencyGroups.Count == 0)
            {
                content.Controls.Add(
                    new TitledContainer(
                        "Dependencies",
                        new I("no dependencies")
                    )
                );
                await AddAssociatedContainerImages(content);
                return;
            }

            foreach (var g in dependencyGroups)
            {
                // The group's dependencies are materialized once so the count check and the row
                // loop share one enumeration. A null or empty group gets a placeholder under its
                // own title, or under "Dependencies" when the title is null.
                var dependencies = g.Dependencies?.ToList();
                if (dependencies is null || dependencies.Count == 0)
                {
                    content.Controls.Add(
                        new TitledContainer(
                            g.Title ?? "Dependencies",
                            new I("no dependencies")
                        )
                    );
                    continue;
                }

                var table = new StyledTable(
                    new StyledTableHeaderRow(
                        new object[] { "Name", "Version" }
                    )
                );

                foreach (var d in dependencies)
                {
                    // A linked dependency becomes an anchor. When the linked package has no
                    // version, the anchor goes to the version list for its group and name;
                    // otherwise it goes to that exact package's overview. A missing display
                    // version becomes an empty cell so every row keeps two columns.
                    if (d.LinkedPackage != null)
                    {
                        table.Rows.Add(
                            new StyledTableRow(
                                new A(
                                    d.LinkedPackage.Version is null
                                    ? ListPackageVersionsPage.BuildUrl(this.Feed.FeedId, d.LinkedPackage.Group, d.LinkedPackage.Name)
                                    : PackageOverviewPage.BuildUrl(this.Feed.FeedId, d.LinkedPackage),
                                    d.DisplayName
                                ),
                                d.DisplayVersion ?? string.Empty
                            )
                        );
                    }
                    else
                    {
                        // An unlinked dependency is shown as plain text in the same two-column
                        // layout.
                        table.Rows.Add(
                            new StyledTableRow(
                                d.DisplayName,
                                d.DisplayVersion ?? string.Empty
                            )
                        );
                    }
                }

                content.Controls.Add(
                    new TitledContainer(
                        g.Title ?? "Dependencies",
                        table
                    )
                );
            }

            // The image section follows all dependency tables.
            await this.AddAssociatedContainerImages(content);
        }

        private async Task AddAssociatedContainerImages(ContentContainer content)
        {
            // The pattern match both filters to Helm feeds and binds the feed for the image
            // lookup. Any other feed, or a package that is not local, adds nothing.
            if (this.Feed is not HelmFeed f || !this.Package.IsLocal)
            {
                return;
            }

            AhTable tblImages = new(new AhTableHeaderRow(["Repository", "Tag"]));
            // The page's cancellation token is passed to the values.yaml scan. The cast requires
            // the package's canonical form to be an IHelmChart, and throws if it is not.
            foreach (var image in await f.GetContainerImagesFromValuesYamlAsync((IHelmChart)this.Package.StandardCanonicalPackage, this.Context.CancellationToken))
            {
                tblImages.AddRow(
                    new AhTableRow(
                        image.FeedName is not null ? (object)new A(TagOverviewPage.BuildUrl(image.FeedId, image.RepositoryName, image.Tag), Feed.GetFeed(image.FeedId).ProGetBaseUrl + image.RepositoryName) : image.RepositoryName,
                        image.Tag
                    )
                );
            }

            // A single cell spanning both columns keeps the section visible with an explanation
            // when no images were found.
            if (tblImages.Body.Rows.Count == 0)
            {
                tblImages.AddRow(
                    new AhTableRow(
                        new AhTableCell(
                            "No container images found in values.yaml file."
                        )
                        {
                            ColumnSpan = 2
                        }
                    )
                );
            }
            content.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Associated Container Images", PrivobexDocsLink.HelmContainerImages("learn more")),
                    tblImages
                )
            );
        }
    }
}

/*
 * Renders the packages tab for a Docker image tag. It loads the image's package rows from the
 * database, collapses repeated rows for the same package version, sorts them and shows them in a
 * table. The vulnerability column depends on three things: the feed's features, the license and
 * whether layer scanning is on. When the page has a single sub-image, that sub-image's packages
 * are listed instead of the parent image's.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Web;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;

[DockerPageUrl("packages")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
internal sealed class ListImagePackagesPage : DockerTagPageBase
{
    protected override RepositoryHeader.TagTabs TagTab => RepositoryHeader.TagTabs.Packages;
    protected override bool SupportsCachedImages => true;

    public static string BuildUrl(FeedId feedId, string repositoryName, string tag) => BuildTagUrl<ListImagePackagesPage>(feedId, repositoryName, tag);

    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        var image = this.SingleSubImage ?? this.Image;

        this.Title = this.Repository.Repository_Name + ":" + this.Tag + " Packages";

        var showVulnerabilities = this.Feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning);

        // Grouping by PackageVersion_Id keeps only the first row of each package version, so a
        // version returned several times is shown once. Rows are then sorted by name, group,
        // version and qualifier, in that key order.
        var packages = DB.DockerImages_GetImagePackages(image.DockerImage_Id)
            .GroupBy(ip => ip.PackageVersion_Id, (_, pg) => (pg: pg, p: pg.First()))
            .OrderBy(a => a.p.Package_Name).ThenBy(a => a.p.PackageGroup_Name).ThenBy(a => a.p.Package_Version).ThenBy(a => a.p.Qualifier_Text)
            .Select(a => a.p);

        // The vulnerability cell follows this order. If the feed lacks vulnerability scanning, the
        // cell is null and the header is hidden. Otherwise the free, edge-node or invalid license
        // shows "Hidden". Otherwise disabled layer scanning shows "Disabled". Otherwise the count
        // is shown. The (object) cast gives the conditional branches a common type.
        var packagesTable = new AhTable(
            new AhTableHeaderRow(
                "Package",
                "Version",
                new AhTableHeaderCell("Vulnerabilities") { Class = "vulnerability-status", Visible = showVulnerabilities }
            ),
            packages.Select(p => new AhTableRow(
                FormatPackage(p.GetPUrl()),
                p.Package_Version,
                showVulnerabilities
                ? Licensing.LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
                    ? new InfoBlock(InfoBlockType.Information, "Hidden")
                    {
                        Title = "Not available on ProGet Free edition."
                    }
                    : !this.Feed.FeedConfig.EnableLayerScanning
                    ? new InfoBlock(InfoBlockType.Warning, "Disabled")
                    {
                        Title = "Layer scanning is not enabled on this feed."
                    }
                    : (object)p.Vulnerability_Count
                : null
            ))
        );

        content.Controls.Add(new TitledContainer(
            "Packages",
            packagesTable
        ));
    }

    /// <summary>
    /// Only the qualifier values are shown, not their keys. For example, group "g", name "n" and
    /// qualifier values "a" and "b" give "g/n (a, b)". No group and an empty qualifier give just
    /// "n".
    /// </summary>
    internal static string FormatPackage(PackageVersionId purl) => (purl.Name.Group != null ? purl.Name.Group + "/" + purl.Name.Name : purl.Name.Name)
        + (purl.Qualifier.IsEmpty ? "" : " (" + string.Join(", ", purl.Qualifier.Select(q => q.Value)) + ")");
}

/*
 * Lists the distinct packages recorded for one Docker image tag and, when the feed has
 * vulnerability data turned on, rates each package's vulnerability status. The page loads the
 * container's vulnerability data once, then loads the image's package rows and turns them into
 * sorted package URLs. Each row is built by two local functions. One formats the display name, and
 * the other matches the package against the loaded vulnerability data to pick a colored status
 * block.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

#nullable enable
namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags;

[DockerPageUrl("packages")]
[SecuredTaskRequired(ProGetSecuredTask.ViewPackages)]
internal sealed class ListImagePackagesPage : DockerTagPageBase
{
    protected override RepositoryHeader.TagTabs TagTab => RepositoryHeader.TagTabs.Packages;
    protected override bool SupportsCachedImages => true;

    public static string BuildUrl(FeedId feedId, string repositoryName, string tag)
        => BuildTagUrl<ListImagePackagesPage>(feedId, repositoryName, tag);

    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = this.Repository.Repository_Name + ":" + this.Tag + " Packages";

        // The vulnerability column needs three feed settings together. If any one is off, nothing
        // is fetched and an empty triple of collections stands in, so the later code never touches
        // the feed's vulnerability store.
        var showVulnerabilities = this.Feed.SupportsVulnerabilities && this.Feed.FeedConfig.EnableLayerScanning && this.Feed.FeedConfig.VulnerabilitiesEnabled;
        var vulnerabilities = showVulnerabilities ? await this.Feed.GetVulnerabilitiesForContainerAsync(this.Repository.Repository_Name, this.Tag) : ([], [], []);

        var packages = await DB.DockerImages_GetImagePackagesAsync(this.Image.DockerImage_Id);

        // Distinct drops repeated package URLs from the image's rows. The sort order is name, then
        // group, then version, then qualifier.
        var purlList = packages.Select(p => p.GetPUrl()).Distinct().OrderBy(p => p.Name.Name).ThenBy(p => p.Name.Group).ThenBy(p => p.Version).ThenBy(p => p.Qualifier);

        var table = new AhTable(
            new AhTableHeaderRow("Package", "Version", new AhTableHeaderCell("Vulnerabilities") { Class = "vulnerability-status", Visible = showVulnerabilities }),
            purlList.Select(p => new AhTableRow(GetPackageName(p), p.Version, GetVulnerabilityStatus(p)))
        );

        content.Controls.Add(new TitledContainer("Packages", table));
        return;

        string GetPackageName(PackageVersionId purl)
        {
            // For example, group "foo", name "bar" and one qualifier with value "x86_64" gives
            // "foo/bar (x86_64)". Only qualifier values are shown, not their keys, and several
            // values are joined with ", ".
            var name = purl.Name.Group != null ? purl.Name.Group + "/" + purl.Name.Name : purl.Name.Name;
            return purl.Qualifier.IsEmpty
                ? name
                : name + " (" + string.Join(", ", purl.Qualifier.Select(q => q.Value)) + ")";
        }

        InfoBlock? GetVulnerabilityStatus(PackageVersionId p)
        {
            // A null cell leaves the hidden Vulnerabilities column empty.
            if (!showVulnerabilities)
                return null;

            // A vulnerable package record matches when its name equals this package's name and its
            // affected range contains this version. The version is parsed by the feed using the
            // package URL type. Each match is paired with the vulnerabilities that share its
            // Pgvd_Id.
            var vulnPackages = vulnerabilities.Packages
                .Where(v => p.Name == v.ToPackageName() && v.AffectedVersions.IsVersionAffected(this.Feed.ParseDockerPackageVersion(p.Name.Type, p.Version)))
                .Select(v => new { Package = v, Vulnerabilities = vulnerabilities.Vulnerabilities.Where(f => f.Pgvd_Id == v.Pgvd_Id) })
                .ToList();

            InfoBlockType type;
            string title, tooltip;

            // The branches are checked in order, so a package with both a blocking and an
            // unassessed vulnerability is shown as Severe.
            if (vulnPackages.Count == 0)
            {
                type = InfoBlockType.Success;
                title = "None";
                tooltip = "No security vulnerabilities were found in this package.";
            }
            else if (vulnPackages.Any(g => g.Vulnerabilities.Any(v => v.Severity_Code == "E" || v?.BlockDownload_Indicator == YNIndicator.Yes)))
            {
                type = InfoBlockType.Error;
                title = "Severe";
                tooltip = "This package has severe security vulnerabilities.";
            }
            else if (vulnPackages.Any(i => i.Vulnerabilities.Any(v => v.AssessmentType_Id == null)))
            {
                type = InfoBlockType.Warning;
                title = "Unassessed";
                tooltip = "This package has unassessed security vulnerabilities.";
            }
            else if (vulnPackages.All(l => l.Vulnerabilities.All(v => v.Severity_Code == "N")))
            {
                type = InfoBlockType.Promotion;
                title = "Assessed";
                tooltip = "All vulnerabilities for this package have been assessed.";
            }
            else
            {
                type = InfoBlockType.Warning;
                title = "Vulnerable";
                tooltip = "This package has security vulnerabilities.";
            }

            // Title holds the longer sentence as hover text, while the block itself shows the
            // short label.
            return new InfoBlock(title) { Solid = false, BlockType = type, Title = tooltip };
        }
    }
}

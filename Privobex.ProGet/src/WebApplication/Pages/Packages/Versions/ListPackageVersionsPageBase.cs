/*
 * Base for pages that list every version of one package in a feed. When child controls are
 * created, it resolves the feed from FeedData and loads all versions of the package. It then picks
 * the latest version overall, the latest prerelease and the latest release, and builds a container
 * holding a header. Subclasses fill that container through AddContentControlsAsync, after which a
 * banner and the container are added to the page. FeedData and PackageNameId must be set before
 * child controls are created.
 */
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Privobex.ProGet;
using Privobex.ProGet.WebApplication.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;

namespace Privobex.ProGet.WebApplication.Pages.Packages.Versions;

[SecuredTaskRequired(ProGetSecuredTask.ViewPackages)]
internal abstract class ListPackageVersionsPageBase : ProGetSimplePage, IScopedByFeed
{
    public Privobex.ProGet.Data.Tables.Feeds? FeedData { get; set; }
    public PackageNameId PackageNameId { get; set; }
    public string PackageGroup => this.PackageNameId.Group;
    public string PackageName => this.PackageNameId.Name;
    public IPackageFeed PackageFeed { get; private set; } = null!;

    /// <summary>
    /// Subclasses override this to add their own CSS classes to the page container; by default it
    /// adds an empty string.
    /// </summary>
    protected virtual string? WhiteLabelClasses => string.Empty;
    internal IReadOnlyCollection<IPackageMetadata> PackageVersions { get; private set; } = [];
    internal IPackageMetadata? LatestPackageDetails { get; private set; } = null;
    internal IPackageMetadata? LatestPreReleasePackageDetails { get; private set; } = null;
    internal IPackageMetadata? LatestReleasePackageDetails { get; private set; } = null;
    protected Lazy<bool> ShowVulnerabilityStatus { get; private set; } = null!;

    int? IScopedByFeed.FeedId => this.FeedData!.Feed_Id;

    protected static string BuildPackageVersionsUrl<TPage>(FeedId feedId, string group, string name) where TPage : ListPackageVersionsPageBase, new()
    {
        var sb = new StringBuilder();
        sb.Append("/feeds/");
        sb.Append(Uri.EscapeDataString(feedId.Name));
        sb.Append('/');

        // Blank groups are skipped, so ungrouped packages get /feeds/{feed}/{name}/versions.
        if (!string.IsNullOrWhiteSpace(group))
        {
            sb.Append(Uri.EscapeUriString(group));
            sb.Append('/');
        }

        sb.Append(Uri.EscapeDataString(name));
        sb.Append("/versions");

        // The suffix comes from the subclass's PackagePageUrlAttribute. For feed "my feed", no
        // group, name "Foo" and RelativeUrl "bar", the result is
        // "/feeds/my%20feed/Foo/versions/bar".
        var suffix = typeof(TPage).GetCustomAttribute<PackagePageUrlAttribute>()?.RelativeUrl;
        if (!string.IsNullOrEmpty(suffix))
        {
            sb.Append('/');
            sb.Append(suffix);
        }

        return sb.ToString();
    }

    protected sealed override async Task CreateChildControlsAsync()
    {
        this.PackageFeed = IPackageFeed.GetFeed(this.FeedData);
        // This is set before the feed instance is queried for packages below.
        this.PackageFeed.ConnectorFilterUsage = ConnectorFilterUsage.PackageDetailsPage;
        var packageId = new PackageNameId(this.PackageFeed.FeedType, this.PackageName, this.PackageGroup);

        var packageVersions = await this.PackageFeed.GetPackagesAsync(packageId, null, true, this.Context.CancellationToken).ToListAsync();
        this.PackageVersions = packageVersions;
        // Versions are ordered by Version, descending. First throws if the feed returns no
        // versions.
        this.LatestPackageDetails = packageVersions.OrderByDescending(v => v.Version).First();
        // This and the release lookup below split versions by IsPrerelease. Either one stays null
        // when the package has only release or only prerelease versions.
        var latestPreReleaseDetails = packageVersions.Where(v => v.Version.IsPrerelease).OrderByDescending(v => v.Version).FirstOrDefault();
        if (latestPreReleaseDetails != null)
            this.LatestPreReleasePackageDetails = latestPreReleaseDetails;
        else
            this.LatestPreReleasePackageDetails = null;
        var latestReleaseDetails = packageVersions.Where(v => !v.Version.IsPrerelease).OrderByDescending(v => v.Version).FirstOrDefault();
        if (latestReleaseDetails != null)
            this.LatestReleasePackageDetails = latestReleaseDetails;
        else
            this.LatestReleasePackageDetails = null;

        // Lazy defers reading the feed configuration until a control asks for it, and evaluates it
        // at most once.
        this.ShowVulnerabilityStatus = new Lazy<bool>(() => this.PackageFeed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning) && this.PackageFeed.TypeInfo.SupportsVulnerabilities);

        var content = new ContentContainer(
            new ListPackageVersionsHeader(this)
        )
        {
            Classes =
            {
                "all-package-versions",
                this.PackageFeed.FeedName,
                this.WhiteLabelClasses
            }
        };

        // Subclass content is added after the header, before the container joins the page.
        await this.AddContentControlsAsync(content);

        // The banner shows the display name of the highest version found above.
        this.MainContent.Add(new ProGetBanner(this.PackageFeed.FeedId, this.LatestPackageDetails.DisplayName), content);
    }

    protected abstract Task AddContentControlsAsync(ContentContainer content);
}

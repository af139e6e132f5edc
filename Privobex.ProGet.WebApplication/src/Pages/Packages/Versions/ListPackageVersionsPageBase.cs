/*
 * Builds a feed-scoped page listing a package's versions. CreateChildControlsAsync checks the
 * feed, sends Bower feeds to the package list, then loads all versions and the details of the
 * newest overall, newest prerelease and newest release versions. It then sets up deferred
 * vulnerability lookups and lets a subclass fill a ContentContainer through
 * AddContentControlsAsync. GetVulnerabilityStatusAsync reads ShowVulnerabilityStatus and
 * PgvdPackageVulnerabilities, which are only assigned in CreateChildControlsAsync, so it works
 * only once that method has reached them, for example from AddContentControlsAsync.
 */
using System.Reflection;
using System.Text;
using Privobex.Data;
using Privobex.ModelBinding;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.Web;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.ProGet.WebApplication.Pages.Packages.Versions;

[SecuredTaskRequired(ProGetSecuredTask.FeedBrowse)]
internal abstract class ListPackageVersionsPageBase : ProGetSimplePage, IScopedByFeed
{
    public Feed? Feed { get; set; }
    public string? PackageGroup { get; set; }
    public string? PackageName { get; set; }

    Int32? IScopedByFeed.FeedId => this.Feed?.FeedId;

    /// <summary>
    /// Extra CSS classes added to the content container; empty unless a subclass overrides it.
    /// </summary>
    protected virtual string WhiteLabelClasses => string.Empty;

    // Available for use by inherited classes
    internal IReadOnlyCollection<BrowsablePackageVersionInfo>? PackageVersions { get; private set; }
    internal BrowsablePackageInfo? LatestPackageDetails { get; private set; }
    internal BrowsablePackageInfo? LatestPreReleasePackageDetails { get; private set; }
    internal BrowsablePackageInfo? LatestReleasePackageDetails { get; private set; }
    private LazyAsync<DB.Outputs.PgvdVulnerabilities_GetVulnerabilitiesForPackage> PgvdPackageVulnerabilities { get; set; }

    protected Lazy<Boolean> ShowVulnerabilityStatus { get; private set; }

    /// <summary>
    /// Example: feed "main", no group, name "my pkg" gives "/feeds/main/my%20pkg/versions". If
    /// TPage has a PackagePageUrlAttribute, its relative URL is appended after a further slash.
    /// </summary>
    protected static string BuildPackageVersionsUrl<TPage>(FeedId feedId, string? group, string name)
        where TPage : ListPackageVersionsPageBase, new()
    {
        var sb = new StringBuilder();
        sb.Append("/feeds/");
        sb.Append(Uri.EscapeDataString(feedId.Name));
        sb.Append('/');

        // A null, empty or whitespace-only group adds no segment. EscapeUriString leaves '/'
        // unescaped, so a group containing slashes stays as several path segments.
        if (!string.IsNullOrWhiteSpace(group))
        {
            sb.Append(Uri.EscapeUriString(group));
            sb.Append('/');
        }

        sb.Append(Uri.EscapeDataString(name));
        sb.Append("/versions");

        var customPageUrl = typeof(TPage).GetCustomAttribute<PackagePageUrlAttribute>()?.RelativeUrl;
        if (!string.IsNullOrEmpty(customPageUrl))
        {
            sb.Append('/');
            sb.Append(customPageUrl);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Sealed, so subclasses shape the page only through AddContentControlsAsync and
    /// WhiteLabelClasses.
    /// </summary>
    protected sealed override async Task CreateChildControlsAsync()
    {
        // The feed is disposed when this method returns, including after the Bower redirect.
        using var feed = this.Feed;
        if (feed is null)
            throw new HttpException(404, "Feed not found.");
        if (feed is not IBrowsablePackageFeed browseFeed)
            throw new HttpException(400, "Feed does not support browsing.");

        if (feed is BowerFeed)
        {
            // bower doesn't do versions, just packages
            this.Context.Response.Redirect(ListPackagesPage.BuildUrl(this.Feed.FeedId));
            return;
        }

        // Set before the listing and details calls below so they run with the browsing filter
        // usage.
        feed.ConnectorFilterUsage = ConnectorFilterUsage.Browsing;

        this.PackageVersions = await browseFeed.ListPackageVersionsAsync(new BrowsablePackageId(this.PackageGroup, this.PackageName));
        // Picks the highest version of any kind. If the list is empty, FirstOrDefault yields null
        // and details are requested with a null version.
        this.LatestPackageDetails = await browseFeed.GetPackageDetailsAsync(new BrowsablePackageId(this.PackageGroup, this.PackageName, this.PackageVersions.OrderByDescending(v => v.Version).FirstOrDefault()?.Version));

        // Example: versions 1.0.0 and 2.0.0-beta give 2.0.0-beta here, 1.0.0 as the latest
        // release, and 2.0.0-beta as the latest overall.
        var latestBeta = this.PackageVersions.Where(v => v.Version.IsPrerelease).OrderByDescending(v => v.Version).FirstOrDefault();
        if (latestBeta is not null)
            this.LatestPreReleasePackageDetails = await browseFeed.GetPackageDetailsAsync(new BrowsablePackageId(this.PackageGroup, this.PackageName, latestBeta.Version));
        else
            this.LatestPreReleasePackageDetails = null;

        var latestRelease = this.PackageVersions.Where(v => !v.Version.IsPrerelease).OrderByDescending(v => v.Version).FirstOrDefault();
        if (latestRelease is not null)
            this.LatestReleasePackageDetails = await browseFeed.GetPackageDetailsAsync(new BrowsablePackageId(this.PackageGroup, this.PackageName, latestRelease.Version));
        else
            this.LatestReleasePackageDetails = null;

        // Synchronous access throws NotSupportedException, so only ValueAsync may be used. The
        // database lookup runs on first await, and later calls share its result.
        this.PgvdPackageVulnerabilities = new LazyAsync<DB.Outputs.PgvdVulnerabilities_GetVulnerabilitiesForPackage>(
            () => throw new NotSupportedException(),
            async () =>
            {
                var packageNameId = await new PackageNameId(this.Feed.FeedType, this.PackageName, this.PackageGroup).EnsureDatabaseIdAsync();
                return DB.PgvdVulnerabilities_GetVulnerabilitiesForPackage(packageNameId.Id);
            }
        );

        // Evaluated on first Value, then cached. Both the feed setting and feed support must be
        // true.
        this.ShowVulnerabilityStatus = new(() => this.Feed.FeedConfig.VulnerabilitiesEnabled && this.Feed.SupportsVulnerabilities);

        var content = new ContentContainer(new ListPackageVersionsHeader(this))
        {
            Classes =
            {
                "all-package-versions",
                this.Feed.FeedName,
                this.WhiteLabelClasses
            }
        };

        await this.AddContentControlsAsync(content);

        // The banner shows the group and title when the latest details ask for it, otherwise the
        // group and name.
        this.MainContent.Add(
            new ProGetBanner(this.Feed.FeedId, this.LatestPackageDetails.ShowTitleInsteadOfName ? this.LatestPackageDetails.GroupAndTitle : this.LatestPackageDetails.GroupAndName),
            content
        );
    }

    /// <summary>
    /// Creates content controls, which are automatically wrapped in a ContentContainer.
    /// </summary>
    protected abstract Task AddContentControlsAsync(ContentContainer content);

    /// <summary>
    /// Returns null when status display is off, so callers must handle a missing block.
    /// </summary>
    protected async Task<InfoBlock?> GetVulnerabilityStatusAsync(BrowsablePackageVersionInfo result)
    {
        if (!this.ShowVulnerabilityStatus.Value)
            return null;

        var vulnerabilities = await this.PgvdPackageVulnerabilities.ValueAsync;

        // Keeps only package-name records whose affected range includes this version, each paired
        // with the vulnerabilities sharing its Pgvd_Id.
        var advisories = vulnerabilities.PgvdPackageNames_Extended
            .Where(v => v.AffectedVersions.IsVersionAffected(result.Version))
            .Select(v => new
            {
                PackageName = v,
                Vulnerabilities = vulnerabilities.PgvdVulnerabilities_Extended.Where(p => p.Pgvd_Id == v.Pgvd_Id)
            })
            .ToList();

        string text;
        string message;
        InfoBlockType blockType;
        // Checks run in order, so a "Severe" match wins over an unassessed one, which wins over
        // "Assessed".
        if (advisories.Count == 0)
        {
            blockType = InfoBlockType.Success;
            text = "None";
            message = "No security vulnerabilities were found in this package.";
        }
        else if (advisories.Any(p => p.Vulnerabilities.Any(v => v.Severity_Code == "E" || v?.BlockDownload_Indicator == YNIndicator.Yes)))
        {
            // Reached when any matched vulnerability has severity code "E" or has
            // BlockDownload_Indicator set to Yes.
            blockType = InfoBlockType.Error;
            text = "Severe";
            message = "This package has severe security vulnerabilities.";
        }
        else if (advisories.Any(p => p.Vulnerabilities.Any(v => v.AssessmentType_Id is null)))
        {
            // Reached when some matched vulnerability has no AssessmentType_Id.
            blockType = InfoBlockType.Warning;
            text = "Unassessed";
            message = "This package has unassessed security vulnerabilities.";
        }
        else if (advisories.All(p => p.Vulnerabilities.Any(v => v.Severity_Code == "N")))
        {
            // Requires every matched advisory to have at least one vulnerability with severity
            // code "N". An advisory with no linked vulnerabilities fails this test and falls
            // through to "Vulnerable".
            blockType = InfoBlockType.Information;
            text = "Assessed";
            message = "All vulnerabilities for this package have been assessed.";
        }
        else
        {
            blockType = InfoBlockType.Warning;
            text = "Vulnerable";
            message = "This package has security vulnerabilities.";
        }

        // Solid = false makes the block render in its non-solid style. Its type carries the colour
        // class chosen above.
        return new InfoBlock(text) { Solid = false, BlockType = blockType, Title = message };
    }
}

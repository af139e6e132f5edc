/*
 * Renders a page for one package version in a feed. PackagePageHandler sets FeedData and PUrl
 * first; CreateChildControlsAsync then resolves the feed, loads the matching packages and builds a
 * header container. It then lets the subclass add its content and wraps everything in a banner. On
 * the overview page, the version "latest-stable" redirects to the newest non-prerelease version
 * instead. BuildPackageUrl produces the same path shape that the handler parses.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Pages.Packages.Versions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[SecuredTaskRequired(ProGetSecuredTask.FeedView)]
internal abstract class PackagePageBase : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Assigned by the handler before rendering; CreateChildControlsAsync dereferences it with "!",
    /// so it must be set first.
    /// </summary>
    public Data.Tables.Feeds? FeedData { [return: NotNull] get; set; }

    /// <summary>
    /// Parsed from the request path; the three properties below read through it and throw if it is
    /// null.
    /// </summary>
    public PackageVersionId? PUrl { [return: NotNull] get; set; }
    public string PackageGroup => this.PUrl.Name.Group;
    public string PackageName => this.PUrl.Name.Name;
    public string PackageVersion => this.PUrl.Version;
    /// <summary>
    /// Extra CSS classes for the content container; subclasses override this to add their own.
    /// </summary>
    protected virtual string WhiteLabelClasses => string.Empty;

    /// <summary>
    /// Assigned at the start of CreateChildControlsAsync, so it is null before then.
    /// </summary>
    public IPackageFeed? PackageFeed { [return: NotNull] get; private set; }

    /// <summary>
    /// Always the first entry of Packages, so the order the feed returns decides which match is
    /// shown.
    /// </summary>
    public IPackageMetadata? Package { [return: NotNull] get; private set; }

    public List<IPackageMetadata>? Packages { [return: NotNull] get; private set; }

    /// <summary>
    /// Lets feed-scoped code read the feed id; null while FeedData is unset.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedData?.Feed_Id;

    /// <summary>
    /// Overload that splits the package id into group, name and version.
    /// </summary>
    protected static string BuildPackageUrl<TPage>(FeedId feedId, PackageVersionId purl) where TPage : PackagePageBase, new() => PackagePageBase.BuildPackageUrl<TPage>(feedId, purl.Name.Group, purl.Name.Name, purl.Version);
    /// <summary>
    /// Builds "/feeds/{feed}/{group}/{name}/{version}/{suffix}". For example, feed "main", no
    /// group, name "Foo", version "1.0" and a page marked "files" give "/feeds/main/Foo/1.0/files".
    /// A blank group or empty version is skipped.
    /// </summary>
    protected static string BuildPackageUrl<TPage>(FeedId feedId, string? group, string name, string version) where TPage : PackagePageBase, new()
    {
        var sb = new StringBuilder();
        sb.Append("/feeds/");
        sb.Append(Uri.EscapeDataString(feedId.Name));
        sb.Append('/');
        if (!string.IsNullOrWhiteSpace(group))
        {
            // The group is escaped with '/' left intact, so a multi-segment group stays as several
            // path segments, which the handler rejoins.
            sb.Append(Uri.EscapeUriString(group));
            sb.Append('/');
        }
        sb.Append(Uri.EscapeDataString(name));

        if (!string.IsNullOrEmpty(version))
        {
            sb.Append('/');
            sb.Append(Uri.EscapeDataString(version));
        }

        // The suffix comes from TPage's PackagePageUrlAttribute; a page type without the attribute
        // gets none.
        var relativeUrl = typeof(TPage).GetCustomAttribute<PackagePageUrlAttribute>()?.RelativeUrl;
        if (!string.IsNullOrEmpty(relativeUrl))
        {
            sb.Append('/');
            sb.Append(relativeUrl);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Called after PackageFeed, Packages and Package are set, so implementations can use them.
    /// </summary>
    protected abstract Task AddContentControlsAsync(ContentContainer content);

    /// <summary>
    /// Sealed so every package page follows one order: feed, package list, header, subclass
    /// content, banner.
    /// </summary>
    protected sealed override async Task CreateChildControlsAsync()
    {
        this.PackageFeed = IPackageFeed.GetFeed(this.FeedData!);

        // Only the overview page resolves "latest-stable"; other pages pass it on as a literal
        // version.
        if (this is PackageOverviewPage && string.Equals(this.PackageVersion, "latest-stable", StringComparison.OrdinalIgnoreCase))
        {
            // Dropping prereleases and sorting descending picks the highest stable version, e.g.
            // 2.0.0-beta, 1.5.0, 1.4.0 gives 1.5.0.
            var packages = this.PackageFeed.GetPackagesAsync(this.PUrl.Name, null, true, this.Context.CancellationToken);
            var latest = await packages
                .Where(v => !v.Version.IsPrerelease)
                .OrderByDescending(v => v.Version)
                .FirstOrDefaultAsync();
            var package = latest ?? throw new HttpException(404, $"{this.PackageName} {this.PackageVersion} not found.");

            // Redirects to the concrete version URL and returns without building any controls.
            this.Context.Response.Redirect(BuildPackageUrl<PackageOverviewPage>(this.PackageFeed.FeedId, package.PUrl));
            return;
        }

        // Materialized into a list so both the count and the first element can be checked.
        this.Packages = await this.PackageFeed.GetPackagesAsync(this.PUrl.Name, this.PUrl.Version, true, this.Context.CancellationToken).ToListAsync(this.Context.CancellationToken);
        if (this.Packages.Count == 0)
            throw new HttpException(404, $"{this.PackageName} {this.PackageVersion} not found.");

        this.Package = this.Packages[0];

        // The header gets the page itself, so it can read the properties set above.
        var content = new ContentContainer(new PackageHeader(this))
        {
            Classes =
            {
                "packages",
                this.PackageFeed.FeedName,
                this.WhiteLabelClasses,
                "code-wrapper"
            }
        };

        await AddContentControlsAsync(content);

        // The banner title shows the display name and version; its single link goes to the version
        // list.
        this.MainContent.Add(
            new ProGetBanner(
                this.PackageFeed.FeedId,
                $"{this.Package.DisplayName} {this.Package.Version}",
                Array.Empty<BannerSection>()
            )
            {
                { this.Package.DisplayName, ListPackageVersionsPage.BuildUrl(this.PackageFeed.FeedId, this.PackageGroup, this.PackageName) },
            },
            content
        );
    }
}

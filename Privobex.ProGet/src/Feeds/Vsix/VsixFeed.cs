/*
 * Serves VSIX packages stored locally, with a RemoteVsixPackage-backed connector as the remote
 * source. Packages are stored as "name/name-version.vsix" and exposed over an Atom endpoint. Local
 * search fetches latest versions unfiltered from the base feed and applies its own
 * space-insensitive query match. Icon, preview-image and download links point either to absolute
 * URLs taken from the manifest or to feed-relative routes keyed by package id and version.
 * LocalVsixPackage reads descriptive fields from the stored manifest and answers property lookups
 * by reflection over VsixManifest.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.Web;

namespace Privobex.ProGet.Feeds.Vsix;

public sealed class VsixFeed(Data.Tables.Feeds f) : PackageFeed<FeedPackageVersions_Extended, VsixVersion, VsixManifest, IVsixPackage, VsixConnector>(f), IPackageFeed, IReindexFeed
{
    public override IEnumerable<string> PackageFileExtensions => [".vsix"];
    public override string DefaultRootStoragePath => ProGetConfig.Storage.VsixLibrary;
    public override bool HasMultiplePackagesPerVersion => false;
    public override string ApiEndpointUrl => this.ProGetBaseUrl + "atom.xml";

    protected override PackageFileArchiveType ArchiveType => PackageFileArchiveType.Zip;

    public static PackageVersionId CreatePUrl(string id, PackageVersion<VsixVersion> version) => new PackageVersionId(
            new PackageNameId(FeedType.Vsix, id, null, null),
            version.ToString(),
            null,
            null);
    public static VsixFeed? GetVsixFeed(int feedId)
    {
        var data = DB.Feeds_GetFeed(feedId: feedId);
        return data == null ? null : new VsixFeed(data);
    }
    public static VsixFeed? GetVsixFeed(string feedName)
    {
        var data = DB.Feeds_GetFeed(feedName: feedName);
        return data == null ? null : new VsixFeed(data);
    }

    protected override IVsixPackage GetLocalPackage(FeedPackageVersions_Extended row) => new LocalVsixPackage(row, this);
    /// <summary>
    /// Example: name "Foo" and version "1.0" give "Foo/Foo-1.0.vsix".
    /// </summary>
    protected override string GetStoragePath(PackageVersionId purl) => GetStoragePath(purl.Name.Name, purl.Version);
    protected override IEnumerable<IVsixPackage> SearchLatestLocalPackages(string? query, int? maxCount, bool includePrerelease, CancellationToken cancellationToken)
    {
        // Spaces are removed so "My Tool" becomes "MyTool"; a query that is empty after removal
        // becomes null and matches everything.
        query = query?.Replace(" ", null).NullIf(string.Empty);
        // The base gets a null query so that all filtering is done by the rule below.
        foreach (var p in base.SearchLatestLocalPackages(null, maxCount, includePrerelease, cancellationToken))
        {
            // Package names must equal the query ignoring case, while display names only need to
            // contain it after their own spaces are removed, so "My Tool Pro" matches "MyTool".
            if (
                query != null
                && !string.Equals(p.Name, query, StringComparison.OrdinalIgnoreCase)
                && !(p.DisplayName?.Replace(" ", null).Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
            ) continue;

            yield return p;
        }
    }

    public string? GetPackageIconUrl(IVsixPackage package) => GetImageUrl(package.IconPath, "icons", package.Name, package.Version);
    public string? GetPackagePreviewImageUrl(IVsixPackage package) => GetImageUrl(package.PreviewImagePath, "preview-images", package.Name, package.Version);
    /// <summary>
    /// The package name is escaped, so "Foo Bar" 1.0 gives "downloads/Foo%20Bar/1.0" under the feed
    /// API URL.
    /// </summary>
    public string GetPackageDownloadUrl(IVsixPackage package) => $"{this.RelativeFeedApiUrl}downloads/{Uri.EscapeDataString(package.Name)}/{package.Version.ToString()}";

    private string? GetImageUrl(string? imagePath, string imageType, string packageId, PackageVersion packageVersion)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
            return null;

        // Absolute http or https paths from the manifest are returned untouched; anything else is
        // served through the feed's own image route.
        if (imagePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || imagePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return imagePath;

        return $"{this.RelativeFeedApiUrl}{imageType}/{Uri.EscapeDataString(packageId)}/{packageVersion}";
    }
    private static string GetStoragePath(string name, string version) => $"{name}/{name}-{version}.vsix";

    private sealed class LocalVsixPackage(FeedPackageVersions_Extended row, VsixFeed feed)
        : PackageFeed<FeedPackageVersions_Extended, VsixVersion, VsixManifest, IVsixPackage, VsixConnector>.LocalPackageMetadata(row), IVsixPackage
    {
        VsixManifest IVsixPackage.Manifest => this.Manifest;

        public FormattedText? Description => this.Manifest.Description == null ? null : new FormattedText(this.Manifest.Description, TextFormat.Text);
        public override string Summary => this.Manifest.Description ?? string.Empty;

        public ReadOnlyCollection<string>? Tags => this.Manifest.Tags;
        public string? IconPath => Manifest.Icon.NullIf(string.Empty);
        public string? PreviewImagePath => Manifest.PreviewImage.NullIf(string.Empty);
        public string? DisplayName => this.Manifest.DisplayName;

        /// <summary>
        /// The preview image is preferred; the icon is used only when no preview image path exists.
        /// </summary>
        public override string IconUrl => feed.GetPackagePreviewImageUrl(this) ?? feed.GetPackageIconUrl(this)!;

        public override bool TryGetProperty(string name, [MaybeNullWhen(false)] out object? value)
        {
            // Tags get special handling because the manifest property is a collection, whose
            // ToString would not list the values; they are joined as "a, b".
            if (string.Equals(name, nameof(this.Tags), StringComparison.OrdinalIgnoreCase))
            {
                value = string.Join(", ", this.Tags!);
                return true;
            }

            // Any other name is looked up as a public VsixManifest property with case-sensitive
            // matching; an unknown property or a null value returns false.
            var p = typeof(VsixManifest).GetProperty(name);
            value = p?.GetValue(this.Manifest)?.ToString();
            return value != null;
        }
    }
}

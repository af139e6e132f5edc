namespace Privobex.ProGet.Feeds.Conan;

/// <summary>
/// One file of a Conan recipe or binary package; the qualifier holds the file name, the recipe
/// revision (rrev) and, for package files, the package id (pid) and package revision (prev).
/// </summary>
public interface IConanPackage : IPackageMetadata
{
    /// <summary>
    /// The v2 API path of the file, relative to the feed or remote root. For example,
    /// "v2/conans/zlib/1.3/_/_/revisions/abc/files/conanfile.py".
    /// </summary>
    public static string GetRelativeDownloadUrl(PackageVersionId purl)
    {
        var id = new ConanPackageId(purl);
        var q = purl.Qualifier;
        var url = $"v2/conans/{id:U}/revisions/{q["rrev"]}/";
        if (!string.IsNullOrEmpty(q["pid"]))
            url += $"packages/{q["pid"]}/revisions/{q["prev"]}/";

        return url + "files/" + Uri.EscapeDataString(q["file"] ?? string.Empty);
    }

    string IPackageMetadata.DownloadUrl => GetRelativeDownloadUrl(this.PUrl);
    string IPackageMetadata.FileName => this.PUrl.Qualifier["file"] ?? string.Empty;
    IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups => [];
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties => [];
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks => [];
}

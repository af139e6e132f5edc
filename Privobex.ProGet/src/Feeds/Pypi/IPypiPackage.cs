namespace Privobex.ProGet.Feeds.Pypi;

/// <summary>
/// One distribution file (wheel or sdist) of a PyPI project version.
/// </summary>
public interface IPypiPackage : IPackageMetadata
{
    /// <summary>
    /// The Requires-Python specifier of the file, if any.
    /// </summary>
    string? RequiresPython { get; }
    /// <summary>
    /// Hex digests by algorithm name ("md5", "sha256", ...).
    /// </summary>
    Dictionary<string, string?>? Hashes { get; }
    /// <summary>
    /// Absolute URL of the file.
    /// </summary>
    string Url { get; }
    /// <summary>
    /// The project name as it was written, before PEP 503 normalization.
    /// </summary>
    string PossiblyNonnormalizedName { get; }
    /// <summary>
    /// Null when the file is not yanked; otherwise the yank reason, or "true".
    /// </summary>
    string? Yanked { get; }

    /// <summary>
    /// download/&lt;name&gt;/&lt;version&gt;/&lt;filename&gt;, as served by the feed's download handler.
    /// </summary>
    string IPackageMetadata.DownloadUrl => $"download/{Uri.EscapeDataString(this.PUrl.Name.Name)}/{Uri.EscapeDataString(this.PUrl.Version!)}/{Uri.EscapeDataString(this.FileName)}";
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks => [];
}

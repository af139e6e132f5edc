using Privobex.Serialization;

namespace Privobex.ProGet.RMetadata;

/// <summary>
/// Persisted per-package flags and license codes; nullable values leave a setting unspecified
/// rather than false.
/// </summary>
public class RPackageInfo
{
    /// <summary>
    /// Nullable so that an unset value can be told apart from an explicit false.
    /// </summary>
    [Persistent]
    public bool? VersionOnly { get; set; }
    /// <summary>
    /// This package is specifically listed in the metadata, which means it will be included in various views,
    /// regardles of whether there are versions of it that were synced.
    /// </summary>
    [Persistent]
    public bool? Listed { get; set; }
    /// <summary>
    /// This package is deprecated and shouldn't be considered for use. It's safe to assume that no security issues
    /// will be fixed for this package.
    /// </summary>
    [Persistent]
    public bool? Deprecated { get; set; }
    /// <summary>
    /// The reason this package is deprecated, if it is deprecated.
    /// </summary>
    /// <remarks>    
    /// This is a human-readable string that explains why the package is deprecated and what the suggested alternative is, if any.
    /// It should be clear and concise, and provide enough information for users to understand the situation without needing to refer to external documentation or sources.
    /// </remarks>
    [Persistent]
    public string DeprecatedReason { get; set; }
    /// <summary>
    /// List of literal (SPDX) license codes that apply to this package, not including any modifications
    /// that come from local policy (yank/block)
    /// </summary>
    [Persistent]
    public string[] Licenses { get; set; }
}

using System.Collections.Immutable;

namespace Privobex.ProGet.Feeds.Conda;

/// <summary>
/// One package's entry in a channel's channeldata.json: the metadata of its latest version and the
/// subdirs (platforms) it is available for.
/// </summary>
public sealed class CondaChannelPackageInfo(CondaPackageManifest manifest, IReadOnlyCollection<string> subdirs)
{
    internal CondaPackageManifest Manifest => manifest;
    public string Name => manifest.Name;
    /// <summary>
    /// The version the channel row names as the package's latest.
    /// </summary>
    public PackageVersion<Pypi.PypiVersion> Version => manifest.Version;
    /// <summary>
    /// Taken from the channel row's comma-separated subdirs, with empty entries removed.
    /// </summary>
    public IReadOnlyCollection<string> Subdirs { get; } = subdirs;

    public bool ActivateD => manifest.ActivateD;
    public bool DeactivateD => manifest.DeactivateD;
    public bool BinaryPrefix => manifest.BinaryPrefix;
    public bool TextPrefix => manifest.TextPrefix;
    public bool PreLink => manifest.PreLink;
    public bool PostLink => manifest.PostLink;
    public bool PreUnlink => manifest.PreUnlink;
    public string Description => manifest.Description;
    public string Summary => manifest.Summary;
    public ImmutableArray<string> DevUrl => manifest.DevUrl;
    public string DocSourceUrl => manifest.DocSourceUrl;
    public string DocUrl => manifest.DocUrl;
    public string Home => manifest.Home;
    public string License => manifest.License;
    public byte[] IconHash => manifest.IconHash;
    /// <summary>
    /// The manifest exposes this value as IconSize.
    /// </summary>
    public int? IconLength => manifest.IconSize;
    public Dictionary<string, Dictionary<string, string[]>> RunExports => manifest.RunExports;
    public string SourceGitUrl => manifest.SourceGitUrl;
    public string SourceUrl => manifest.SourceUrl;
    public long Timestamp => manifest.Timestamp;
}

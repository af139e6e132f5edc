using Privobex.Serialization;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Represents a package that was published after the previous replication session.
/// </summary>
public sealed class FeedReplicationPackage25
{
    /// <summary>
    /// Gets the PURL of the package.
    /// </summary>
    public required PUrl Purl { get; init; }
    /// <summary>
    /// Gets the local date that the package was published.
    /// </summary>
    public DateTime PublishedDate { get; init; }
    /// <summary>
    /// Gets the username that the package was published by.
    /// </summary>
    public string? PublishedBy { get; set; }
    /// <summary>
    /// Gets a value indicating whether the package was cached.
    /// </summary>
    public bool Cached { get; init; }
    /// <summary>
    /// Gets a value indicating whether the package should appear in normal searches.
    /// </summary>
    public bool Listed { get; init; } = true;
    /// <summary>
    /// Gets a value indicating whether the package is deprecated.
    /// </summary>
    public bool Deprecated { get; init; }
    /// <summary>
    /// Gets the deprecation reason for the package.
    /// </summary>
    public string? DeprecationReason { get; init; }
    /// <summary>
    /// Gets the origin URL of the package.
    /// </summary>
    public string? OriginUrl { get; init; }
    /// <summary>
    /// Gets the SHA256 of the package file.
    /// </summary>
    public byte[] SHA256 { get; init; } = [];
}

/// <summary>
/// Represents a package that was published after the previous replication session.
/// </summary>
public sealed class FeedReplicationPackageMetadata
{
    /// <summary>
    /// Gets the PURL of the package.
    /// </summary>
    public required string Purl { get; init; }
    /// <summary>
    /// Gets the local date that the package was published.
    /// </summary>
    public DateTime? PublishedDate { get; init; }
    /// <summary>
    /// Gets the username that the package was published by.
    /// </summary>
    public string? PublishedBy { get; set; }
    /// <summary>
    /// Gets a value indicating whether the package was cached.
    /// </summary>
    public bool Cached { get; init; }
    /// <summary>
    /// Gets a value indicating whether the package should appear in normal searches.
    /// </summary>
    public bool Listed { get; init; } = true;
    /// <summary>
    /// Gets a value indicating whether the package is deprecated.
    /// </summary>
    public bool Deprecated { get; init; }
    /// <summary>
    /// Gets the deprecation reason for the package.
    /// </summary>
    public string? DeprecationReason { get; init; }
    /// <summary>
    /// Gets the origin URL of the package.
    /// </summary>
    public string? OriginUrl { get; init; }
    /// <summary>
    /// Gets the package PURL.
    /// </summary>
    public PUrl GetPurl() => PUrl.Parse(this.Purl);
}

/// <summary>
/// Represents a symbol package that was published after the previous replication session.
/// </summary>
public sealed class FeedReplicationSymbolPackage25
{
    /// <summary>
    /// Gets the PURL of the package.
    /// </summary>
    public required PUrl Purl { get; init; }
    /// <summary>
    /// Gets the local date that the package was published.
    /// </summary>
    public DateTime PublishedDate { get; init; }
}

/// <summary>
/// Represents a tag that was added or modified after the previous replication session.
/// </summary>
public sealed class FeedReplicationTag
{
    /// <summary>
    /// Gets the tag name.
    /// </summary>
    public required string Tag { get; init; }
    /// <summary>
    /// Gets the PURL that the tag points to.
    /// </summary>
    public required string Purl { get; init; }
    /// <summary>
    /// Gets the date the tag was updated.
    /// </summary>
    public DateTime UpdatedDate { get; init; }
    /// <summary>
    /// Gets the package PURL.
    /// </summary>
    public PUrl GetPurl() => PUrl.Parse(this.Purl);
}

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Versioned base for connectors. TVersion must be parsable from the version text of a package URL,
/// since RemotePackage.Version parses it from PUrl.
/// </summary>
public abstract class Connector<TVersion> : Connector
    where TVersion : IPackageVersion<TVersion>, IParsable<TVersion>, IEquatable<TVersion>, IComparable<TVersion>
{
    /// <summary>
    /// Private protected, so only derived types in this assembly can build a connector from a
    /// stored connector row.
    /// </summary>
    private protected Connector(Privobex.ProGet.Data.Tables.Connectors data) : base(data)
    {
    }

    /// <summary>
    /// Builds a connector straight from a URL and feed type, with no stored row, for the static
    /// Create(url, feedType) factories.
    /// </summary>
    private protected Connector(string url, FeedType feedType) : base(url, feedType)
    {
    }

    /// <summary>
    /// A package remotely referenced in a connected feed.
    /// </summary>
    protected abstract class RemotePackage(Connector connector)
    {
        /// <inheritdoc/>
        public Privobex.ProGet.Data.IFeedPackageVersionTable? LocalPackageInfo => null;
        /// <summary>
        /// Gets the connector from which this instance was returned.
        /// </summary>
        public Connector Connector { get; } = connector;

        /// <inheritdoc/>
        public virtual PackageVersion Version => PackageVersion<TVersion>.Parse(this.PUrl.Version, null);
        /// <inheritdoc/>
        public FeedPackageState PackageState => FeedPackageState.Remote;
        /// <summary>
        /// When null, use the feed/download policy.
        /// </summary>
        public bool? AllowOverride => null;
        /// <inheritdoc/>
        public virtual bool Listed => true;
        /// <inheritdoc/>
        public virtual byte[]? MD5 => null;
        /// <inheritdoc/>
        public virtual byte[]? SHA1 => null;
        /// <inheritdoc/>
        public virtual byte[]? SHA256 => null;
        /// <inheritdoc/>
        public virtual byte[]? SHA512 => null;
        /// <inheritdoc/>
        public virtual long? Downloads => null;
        /// <inheritdoc/>
        public virtual bool Deprecated => false;
        /// <inheritdoc/>
        public virtual string? DeprecationReason => null;
        /// <inheritdoc/>
        public virtual string? PublishedBy => null;

        /// <summary>
        /// Taken from the owning connector on each read, so every package reports the URL of the
        /// connector that returned it.
        /// </summary>
        public string OriginUrl => this.Connector.ConnectorUrl;

        /// <summary>
        /// Gets the PackageVersionUrl.
        /// </summary>
        public abstract PackageVersionId PUrl { get; }

        /// <inheritdoc/>
        public virtual string Name => PUrl.Name.ToReadableName();

        /// <inheritdoc/>
        public virtual FormattedText? Description => null;
        /// <inheritdoc/>
        public virtual string? Summary => null;
        /// <inheritdoc/>
        public virtual string? IconUrl => null;
    }
}

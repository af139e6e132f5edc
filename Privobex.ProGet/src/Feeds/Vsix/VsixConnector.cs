/*
 * Reads a remote VSIX gallery published as an Atom feed and exposes its entries as packages.
 * Lookup and search both fetch the whole feed through the cached response path, parse it into an
 * XDocument, wrap each Atom entry in a RemoteVsixPackage and filter in memory by name, version,
 * query and the connector's include rules. Downloads resolve an entry's content src against the
 * connector URL and fetch it through the direct response path rather than the cached one.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Vsix;

public sealed class VsixConnector : Connector<VsixVersion>, IConnector<IVsixPackage, VsixConnector>
{
    public VsixConnector(Data.Tables.Connectors data) : base(data)
    {
    }
    public VsixConnector(string url) : base(url, FeedType.Vsix)
    {
    }

    public async Task<IVsixPackage?> GetPackageAsync(PackageVersionId purl, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(purl);

        // Takes the first entry matching both name and version, or null when the feed has none.
        return await this.GetPackagesAsync(purl.Name, purl.Version, cancellationToken).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
    }
    public async IAsyncEnumerable<IVsixPackage> GetPackagesAsync(PackageNameId name, string? version, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(name);

        // The full feed is loaded and scanned on every call; there is no per-name endpoint, so
        // matching is a linear pass over all entries.
        var atomFeed = await this.GetAtomFeedAsync().ConfigureAwait(false);
        foreach (var e in atomFeed.Descendants(AtomNamespace + "entry"))
        {
            var p = new RemoteVsixPackage(this, e);
            // An entry is skipped when its Atom id differs from the name ignoring case, when a
            // non-blank version fails to parse or differs from the entry's parsed version, or when
            // the requested name is excluded by the connector's include rules; a blank version
            // matches every version.
            if (    !p.Name.Equals(name.Name, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(version) && (string.IsNullOrWhiteSpace(version) || !PackageVersion<VsixVersion>.TryParse(version, null, out var v) || !p.Version.Equals(v)))
                || !this.IsPackageIncluded(name.Name)
            ) continue;

            yield return p;
        }
    }
    public async Task<Stream?> DownloadPackageAsync(IVsixPackage package, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);

        if (package is not RemoteVsixPackage vsix)
            throw new ArgumentException("Package is not a remote package.");

        // Resolving against ConnectorUrl turns a relative src such as "files/x.vsix" into a URL
        // under the feed's location, while an absolute src replaces the base entirely.
        var downloadUrl = new Uri(new Uri(this.ConnectorUrl), vsix.SpecifiedDownloadUrl);
        var response = await this.GetDirectResponseAsync(downloadUrl.ToString()).ConfigureAwait(false);
        // The response is handed over with its stream instead of being disposed here, because the
        // caller reads the stream after this method has returned.
        return new Privobex.IO.DisposingStream(response.GetContentStream(), response);
    }
    public async IAsyncEnumerable<IVsixPackage> SearchPackagesAsync(string? query = null, int? maxCount = null, int? skip = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var xml = await this.GetAtomFeedAsync().ConfigureAwait(false);
        foreach (var e in xml.Descendants(AtomNamespace + "entry"))
        {
            var p = new RemoteVsixPackage(this, e);
            // A non-blank query keeps entries whose id or title contains it ignoring case; a null
            // title counts as no match.
            if (    (!string.IsNullOrWhiteSpace(query) && !p.Name.Contains(query, StringComparison.OrdinalIgnoreCase) && !(p.DisplayName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
                || !this.IsPackageIncluded(p.Name)
            ) continue;

            yield return p;
        }
    }

    static VsixConnector IConnector<IVsixPackage, VsixConnector>.Create(string url, FeedType feedType) => new VsixConnector(url);
    static VsixConnector IConnector<IVsixPackage, VsixConnector>.Create(Data.Tables.Connectors data) => new VsixConnector(data);

    private async Task<XDocument> GetAtomFeedAsync()
    {
        // The XDocument is built completely before the usings dispose the stream and response, so
        // callers get a document that no longer depends on them.
        using var response = await this.GetCachedResponseAsync(this.ConnectorUrl).ConfigureAwait(false);
        using var stream = response.GetContentStream();
        return XDocument.Load(stream);
    }

    /// <summary>
    /// Wraps one Atom entry; every property reads the XML on each access rather than caching a
    /// value.
    /// </summary>
    private sealed class RemoteVsixPackage(VsixConnector connector, XElement entry) : Connector<VsixVersion>.RemotePackage(connector), IVsixPackage
    {
        private readonly XElement entry = entry;
        /// <summary>
        /// Null when the entry has no Vsix extension element; Downloads and Version dereference it
        /// with a null-forgiving operator, so they need that element present.
        /// </summary>
        private readonly XElement? vsix = entry.Element(VsxNamespace + "Vsix");

        public VsixManifest? Manifest => null;

        public override FormattedText Description => new FormattedText((string?)this.entry.Element(AtomNamespace + "summary"), TextFormat.Text);
        /// <summary>
        /// A missing DownloadCount element yields 0 rather than null.
        /// </summary>
        public override long? Downloads => (long?)this.vsix!.Element(VsxNamespace + "DownloadCount") ?? 0;
        public long? Size => null;
        public PackageLicenseDeclaration LicenseDeclaration => new PackageLicenseDeclaration.None();
        public override string Name => (string?)this.entry.Element(AtomNamespace + "id")!;
        /// <summary>
        /// The published timestamp is read as a DateTimeOffset and only its DateTime part is kept,
        /// so the offset is dropped.
        /// </summary>
        public DateTime? Published => ((DateTimeOffset)this.entry.Element(AtomNamespace + "published")!).DateTime;
        public override string? PublishedBy => (string?)this.entry.Element(AtomNamespace + "author")?.Element(AtomNamespace + "name");
        public override PackageVersionId PUrl
        {
            get
            {
                return new PackageVersionId(
                    new PackageNameId(FeedType.Vsix, this.Name, null, null),
                    this.Version.OriginalString,
                    null,
                    null);
            }
        }
        public override PackageVersion? Version => PackageVersion<VsixVersion>.Parse((string?)this.vsix!.Element(VsxNamespace + "Version"));

        public string? DisplayName => (string?)this.entry.Element(AtomNamespace + "title");
        public ReadOnlyCollection<string>? Tags => ReadOnlyCollection<string>.Empty;
        /// <summary>
        /// Picks the href of the first link whose rel is exactly "icon"; the comparison is
        /// case-sensitive.
        /// </summary>
        public string? IconPath => (string?)this.entry.Elements(AtomNamespace + "link").FirstOrDefault(e => (string?)e.Attribute("rel") == "icon")?.Attribute("href");
        public string? PreviewImagePath => (string?)this.entry.Elements(AtomNamespace + "link").FirstOrDefault(e => (string?)e.Attribute("rel") == "previewimage")?.Attribute("href");

        public string? SpecifiedDownloadUrl => (string?)this.entry.Element(AtomNamespace + "content")?.Attribute("src");

        public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object? value)
        {
            value = null;
            return false;
        }
    }

    /// <summary>
    /// Elements are looked up by full name, so the standard Atom namespace is needed for entry, id,
    /// title, summary, link and content.
    /// </summary>
    internal static readonly XNamespace AtomNamespace = "http://www.w3.org/2005/Atom";
    /// <summary>
    /// Namespace of the gallery extension elements Vsix, Version and DownloadCount.
    /// </summary>
    internal static readonly XNamespace VsxNamespace = "http://schemas.microsoft.com/developer/vsx-syndication-schema/2010";
}

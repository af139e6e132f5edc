/*
 * Connects a feed to a remote package repository: subclasses are picked by feed type, either from
 * a database row (GetConnector) or from a URL plus credentials (CreateConnector), and BindToFeed
 * attaches the owning feed. Requests go from ResolveUrl and CreateWebRequestAsync through
 * GetDirectResponseAsync. GetCachedResponseAsync puts a database-backed cache in front of that
 * path. Cache rows are keyed by the connector id and a SHA-256 of the normalized path and query,
 * and store gzip-compressed bodies. IsPackageIncluded applies the allow and deny lists, which are
 * parsed lazily once per instance and shared across instances through a static MemoryCache keyed
 * by the joined filter text.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.Net;
using System.Runtime;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.Feeds.Composer;
using Privobex.ProGet.Feeds.Conan;
using Privobex.ProGet.Feeds.Conda;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.Helm;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Feeds.OpenVsx;
using Privobex.ProGet.Feeds.Pub;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.Feeds.Rpm;
using Privobex.ProGet.Feeds.Terraform;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.Feeds.Vsix;
using Privobex.ProGet.Licensing;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Represents a connector that is used to provide access to packages from remote repositories
/// via a package management API.
/// </summary>
public abstract class Connector : ILogSink, IProGetLogContext
{
    /// <summary>
    /// Process-wide cache of parsed filters, keyed by the comma-joined filter text, so connectors
    /// with identical lists reuse one FilterExpression.
    /// </summary>
    private static readonly MemoryCache cachedFilters = new("ConnectorFilters");

    /// <summary>
    /// Parsed on first use and then fixed for this instance, so later edits to Config's filter
    /// arrays are not seen by IsPackageIncluded.
    /// </summary>
    private readonly Lazy<FilterExpressions> filters;
    private readonly IMessage logTemplate;

    /// <summary>
    /// When set, this wins over Config.MetadataCacheEnabled; null means the configured value
    /// applies.
    /// </summary>
    private bool? metadataCacheOverride;

    /// <summary>
    /// Set only through BindToFeed; while null, FeedId is null, IsPackageIncluded assumes
    /// API-request usage, and licensing violations are not recorded.
    /// </summary>
    private Feed? feed;

    /// <summary>
    /// When non-null, replaces the global Logger for every message this connector logs.
    /// </summary>
    private ILogSink? overriddenLogger;

    /// <summary>
    /// Builds an unsaved connector from a URL alone: the URL doubles as the name, ConnectorId stays
    /// 0, Data stays null and Config starts empty.
    /// </summary>
    internal Connector(string url, FeedType feedType)
    {
        this.ConnectorUrl = url;
        this.ConnectorName = url;
        this.FeedType = feedType;
        this.Config = new ConnectorConfig();
        this.filters = new Lazy<FilterExpressions>(this.ParseFilters);
        // Passes this instance as the log context before construction is complete, so the template
        // can only rely on members already assigned above.
        this.logTemplate = Logger.CreateTemplate("Connector", this);

        if (LicensingInformation.IsFreeEditionOrInvalid)
        {
            // disable it since it's pointless and violates the ToS anyway
            this.metadataCacheOverride = false;
        }
    }
    /// <summary>
    /// Builds a connector from a stored row; Enum.Parse ignores case and throws if FeedType_Name is
    /// not a FeedType member.
    /// </summary>
    internal Connector(Connectors data)
    {
        this.Data = data;
        this.ConnectorId = data.Connector_Id;
        this.ConnectorName = data.Connector_Name;
        this.ConnectorUrl = data.Connector_Url;
        this.FeedType = Enum.Parse<FeedType>(data.FeedType_Name, true);
        this.Config = ConnectorConfig.FromXml(data.ConnectorConfiguration_Xml);
        this.filters = new Lazy<FilterExpressions>(this.ParseFilters);
        this.logTemplate = Logger.CreateTemplate("Connector", this);

        if (LicensingInformation.IsFreeEditionOrInvalid)
        {
            // disable it since it's pointless and violates the ToS anyway
            this.metadataCacheOverride = false;
        }
    }

    /// <summary>
    /// Gets the underlying database entity for the connector.
    /// </summary>
    public Connectors? Data { get; }
    /// <summary>
    /// Gets the integer database key of the connector.
    /// </summary>
    public int ConnectorId { get; }
    /// <summary>
    /// Gets the name of the connector, specified by the user.
    /// </summary>
    public string ConnectorName { get; }
    /// <summary>
    /// Gets the URL of the connector.
    /// </summary>
    public string ConnectorUrl { get; }
    /// <summary>
    /// Gets the type of feed the connector represents.
    /// </summary>
    public FeedType FeedType { get; }
    /// <summary>
    /// Gets the username, if any, used for authenticating to the remote repository.
    /// </summary>
    public string? UserName => this.Config.UserName;
    /// <summary>
    /// Gets the password, if any, used for authenticating to the remote repository.
    /// </summary>
    public string? Password => this.Config.Password;
    /// <summary>
    /// Gets the maximum amount of time to allow for connecting and performing HTTP requests.
    /// </summary>
    public TimeSpan Timeout => TimeSpan.FromSeconds(this.Config.Timeout);
    /// <summary>
    /// Gets the wildcard filters that match packages to include in API responses (including the UI).
    /// </summary>
    public IReadOnlyCollection<string> AllowFilters => this.Config.AllowFilter ?? [];
    /// <summary>
    /// Gets the wildcard filters that match packages to exclude in API responses (including the UI).
    /// </summary>
    public IReadOnlyCollection<string> DenyFilters => this.Config.DenyFilter ?? [];
    /// <summary>
    /// Gets a value indicating whether API reponses are to be automatically cached.
    /// </summary>
    public bool MetadataCacheEnabled { get => this.metadataCacheOverride ?? this.Config.MetadataCacheEnabled; set => this.metadataCacheOverride = value; }
    /// <summary>
    /// Gets the period for which API responses are to be cached for.
    /// </summary>
    public TimeSpan MetadataCachePeriod => TimeSpan.FromMinutes(this.Config.MetadataCacheMinutes ?? 30);
    /// <summary>
    /// Gets the maximum number of distinct response entries to keep in the cache.
    /// </summary>
    public int MaxMetadataCacheEntries => this.Config.MetadataCacheEntryCount ?? 100;
    /// <summary>
    /// Gets the database identifier of the feed the connector is tied to, or null if it is not yet bound to a feed.
    /// </summary>
    public int? FeedId => this.feed?.FeedId;
    /// <summary>
    /// Gets a value indicating whether this connector includes any filters.
    /// </summary>
    public bool HasFilters
    {
        // Reports whether the lists actually restrict anything, since a lone "*" allow entry
        // restricts nothing. Examples: allow ["*"] with no deny gives false, allow ["*"] with deny
        // ["x"] gives true, allow ["a"] gives true, and both empty or null gives false.
        get
        {
            var allowFilterCount = this.Config.AllowFilter?.Length ?? 0;
            var denyFilterCount = this.Config.DenyFilter?.Length ?? 0;

            // The && groups before ||, so this reads as (some allow entry other than a single "*")
            // or (any deny entry).
            return allowFilterCount != 0 && (allowFilterCount != 1 || this.Config.AllowFilter![0] != "*") || denyFilterCount != 0;
        }
    }

    /// <summary>
    /// Gets how authorization the connector is configured to use, or <see langword="null"/> if unknown.
    /// </summary>
    public bool? UseBearerAuth => this.Config.UseBearerAuth;

    /// <summary>
    /// Gets a value indicating whether the connector points to a public repository visited by the public
    /// and that can be heavy traffic.
    /// </summary>
    /// <remarks>
    /// Some feed types, such as NuGet, offer a HTTP 429 response when caching cannot keep up with the request
    /// load, since PaaS services such as Azure App Service are limited in the bandwidth they provide.
    /// If the repository is a public one where such a limit may be hit, this property is used to control
    /// whether the feature is enabled.
    /// </remarks>
    public virtual bool IsPublicRepository => false;

    /// <summary>
    /// Gets a value indicating whether metadata caching is supported.
    /// </summary>
    public virtual bool SupportsMetadataCaching => true;

    /// <summary>
    /// Gets the Config object related to this feed.
    /// </summary>
    public ConnectorConfig Config { get; }

    /// <summary>
    /// Exposes the bound feed to subclasses; null until BindToFeed is called.
    /// </summary>
    protected Feed? Feed => this.feed;

    int? IProGetLogContext.ConnectorId => this.ConnectorId;

    /// <summary>
    /// Null messages are dropped silently. Otherwise a message goes either to the overriding sink
    /// or to the global Logger with this connector's template, never to both.
    /// </summary>
    public void Log(IMessage message)
    {
        if (message == null)
            return;

        if (this.overriddenLogger != null)
            this.overriddenLogger.Log(message);
        else
            Logger.Log(message, this.logTemplate);
    }
    /// <summary>
    /// Passing null restores logging through the global Logger.
    /// </summary>
    public void SetLogger(ILogSink? logger) => this.overriddenLogger = logger;

    /// <summary>
    /// Maps a stored row to its subclass by comparing FeedType_Name case-insensitively against enum
    /// member names. NuGet, Chocolatey and PowerShell share NuGetConnector. A name matching none of
    /// the branches throws ArgumentException.
    /// </summary>
    public static Connector GetConnector(Connectors dbConnector)
    {
        if (dbConnector == null) 
            throw new ArgumentNullException(nameof(dbConnector));

        // These three feed types speak the same protocol and so are handled by one connector
        // class.
        var isNuGet =
            string.Equals(dbConnector.FeedType_Name, nameof(FeedType.NuGet), StringComparison.OrdinalIgnoreCase)
            || string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Chocolatey), StringComparison.OrdinalIgnoreCase)
            || string.Equals(dbConnector.FeedType_Name, nameof(FeedType.PowerShell), StringComparison.OrdinalIgnoreCase);
        
        if (isNuGet)
            return new NuGetConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Universal), StringComparison.OrdinalIgnoreCase))
            return new UPackConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Npm), StringComparison.OrdinalIgnoreCase))
            return new NpmConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Bower), StringComparison.OrdinalIgnoreCase))
            return new BowerConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Maven), StringComparison.OrdinalIgnoreCase))
            return new MavenConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Maven2), StringComparison.OrdinalIgnoreCase))
            return new Maven2Connector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.RubyGems), StringComparison.OrdinalIgnoreCase))
            return new RubyGemsConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Vsix), StringComparison.OrdinalIgnoreCase))
            return new VsixConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Asset), StringComparison.OrdinalIgnoreCase))
            return new AssetConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Docker), StringComparison.OrdinalIgnoreCase))
            return new DockerConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Helm), StringComparison.OrdinalIgnoreCase))
            return new HelmConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Pypi), StringComparison.OrdinalIgnoreCase))
            return new PypiConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Rpm), StringComparison.OrdinalIgnoreCase))
            return new RpmConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Conda), StringComparison.OrdinalIgnoreCase))
            return new CondaConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Debian2), StringComparison.OrdinalIgnoreCase))
            return new Debian2Connector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Apk), StringComparison.OrdinalIgnoreCase))
            return new ApkConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Cran), StringComparison.OrdinalIgnoreCase))
            return new CranConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Pub), StringComparison.OrdinalIgnoreCase))
            return new PubConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Terraform), StringComparison.OrdinalIgnoreCase))
            return new TerraformConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Conan), StringComparison.OrdinalIgnoreCase))
            return new ConanConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Cargo), StringComparison.OrdinalIgnoreCase))
            return new CargoConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.Composer), StringComparison.OrdinalIgnoreCase))
            return new ComposerConnector(dbConnector);
        if (string.Equals(dbConnector.FeedType_Name, nameof(FeedType.OpenVsx), StringComparison.OrdinalIgnoreCase))
            return new OpenVsxConnector(dbConnector);

        throw new ArgumentException("Invalid feed type.");
    }
    /// <summary>
    /// Creates an unsaved connector for a feed type. Types without a case leave connector null and
    /// raise ArgumentException. Credentials go into Config after construction, so they take effect
    /// for later requests, not for anything the constructor does.
    /// </summary>
    public static Connector CreateConnector(FeedType connectorType, string url, string? username, string? password)
    {
        Connector? connector = null;

        switch (connectorType)
        {
            case FeedType.NuGet:
            case FeedType.Chocolatey:
            case FeedType.PowerShell:
                connector = new NuGetConnector(url);
                break;

            case FeedType.Npm:
                connector = new NpmConnector(url);
                break;

            case FeedType.Maven:
                connector = new MavenConnector(url);
                break;

            case FeedType.Maven2:
                connector = new Maven2Connector(url);
                break;

            case FeedType.Universal:
                connector = new UPackConnector(url);
                break;

            case FeedType.Docker:
                connector = new DockerConnector(url);
                break;

            case FeedType.RubyGems:
                connector = new RubyGemsConnector(url);
                break;

            case FeedType.Vsix:
                connector = new VsixConnector(url);
                break;

            case FeedType.Pypi:
                connector = new PypiConnector(url);
                break;

            case FeedType.Helm:
                connector = new HelmConnector(url);
                break;

            case FeedType.Rpm:
                connector = new RpmConnector(url);
                break;

            case FeedType.Conda:
                connector = new CondaConnector(url);
                break;

            case FeedType.Apk:
                connector = new ApkConnector(url);
                break;

            case FeedType.Pub:
                connector = new PubConnector(url);
                break;

            case FeedType.Cargo:
                connector = new CargoConnector(url);
                break;

            case FeedType.Composer:
                connector = new ComposerConnector(url);
                break;

            case FeedType.Conan:
                connector = new ConanConnector(url);
                break;

            case FeedType.OpenVsx:
                connector = new OpenVsxConnector(url);
                break;
        }

        if (connector == null)
            throw new ArgumentException("Uninclused");

        connector.Config.UserName = username;
        connector.Config.Password = password;

        return connector;
    }
    /// <summary>
    /// Returns true when the package may be shown or served. Screen and licensing checks come
    /// first. A name in an allow list's exact set always wins, and a name in a deny list's exact
    /// set then excludes it. Otherwise the MatchType values are compared. Example with allow
    /// "lib-*" and deny "*": "lib-a" is Wildcard against Wildcard, 1 &gt;= 1, so it is included;
    /// "other" is None against Wildcard, 0 &lt; 1, so it is excluded.
    /// </summary>
    public bool IsPackageIncluded(string packageName)
    {
        // An empty or null name throws rather than being treated as matching or not matching.
        ArgumentException.ThrowIfNullOrEmpty(packageName);
        
        // An unbound connector is treated as serving an API request, so the filters apply in full.
        var usage = this.feed?.ConnectorFilterUsage ?? ConnectorFilterUsage.ApiRequest;
        var mode = this.Config.FilterMode;

        // Filtering is skipped on the browse page when the connector only prevents downloads, and on
        // the package details page for both of these modes. The filters apply in every other
        // combination.
        if (usage == ConnectorFilterUsage.BrowseFeedPage && mode == ConnectorFilterMode.PreventDownloadsOnly)
            return true;
            
        if (usage == ConnectorFilterUsage.PackageDetailsPage && mode == ConnectorFilterMode.PreventDownloadsOnly)
            return true;
        else if (usage == ConnectorFilterUsage.PackageDetailsPage && mode == ConnectorFilterMode.ExcludedFromLists)
            return true;

        // On these license states filtering is skipped entirely and every package is included.
        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            return true;

        // First access triggers ParseFilters; either part is null when its list is empty.
        var (allow, deny) = this.filters.Value;

        if (allow == null && deny == null)
            return true;

        var result = allow?.IsMatch(packageName) ?? MatchType.None;
        if (result == MatchType.Specific) return true;

        var result2 = deny?.IsMatch(packageName) ?? MatchType.None;
        if (result2 == MatchType.Specific) return false;

        // Relies on the enum order None < Wildcard < Specific. When neither list matches, the
        // package is included, and a wildcard allow ties with a wildcard deny in favour of
        // inclusion.
        return (result == MatchType.None && result2 == MatchType.None) || result >= result2;
    }

    /// <summary>
    /// Serves a cached body when it is younger than MetadataCachePeriod; otherwise fetches live and
    /// stores the result. If the live fetch throws and any older cached copy exists, that stale
    /// copy is returned with a warning instead of the error. Returned CachedResponse objects hold
    /// their content in memory and do not depend on the HTTP response.
    /// </summary>
    public async Task<Response> GetCachedResponseAsync(string? url, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(url))
            throw new ArgumentNullException(nameof(url));

        // With caching off, the live response is returned as is, and the caller owns and must
        // dispose it.
        if (!this.MetadataCacheEnabled)
            return await this.GetDirectResponseAsync(url, cancellationToken).ConfigureAwait(false);

        // The key depends only on path and sorted query, not scheme or host, and is scoped per
        // connector by ConnectorId in the lookup.
        var urlHash = GetUrlHash(url);

        var currentResponse = await DB.Connectors_GetCachedResponseAsync(this.ConnectorId, urlHash).ConfigureAwait(false);
        if (currentResponse != null)
        {
            // Freshness check in UTC. With the default 30-minute period, a row populated 29
            // minutes ago is served and one populated 31 minutes ago is refetched, though it
            // remains the fallback below.
            if (currentResponse.Populated_Date >= DateTime.UtcNow.Subtract(this.MetadataCachePeriod))
            {
                return new CachedResponse(
                    currentResponse.Content_Type,
                    currentResponse.Content_Bytes,
                    currentResponse.Content_Length
                );
            }
        }

        try
        {
            // The live response is disposed at the end of this block. AddToCacheAsync has already
            // read the whole body into a byte array by then, so the returned object does not need
            // it.
            using var response = await this.GetDirectResponseAsync(url, cancellationToken).ConfigureAwait(false);
            return await response.AddToCacheAsync(this.ConnectorId, PrivobexLib.UTF8Encoding.GetBytes(url), urlHash).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (currentResponse != null)
            {
                this.LogWarning($"Unable to GET from connector \"{this.ConnectorName}\"; using cached copy.", ex.ToString());
                return new CachedResponse(
                    currentResponse.Content_Type,
                    currentResponse.Content_Bytes,
                    currentResponse.Content_Length
                );
            }

            // With no cached copy to fall back on, the original exception propagates unchanged.
            throw;
        }
    }

    /// <summary>
    /// Shortcut that streams the response without buffering and without cancellation.
    /// </summary>
    public Task<TextReader> GetCachedTextReaderAsync(string url)
        => this.GetCachedTextReaderAsync(url, false, CancellationToken.None);
    /// <summary>
    /// Returns a UTF-8 reader over a possibly cached response. Disposing the reader disposes the
    /// wrapped stream chain, which is the only remaining reference to the response. The caller must
    /// therefore dispose it.
    /// </summary>
    public async Task<TextReader> GetCachedTextReaderAsync(string url, bool bufferEntireResponse = false, CancellationToken cancellationToken = default)
    {
        var response = await this.GetCachedResponseAsync(url, cancellationToken).ConfigureAwait(false);

        // The buffered mode drains the whole body before returning, so the response is released
        // here and the reader works from a temporary copy.
        if (bufferEntireResponse)
        {
            using var contentStream = new DisposingStream(response.GetContentStream(), response);
            var memory = new TemporaryStream();

            try
            {
                await contentStream.CopyToAsync(memory, cancellationToken).ConfigureAwait(false);
                // Rewinds the copy so the reader starts at the first byte rather than at the end
                // left by CopyToAsync.
                memory.Position = 0;
                return new StreamReader(memory, PrivobexLib.UTF8Encoding);
            }
            catch
            {
                // The temporary stream is only handed to the caller on success; on a failed copy
                // it is released here before rethrowing.
                memory.Dispose();
                throw;
            }
        }

        // The unbuffered mode reads lazily through a 65536-byte buffer, keeping the response open
        // until the reader is disposed.
        return new StreamReader(
            new BufferedStream(new DisposingStream(response.GetContentStream(), response), 65536),
            PrivobexLib.UTF8Encoding
        );
    }

    /// <summary>
    /// Converts the enum to its feed type name and looks up the defaults by that name.
    /// </summary>
    public static (string? url, string? name) GetConnectorDefaults(FeedType feedType) => GetConnectorDefaults(FeedTypes.FromFeedType(feedType));
    /// <summary>
    /// Matches exact, case-sensitive names ("npm", "PyPI" and "CRAN" are spelled as shown),
    /// returning a default URL and display name. Any other value, including null, yields (null,
    /// null).
    /// </summary>
    public static (string? url, string? name) GetConnectorDefaults(string? feedType)
    {
        return feedType switch
        {
            "NuGet" => ("https://api.nuget.org/v3/index.json", "nuget.org"),
            "Maven" => ("https://repo1.maven.org/maven2", "maven.org"),
            "Maven2" => ("https://repo1.maven.org/maven2", "maven.org"),
            "Bower" => ("https://registry.bower.io/packages", "bower.io"),
            "npm" => ("https://registry.npmjs.org", "registry.npmjs.org"),
            "Chocolatey" => ("https://chocolatey.org/api/v2", "chocolatey.org"),
            "PowerShell" => ("https://www.powershellgallery.com/api/v2", "PowerShellGallery.com"),
            "RubyGems" => ("https://api.rubygems.org/", "rubygems.org"),
            "PyPI" => ("https://pypi.org/", "pypi.org"),
            "Helm" => ("https://artifacthub.io/api/v1/", "artifacthub.io"),
            "Conda" => ("https://repo.anaconda.com/pkgs/main/", "repo.anaconda.com"),
            "CRAN" => ("https://cran.r-project.org/", "cran.r-project.org"),
            "Pub" => ("https://pub.dev", "pub.dev"),
            "Terraform" => ("https://registry.terraform.io/", "registry.terraform.io"),
            "Cargo" => ("https://index.crates.io", "crates.io"),
            "Conan" => ("https://center2.conan.io", "conan.io"),
            "Composer" => ("https://packagist.org", "packagist.org"),
            "OpenVsx" => ("https://open-vsx.org", "open-vsx.org"),
            _ => (null, null)
        };
    }

    /// <summary>
    /// Produces the Base64 of "username:password" in UTF-8, for example the bytes of "user:pass".
    /// It returns null when either part is null or empty.
    /// </summary>
    internal string? GetBasicAuthToken()
    {
        if (string.IsNullOrEmpty(this.UserName) || string.IsNullOrEmpty(this.Password))
            return null;

        var utf8 = PrivobexLib.UTF8Encoding;
        // Sized by the UTF-8 maximum for all characters plus one for the colon, so the three
        // writes below cannot overrun the rented array.
        var bytes = ArrayPool<byte>.Shared.Rent(utf8.GetMaxByteCount(this.UserName.Length + this.Password.Length + 1));
        try
        {
            int len = utf8.GetBytes(this.UserName, bytes);
            bytes[len++] = (byte)':';
            len += utf8.GetBytes(this.Password, bytes.AsSpan(len));

            return Convert.ToBase64String(bytes, 0, len);
        }
        finally
        {
            // Clearing the array before returning it keeps credential bytes from being left in the
            // shared pool for other renters.
            ArrayPool<byte>.Shared.Return(bytes, true);
        }
    }
    internal string ResolveUrl(string url) => string.IsNullOrEmpty(url)
        ? this.ConnectorUrl
        : url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? url
            : $"{this.ConnectorUrl.AsSpan().TrimEnd('/')}/{url.AsSpan().TrimStart('/')}";
    /// <summary>
    /// Later calls replace the feed; FeedId, IsPackageIncluded and violation recording all read
    /// whichever feed is current.
    /// </summary>
    internal void BindToFeed(Feed feed) => this.feed = feed;

    /// <summary>
    /// Builds the HTTP request with a user agent made from the assembly version and OS version.
    /// Subclasses can override it to change authentication or headers. It completes synchronously.
    /// </summary>
    protected virtual Task<HttpWebRequest> CreateWebRequestAsync(string url)
    {
        var req = WebRequest.CreateHttp(url);
        req.UserAgent = $"ProGet/{typeof(ProGetConfig).Assembly.GetName().Version} ({Environment.OSVersion})";

        // Basic credentials are sent when a user name is set and the password is non-null;
        // otherwise the process's default credentials are used.
        if (!string.IsNullOrEmpty(this.UserName) && this.Password != null)
            req.Headers.Add(HttpRequestHeader.Authorization, "Basic " + this.GetBasicAuthToken());
        else
            req.UseDefaultCredentials = true;

        if (LicensingInformation.IsFreeEditionOrInvalid)
            req.Headers.Add("X-ProGet-Free", "1");

        // Timeouts under one second, including 0, are ignored and HttpWebRequest keeps its own
        // default.
        if (this.Timeout.TotalSeconds >= 1)
            req.Timeout = (int)this.Timeout.TotalMilliseconds;

        return Task.FromResult(req);
    }

    /// <summary>
    /// Performs the live request with no caching. A WebException that carries a non-empty response
    /// body is rethrown with that body text as its message. Other failures, such as network errors
    /// or error responses with no declared length, propagate as they are. The caller owns the
    /// returned DirectResponse.
    /// </summary>
    protected internal virtual async Task<DirectResponse> GetDirectResponseAsync(string? url, CancellationToken cancellationToken = default)
    {
        var request = await this.CreateWebRequestAsync(url!).ConfigureAwait(false);

        HttpWebResponse response;
        try
        {
            response = await request.GetResponseAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse resp && resp.ContentLength > 0)
        {
            using var responseStream = ex.Response.GetResponseStream();
            using var reader = new StreamReader(responseStream, PrivobexLib.UTF8Encoding);

            var buffer = ArrayPool<char>.Shared.Rent(16384);
            // Reads at most one rented buffer's worth of characters (at least 16384), so a large
            // error body is truncated in the message.
            var count = await reader.ReadBlockAsync(buffer, cancellationToken).ConfigureAwait(false);
            var str = buffer.AsSpan(0, count).ToString();

            ArrayPool<char>.Shared.Return(buffer);

            throw new WebException(str, ex, ex.Status, ex.Response);
        }

        // All three conditions must hold: the remote repository sends this header, this
        // installation is on a free or invalid license, and it is not an edge node.
        if (!string.IsNullOrEmpty(response.Headers["X-ProGet-NoFreeConnectors"]) 
            && LicensingInformation.IsFreeEditionOrInvalid
            && !LicensingInformation.IsEdgeNode)
        {
            // Awaited before returning, but failures inside are only logged, so the response is
            // still returned.
            await this.RecordExternalLicensingViolationAsync(url).ConfigureAwait(false);
        }

        return new DirectResponse(response);
    }

    /// <summary>
    /// Each list is joined into one comma-separated string, which doubles as the shared cache key
    /// in BuildFilter.
    /// </summary>
    private FilterExpressions ParseFilters()
    {
        FilterExpression? allowedDist = null;
        if (this.AllowFilters.Count > 0)
            allowedDist = BuildFilter(string.Join(',', this.AllowFilters));

        FilterExpression? deniedDist = null;
        if (this.DenyFilters.Count > 0)
            deniedDist = BuildFilter(string.Join(',', this.DenyFilters));

        return new FilterExpressions(allowedDist, deniedDist);
    }

    /// <summary>
    /// Splits the CSV, trims entries and drops empty ones. Entries accepted by
    /// WildcardMatcher.TryCreate become wildcard matchers; the rest form a case-insensitive
    /// exact-name set. Results live in the static cache with a 30-minute sliding expiry.
    /// </summary>
    private static FilterExpression BuildFilter(string filterCsv)
    {
        // A hit returns the same immutable instance to every connector using identical filter
        // text.
        if (cachedFilters.Get(filterCsv) is FilterExpression cacheHit)
            return cacheHit;

        var specifics = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var wildcards = new List<WildcardMatcher>();

        foreach (var item in filterCsv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (WildcardMatcher.TryCreate(item, out var wc))
                wildcards.Add(wc);
            else
                specifics.Add(item);
        }

        var result = new FilterExpression(specifics.ToFrozenSet(StringComparer.OrdinalIgnoreCase), [.. wildcards]);

        // Set overwrites any entry that another thread stored for the same key meanwhile, which is
        // harmless because both results are built from the same text.
        cachedFilters.Set(
            filterCsv,
            result,
            new CacheItemPolicy
            {
                SlidingExpiration = TimeSpan.FromMinutes(30)
            }
        );

        return result;
    }

    /// <summary>
    /// Records the violation against the bound feed with the URL and its hash. Unbound connectors
    /// skip it, and database errors are logged rather than thrown.
    /// </summary>
    private async Task RecordExternalLicensingViolationAsync(string? url)
    {
        if (this.FeedId == null)
            return;

        try
        {
            await DB.ProGetLicensingViolations_RecordViolationAsync(
                this.FeedId.Value,
                this.ConnectorId.NullIf(0),
                GetUrlHash(url),
                url,
                null,
                null
            ).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            this.LogError("Unhandled exception recording license violation: " + ex.Message, ex);
        }
    }
    /// <summary>
    /// SHA-256 of the normalized URL's UTF-8 bytes; also the cache key used by
    /// GetCachedResponseAsync and passed to AddToCacheAsync.
    /// </summary>
    private static byte[] GetUrlHash(string? url)
    {
        using var sha256 = HashFactory.GetSHA256();
        return sha256.ComputeHash(PrivobexLib.UTF8Encoding.GetBytes(NormalizeUrl(url)));
    }

    private static string NormalizeUrl(string? url)
    {
        var uri = new Uri(url!);

        var path = uri.AbsolutePath;
        // Uri.Query is empty when there is no query, or begins with "?"; trimming leaves only the
        // parameter list.
        var query = uri.Query?.TrimStart('?');

        if (!string.IsNullOrEmpty(query))
            query = string.Join("&", query.Split('&').Where(t => !string.IsNullOrEmpty(t)).Order());

        var normalizedUrl = path;
        if (!string.IsNullOrEmpty(query))
            normalizedUrl += "?" + query;

        return normalizedUrl;
    }

    /// <summary>
    /// Common shape for live and cached responses. The constructor is internal, so only this
    /// assembly can add kinds. Dispose does nothing unless a subclass overrides Dispose(bool).
    /// </summary>
    public abstract class Response : IDisposable
    {
        internal Response()
        {
        }

        public abstract string? ContentType { get; }
        public abstract long ContentLength { get; }

        public abstract Stream GetContentStream();

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
    /// <summary>
    /// Holds a gzip-compressed body in memory. ContentLength reports the uncompressed size as
    /// stored.
    /// </summary>
    protected internal sealed class CachedResponse : Response
    {
        private readonly byte[] compressedContent;

        public CachedResponse(string? contentType, byte[] compressedContent, long uncompressedLength)
        {
            this.ContentType = contentType;
            this.compressedContent = compressedContent;
            this.ContentLength = uncompressedLength;
        }

        public override string? ContentType { get; }
        public override long ContentLength { get; }

        /// <summary>
        /// Each call builds a fresh decompressing stream over a read-only view of the same array,
        /// so the content can be read more than once.
        /// </summary>
        public override Stream GetContentStream() => new System.IO.Compression.GZipStream(new MemoryStream(this.compressedContent, false), System.IO.Compression.CompressionMode.Decompress, false);
    }
    /// <summary>
    /// Wraps a live HttpWebResponse; disposing this object disposes the HTTP response.
    /// </summary>
    protected internal sealed class DirectResponse : Response
    {
        public DirectResponse(HttpWebResponse response) => this.HttpResponse = response;

        public HttpWebResponse HttpResponse { get; }

        public override string? ContentType => this.HttpResponse.ContentType;
        public override long ContentLength => this.HttpResponse.ContentLength;

        public override Stream GetContentStream() => this.HttpResponse.GetResponseStream();

        /// <summary>
        /// Gzips the live body into memory, counting uncompressed bytes through PositionStream,
        /// then stores it under the given connector and hash. The caller receives a CachedResponse
        /// built from the same bytes, so the live stream has been fully consumed and is not used
        /// again.
        /// </summary>
        public async Task<CachedResponse> AddToCacheAsync(int connectorId, byte[] url, byte[] hash)
        {
            int uncompressedLength;
            byte[] compressedData;

            using (var buffer = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream survives the gzip stream's disposal. The
                // gzip stream must be disposed first to flush its final block before ToArray runs
                // below.
                using (var gzip = new System.IO.Compression.GZipStream(buffer, System.IO.Compression.CompressionLevel.Optimal, true))
                using (var source = new PositionStream(this.HttpResponse.GetResponseStream()))
                {
                    await source.CopyToAsync(gzip).ConfigureAwait(false);
                    // The source position after the copy is taken as the number of bytes read,
                    // then narrowed to int.
                    uncompressedLength = (int)source.Position;
                }

                compressedData = buffer.ToArray();
            }

            // A failed database write is ignored, so the caller still receives the content even
            // though the next request will miss the cache.
            try
            {
                await DB.Connectors_UpdateCachedResponseAsync(
                    connectorId,
                    hash,
                    url,
                    this.HttpResponse.ContentType,
                    uncompressedLength,
                    compressedData).ConfigureAwait(false);
            }
            catch
            {
            }

            return new(this.HttpResponse.ContentType, compressedData, uncompressedLength);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                this.HttpResponse.Dispose();

            base.Dispose(disposing);
        }
    }
    /// <summary>
    /// Ordered from weakest to strongest; IsPackageIncluded compares these values with &gt;=, so
    /// the order must not change.
    /// </summary>
    private enum MatchType
    {
        None,
        Wildcard,
        Specific
    }
    /// <summary>
    /// Either part is null when its filter list is empty.
    /// </summary>
    private sealed record FilterExpressions(FilterExpression? Allow, FilterExpression? Deny);
    private sealed record FilterExpression(FrozenSet<string> Specific, WildcardMatcher[] Wildcard)
    {
        /// <summary>
        /// Exact names are checked first, case-insensitively, and win over wildcards. Otherwise the
        /// first wildcard that matches gives Wildcard, and no match gives None.
        /// </summary>
        public MatchType IsMatch(string value)
        {
            if (this.Specific.Contains(value))
                return MatchType.Specific;

            foreach (var wc in this.Wildcard)
            {
                if (wc.IsMatch(value))
                    return MatchType.Wildcard;
            }

            return MatchType.None;
        }
    }
}

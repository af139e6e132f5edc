/*
 * Wraps one feed database row in a feed object whose URLs, connectors, configuration, replication
 * flag and file systems are computed lazily on first use and then kept for that instance's
 * lifetime. The static factory matches the row's feed type name, case-insensitively, to a
 * constructor that is compiled once per type. GetFeed, GetFeedOrNull and TryGetFeed read the row
 * from the database and build a new instance on every call. CreateNewFeed inserts the row and runs
 * the type's InitializeAfterCreate hook inside one transaction, committing only after the hook
 * returns. Log messages go to a sink set with SetLogger when there is one, and to the global
 * logger otherwise.
 */
using System.Collections.Frozen;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Privobex.Diagnostics;
using Privobex.Extensibility.FileSystems;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Extensions.FileSystems;
using Privobex.ProGet.Feeds.Docker;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.ProGet.WebApplication;

namespace Privobex.ProGet.Feeds
{
    public abstract class Feed : IFeed, ILogSink, IProGetLogContext, IDisposable
    {
        /// <summary>
        /// Each Lazy here uses the default thread-safe mode, so its factory runs at most once per
        /// instance. An exception thrown by a factory is cached, and every later read of the
        /// property rethrows it.
        /// </summary>
        private readonly Lazy<string> getBaseUrl;
        private readonly Lazy<string> getFeedBrowseUrl;
        private readonly Lazy<ReadOnlyCollection<Connector>> getConnectors;
        private readonly Lazy<bool> hasActiveReplication;
        private readonly Lazy<FeedConfig> getFeedConfig;
        private readonly Lazy<FileSystem> getWrappedFileSystem;
        private readonly Lazy<FileSystem> getRawFileSystem;
        private readonly IMessage logTemplate;
        /// <summary>
        /// When non-null, Log sends every message here and skips the global logger. Passing null to
        /// SetLogger goes back to the global logger.
        /// </summary>
        private ILogSink overriddenLogger;

        public abstract string DefaultRootStoragePath { get; }
        internal abstract Connector GetFeedConnector(Data.Tables.Connectors c);
        internal abstract Task PurgeFeedAsync(CancellationToken cancellationToken);
        public ConnectorFilterUsage ConnectorFilterUsage { get; set; } = ConnectorFilterUsage.ApiRequest;

        private protected Feed(Data.Tables.Feeds f)
        {
            // The abstract DefaultRootStoragePath is called from this base constructor, before the
            // derived constructor body runs, so overrides must not depend on fields set there. For
            // example, with no override text and Feed_Id 7, the path is the root combined with
            // "F7".
            this.StoragePath = !string.IsNullOrEmpty(f.FeedPathOverride_Text) ? f.FeedPathOverride_Text : Path.Combine(this.DefaultRootStoragePath, $"F{f.Feed_Id}");
            this.getBaseUrl = new Lazy<string>(this.GetProGetBaseUrl);
            this.getFeedBrowseUrl = new Lazy<string>(this.GetFeedBrowseUrl);
            // Counts only non-draft replications whose configured feed ids include this feed. On
            // any error it logs a warning and returns false, and because the Lazy caches that
            // false, this instance keeps reporting no replication.
            this.hasActiveReplication = new Lazy<bool>(() =>
            {
                try
                {
                    return DB.FeedReplications_GetReplications()
                        .Where(r => !r.Draft_Indicator)
                        .SelectMany(r => r.Configuration.FeedIds)
                        .Any(i => i == this.FeedId);
                }
                catch (Exception ex)
                {
                    this.LogWarning("Error loading replication configuration for Feed " + this.FeedName, $"There was an error loading persisted configuration on feed {this.FeedName} (ID={this.FeedId}): \"{ex.Message}\"\n\n" + $"This feed will not replicate until the error is resolved. You can resolve this warning by editing the replication configuration on the manage feed page.");
                    return false;
                }
            });
            // Connector rows are read on first access only, so later database changes are not seen
            // by this instance. Each connector is bound to this feed before the list is exposed.
            this.getConnectors = new Lazy<ReadOnlyCollection<Connector>>(
                () => DB.Connectors_GetConnectors(this.FeedId)
                .Select(this.GetFeedConnectorInternal)
                .ToList()
                .AsReadOnly()
            );
            this.logTemplate = Logger.CreateTemplate("Feed", this);
            // These factories use the constructor argument f rather than Data, so they do not
            // depend on the order of assignments below.
            this.getFeedConfig = new Lazy<FeedConfig>(() => this.CreateFeedConfig(f));
            this.getRawFileSystem = new Lazy<FileSystem>(() => GetRawFileSystem(f.PackageStoreConfiguration_Xml));
            this.getWrappedFileSystem = new Lazy<FileSystem>(this.GetWrappedFileSystem);

            this.Data = f;
            // A row with a null FeedType fails construction with InvalidDataException, and its
            // message uses the type name text.
            this.TypeInfo = FeedTypeInfo.Infos[this.Data.FeedType ?? throw new InvalidDataException("Unknown feed type " + this.Data.FeedType_Name)];
        }

        /// <summary>
        /// Gets the database object for the feed.
        /// </summary>
        public Data.Tables.Feeds Data { get; }
        /// <summary>
        /// Gets the display info for this feed type.
        /// </summary>
        public FeedTypeInfo TypeInfo { get; }

        public int FeedId => this.Data.Feed_Id;
        public string FeedName => this.Data.Feed_Name;
        /// <summary>
        /// Parsed case-insensitively from the stored name on every read. A name that matches no
        /// enum member makes Enum.Parse throw.
        /// </summary>
        public FeedType FeedType => Enum.Parse<FeedType>(this.Data.FeedType_Name, true);
        public string FeedTypeName => this.Data.FeedType_Name;
        public string? FeedDescription => this.Data.Feed_Description;
        /// <summary>
        /// Gets the storage path.
        /// </summary>
        public string StoragePath { get; }
        /// <summary>
        /// Gets the feed's API URL based on the configured ProGet base URL.
        /// </summary>
        public string ProGetBaseUrl => this.getBaseUrl.Value;
        /// <summary>
        /// Not cached: it is rebuilt on every read from FeedType and FeedName.
        /// </summary>
        public virtual string RelativeFeedApiUrl => this.GetRelativeFeedUrl();
        /// <summary>
        /// Gets the unwrapped file system of the feed.
        /// </summary>
        public FileSystem RawFileSystem => this.getRawFileSystem.Value;
        /// <summary>
        /// Gets a wrapped file system that matches the case sensitivity required by the feed.
        /// </summary>
        public FileSystem FileSystem => this.getWrappedFileSystem.Value;
        public ReadOnlyCollection<Connector> Connectors => this.getConnectors.Value;
        public string ProGetFeedBrowseUrl => this.getFeedBrowseUrl.Value;
        public bool HasActiveReplicationConfiguration => this.hasActiveReplication.Value;

        public virtual string ApiEndpointUrl => this.ProGetBaseUrl;
        public virtual bool ShowFileListInOverview => true;

        public FeedConfig FeedConfig => this.getFeedConfig.Value;
        public virtual bool RequiresCaseSensitiveFileSystem => false;

        /// <summary>
        /// Returns a default FeedConfig when the row or its XML is null or empty. Any
        /// deserialization error, or a result that is not a FeedConfig (an invalid cast), is
        /// swallowed and also yields a default FeedConfig.
        /// </summary>
        private protected virtual FeedConfig CreateFeedConfig(Data.Tables.Feeds f)
        {
            if (string.IsNullOrEmpty(f?.FeedConfiguration_Xml))
                return new FeedConfig();

            try
            {
                return (FeedConfig)Persistence.DeserializeFromPersistedObjectXml(f.FeedConfiguration_Xml);
            }
            catch
            {
                return new FeedConfig();
            }
        }

        /// <summary>
        /// These explicit members give log entries the feed id and no connector id.
        /// </summary>
        int? IProGetLogContext.FeedId => this.FeedId;
        int? IProGetLogContext.ConnectorId => null;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A null message is ignored. The field is copied to a local once, so a SetLogger(null)
        /// racing with this call cannot cause a null dereference between the check and the call.
        /// </summary>
        public void Log(IMessage message)
        {
            if (message == null)
                return;

            var overriddenLogger = this.overriddenLogger;
            if (overriddenLogger != null)
            {
                overriddenLogger.Log(message);
                return;
            }

            Logger.Log(message, this.logTemplate);
        }

        public void SetLogger(ILogSink logger)
        {
            this.overriddenLogger = logger;
        }

        /// <summary>
        /// The base throws NotSupportedException, so callers may only use this on feed types that
        /// override it.
        /// </summary>
        public virtual Task ClearCacheAsync()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A size of zero or less skips both checks. The feed quota is checked first against the
        /// feed's stored total plus the new size, then the global quota against the configured
        /// total plus the new size. A quota string that does not parse skips its check. Example: if
        /// the feed quota parses to 10 GB, the feed holds 9.5 GB and 1 GB is added, 10.5 GB cannot
        /// fit and the exception names this feed.
        /// </summary>
        protected void EnsureQuotaMet(long additionalSize, DB.Context? db = null)
        {
            if (additionalSize <= 0)
                return;

            if (StorageQuotaSize.TryParse(this.FeedConfig.StorageQuota, out var feedStorageQuota))
            {
                // Passing db lets the total be read through the caller's own context. A null total
                // counts as 0.
                var currentSize = (db ?? DB.Context.Default).FeedPackageVersions_GetTotalSize(this.FeedId).GetValueOrDefault();
                if (!feedStorageQuota.CanContain(currentSize + additionalSize))
                    throw new StorageQuotaExceededException(this, this.FeedConfig.StorageQuota);
            }

            if (StorageQuotaSize.TryParse(ProGetConfig.Storage.GlobalQuota, out var globalStorageQuota))
            {
                if (!globalStorageQuota.CanContain(ProGetConfig.Storage.TotalSize + additionalSize))
                    throw new StorageQuotaExceededException(feed: null, ProGetConfig.Storage.GlobalQuota);
            }
		}

        /// <summary>
        /// Only the wrapped file system is disposed, and only if it was ever created. When no
        /// wrapper was needed, it is the same object as the raw one.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.getWrappedFileSystem.IsValueCreated)
                this.getWrappedFileSystem.Value.Dispose();
        }

        private Connector GetFeedConnectorInternal(Data.Tables.Connectors c)
        {
            var connector = this.GetFeedConnector(c);
            connector.BindToFeed(this);
            return connector;
        }

        /// <summary>
        /// The configured base URL takes priority: TrimEnd removes all trailing slashes and one is
        /// added back. Without it, the URL comes from the current request and its forwarded
        /// headers, or is the relative "/" when there is no request. The result ends in "feeds/"
        /// followed by the escaped name and a slash, for example "feeds/my%20feed/" for a feed
        /// named "my feed".
        /// </summary>
        private string GetFeedBrowseUrl()
        {
            var baseUrl = ProGetConfig.Web.BaseUrl;
            if (string.IsNullOrEmpty(baseUrl))
            {
                var request = AhHttpContext.Current?.Request;
                if (request != null)
                {
                    var requestUrl = request.Url;
                    var host = request.Headers["X-Forwarded-Host"];
                    var port = AH.ParseInt(request.Headers["X-Forwarded-Port"]);
                    // A forwarded host containing a colon is split at the first colon. The text
                    // after it supplies the port only when no forwarded port value was obtained,
                    // and the host keeps only the text before it.
                    if (!string.IsNullOrEmpty(host))
                    {
                        int hostSeparatorIndex = host.IndexOf(':');
                        if (hostSeparatorIndex >= 0)
                        {
                            if (port == null)
                                port = AH.ParseInt(host.AsSpan(hostSeparatorIndex + 1));

                            host = host[..hostSeparatorIndex];
                        }
                    }
                    var scheme = request.Headers["X-Forwarded-Proto"];

                    // The port is the forwarded one if present. Otherwise the request's own port
                    // is used only when neither a forwarded host nor a forwarded scheme was given.
                    // In all other cases -1 is passed, which tells UriBuilder to use the scheme's
                    // default port.
                    var builder = new UriBuilder(
                        AH.CoalesceString(scheme, requestUrl.Scheme),
                        AH.CoalesceString(host, requestUrl.Host),
                        port ?? (string.IsNullOrEmpty(host) && string.IsNullOrEmpty(scheme) ? requestUrl.Port : -1)
                    );

                    // Clearing a default port keeps it out of the text, so https with 443 gives no
                    // ":443" suffix.
                    if (builder.Uri.IsDefaultPort)
                        builder.Port = -1;

                    baseUrl = builder.ToString();

                    if (!baseUrl.EndsWith("/"))
                        baseUrl += "/";
                }
                else
                {
                    baseUrl = "/";
                }
            }
            else
            {
                baseUrl = baseUrl.TrimEnd('/') + '/';
            }

            return baseUrl + "feeds/" + Uri.EscapeDataString(this.FeedName) + '/';
        }
        /// <summary>
        /// Resolves the base URL exactly as GetFeedBrowseUrl does; the two blocks must be kept in
        /// step. It then appends a path segment for the feed's protocol and the escaped feed name.
        /// </summary>
        private string GetProGetBaseUrl()
        {
            var baseUrl = ProGetConfig.Web.BaseUrl;
            if (string.IsNullOrEmpty(baseUrl))
            {
                var request = AhHttpContext.Current?.Request;
                if (request != null)
                {
                    var requestUrl = request.Url;
                    var port = AH.ParseInt(request.Headers["X-Forwarded-Port"]);
                    var host = request.Headers["X-Forwarded-Host"];
                    if (!string.IsNullOrEmpty(host))
                    {
                        int hostSeparatorIndex = host.IndexOf(':');
                        if (hostSeparatorIndex >= 0)
                        {
                            // try to get the port:
                            if (port == null)
                                port = AH.ParseInt(host.AsSpan(hostSeparatorIndex + 1));

                            // remove the port from the host string:
                            host = host[..hostSeparatorIndex];
                        }
                    }

                    var scheme = request.Headers["X-Forwarded-Proto"];

                    var builder = new UriBuilder(
                        AH.CoalesceString(scheme, requestUrl.Scheme),
                        AH.CoalesceString(host, requestUrl.Host),
                        port ?? (string.IsNullOrEmpty(host) && string.IsNullOrEmpty(scheme) ? requestUrl.Port : -1)
                    );

                    if (builder.Uri.IsDefaultPort)
                        builder.Port = -1;

                    baseUrl = builder.ToString();

                    if (!baseUrl.EndsWith('/'))
                        baseUrl += "/";
                }
                else
                {
                    baseUrl = "/";
                }
            }
            else
            {
                baseUrl = baseUrl.TrimEnd('/') + '/';
            }

            // Docker feeds return only the authority (host and any port, with no scheme), followed
            // by the lowercased, escaped feed name.
            if (this.FeedType == FeedType.Docker)
            {
                var externalRegistryUrl = new Uri(baseUrl);
                return externalRegistryUrl.Authority + "/" + Uri.EscapeDataString(this.FeedName.ToLowerInvariant()) + '/';
            }


            // Types without a special case use their enum name in lower case. For example, a Maven
            // feed named "libs" gets "maven2/libs/" appended to the base URL.
            string protocolName;
            if (this.FeedType == FeedType.Universal)
                protocolName = "upack";
            else if (this.FeedType == FeedType.ProGet || this.FeedType == FeedType.Chocolatey || this.FeedType == FeedType.PowerShell)
                protocolName = "nuget";
            else if (this.FeedType == FeedType.Maven)
                protocolName = "maven2";
            else if (this.FeedType == FeedType.Asset || this.FeedType == FeedType.OpenVsx)
                protocolName = "endpoints";
            else if (this.FeedType == FeedType.Debian)
                protocolName = "debian-feeds";
            else if (this.FeedType == FeedType.Debian2)
                protocolName = "debian";
            else
                protocolName = this.FeedType.ToString().ToLowerInvariant();

            return baseUrl + Uri.EscapeDataString(protocolName) + '/' + Uri.EscapeDataString(this.FeedName) + '/';
        }
        /// <summary>
        /// The protocol mapping must match GetProGetBaseUrl. Docker returns just "/", and Asset and
        /// OpenVsx return early with "/endpoints/". For example, a Universal feed named "tools"
        /// gives "/upack/tools/".
        /// </summary>
        private string GetRelativeFeedUrl()
        {
            if (this.FeedType == FeedType.Docker)
                return "/";

            string protocolName;
            if (this.FeedType == FeedType.Asset || this.FeedType == FeedType.OpenVsx)
                return "/endpoints/" + Uri.EscapeDataString(this.FeedName) + '/';
            else if (this.FeedType == FeedType.Universal)
                protocolName = "upack";
            else if (this.FeedType == FeedType.ProGet || this.FeedType == FeedType.Chocolatey || this.FeedType == FeedType.PowerShell)
                protocolName = "nuget";
            else if (this.FeedType == FeedType.Maven)
                protocolName = "maven2";
            else if (this.FeedType == FeedType.Debian)
                protocolName = "debian-feeds";
            else if (this.FeedType == FeedType.Debian2)
                protocolName = "debian";
            else
                protocolName = this.FeedType.ToString().ToLowerInvariant();

            return '/' + Uri.EscapeDataString(protocolName) + '/' + Uri.EscapeDataString(this.FeedName) + '/';
        }
        /// <summary>
        /// Docker feeds always get the raw file system unchanged. Other feeds are wrapped only when
        /// the raw file system's case sensitivity differs from RequiresCaseSensitiveFileSystem;
        /// otherwise the raw instance itself is returned.
        /// </summary>
        private FileSystem GetWrappedFileSystem()
        {
            var fileSystem = this.RawFileSystem;

            if (this is not DockerFeed)
            {
                if (this.RequiresCaseSensitiveFileSystem)
                {
                    if (!fileSystem.CaseSensitive)
                        fileSystem = new CaseSensitiveFileSystem(fileSystem);
                }
                else
                {
                    if (fileSystem.CaseSensitive)
                        fileSystem = new CaseInsensitiveFileSystem(fileSystem);
                }
            }

            return fileSystem;
        }
        /// <summary>
        /// Blank configuration means a plain directory at StoragePath. Otherwise the persisted
        /// object is used directly if it is a FileSystem, or the file system held by a legacy
        /// package store is used; anything else throws.
        /// </summary>
        private FileSystem GetRawFileSystem(string packageStoreConfig)
        {
            if (string.IsNullOrWhiteSpace(packageStoreConfig))
                return new DirectoryFileSystem(this.StoragePath);

            var fs = Persistence.DeserializeFromPersistedObjectXml(packageStoreConfig);

            if (fs is FileSystem fs1)
                return fs1;
            else if (CompatGetFileSystemForPackageStore(fs) is FileSystem fs2)
                return fs2;

            throw new InvalidOperationException("Invalid configuration: legacy package store is not supported.");
        }

        #region Static

        public static Feed GetFeed(FeedId feedId) => GetFeed(feedId.Id);
        /// <summary>
        /// Throws ArgumentException when no row is found or the row's type has no registered
        /// constructor.
        /// </summary>
        public static Feed GetFeed(int feedId)
        {
            if (TryGetFeed(feedId, out var feed))
                return feed;

            throw new ArgumentException($"The feed (ID={feedId}) does not exist");
        }
        public static Feed GetFeed(string feedName)
        {
            if (TryGetFeed(feedName, out var feed))
                return feed;

            throw new ArgumentException($"A feed named \"(ID={feedName})\" does not exist");
        }
        public static Feed? GetFeedOrNull(FeedId feedId) => GetFeedOrNull(feedId.Id);
        /// <summary>
        /// Returns null instead of throwing in the same cases where GetFeed throws.
        /// </summary>
        public static Feed? GetFeedOrNull(int feedId) => TryGetFeed(feedId, out var feed) ? feed : null;
        public static Feed? GetFeedOrNull(string feedName) => TryGetFeed(feedName, out var feed) ? feed : null;

        /// <summary>
        /// Unlike TryGetFeed, this throws for a null row or an unregistered type name. Type names
        /// are matched case-insensitively.
        /// </summary>
        public static Feed GetFeed(Data.Tables.Feeds dbFeed)
        {
            ArgumentNullException.ThrowIfNull(dbFeed, nameof(dbFeed));

            if (!feedConstructors.TryGetValue(dbFeed.FeedType_Name, out var feedCtor))
                throw new ArgumentException($"Invalid feed type: {dbFeed.FeedType_Name}. Ensure that this FeedType was added to Feed::GetFeedConstructors()");

            return feedCtor(dbFeed);
        }

        public static bool TryGetFeed(FeedId feedId, [MaybeNullWhen(false)] out Feed feed) => TryGetFeed(feedId.Id, out feed);
        public static bool TryGetFeed(int feedId, [MaybeNullWhen(false)] out Feed feed) => TryGetFeed(DB.Feeds_GetFeed(feedId), out feed);
        public static bool TryGetFeed(string feedName, [MaybeNullWhen(false)] out Feed feed) => TryGetFeed(DB.Feeds_GetFeed(feedName: feedName), out feed);

        /// <summary>
        /// Returns false for a null row or an unknown type. Exceptions thrown by the feed
        /// constructor, such as InvalidDataException for a null FeedType, still propagate.
        /// </summary>
        public static bool TryGetFeed(Data.Tables.Feeds dbFeed, [MaybeNullWhen(false)] out Feed feed)
        {
            if (dbFeed != null && feedConstructors.TryGetValue(dbFeed.FeedType_Name, out var feedCtor))
            {
                feed = feedCtor(dbFeed);
                return true;
            }
            else
            {
                feed = null;
                return false;
            }
        }
        /// <summary>
        /// Empty strings are rejected with ArgumentNullException, the same as null.
        /// </summary>
        public static int CreateNewFeed(string name, string feedType, FeedConfig feedConfig)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));
            if (string.IsNullOrEmpty(feedType))
                throw new ArgumentNullException(nameof(feedType));

            using var db = new DB.Context();

            db.BeginTransaction();

            // Value throws InvalidOperationException if the insert returns no id.
            var feedId = db.Feeds_CreateFeed(name, feedType, Persistence.SerializeToPersistedObjectXml(feedConfig)).Value;
            var dbFeed = db.Feeds_GetFeed(feedId);

            // The hook gets the same context, so its writes are part of the transaction that
            // commits on the next line.
            GetFeed(dbFeed).InitializeAfterCreate(db);
            db.CommitTransaction();

            return feedId;
        }
        /// <summary>
        /// This does nothing by default. Feed types that need setup after creation override it.
        /// </summary>
        private protected virtual void InitializeAfterCreate(DB.Context db)
        {
        }
        /// <summary>
        /// This is built in the type initializer, so a missing type or constructor makes any static
        /// access to Feed throw TypeInitializationException. Two type names that differ only in
        /// case make ToFrozenDictionary throw.
        /// </summary>
        private static readonly FrozenDictionary<string, Func<Data.Tables.Feeds, Feed>> feedConstructors =
            GetFeedConstructors().ToFrozenDictionary(k => k.feedType, v => v.ctor, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// For each feed type, this finds a constructor that takes a feed row, public or not. It
        /// compiles "f =&gt; new T(f)" once, so later creations avoid a reflection call on each
        /// use.
        /// </summary>
        private static IEnumerable<(string feedType, Func<Data.Tables.Feeds, Feed> ctor)> GetFeedConstructors()
        {
            foreach (var feedType in Privobex.ProGet.Data.Domains.FeedTypes.GetValues())
            {
                var feedTypeType = Privobex.ProGet.Data.Domains.FeedTypes.ToType(feedType)
                    ?? throw new InvalidDataException("Domains.FeedTypes.ToType is missing Type for \"" + feedType + "\"");
                var ctor = feedTypeType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, [typeof(Data.Tables.Feeds)])
                    ?? throw new InvalidDataException($"ctor(Tables.Feeds) missing from Type \"{feedTypeType}\"");

                var parm = Expression.Parameter(typeof(Data.Tables.Feeds), "f");
                var expr = Expression.Lambda<Func<Data.Tables.Feeds, Feed>>(
                    Expression.New(ctor, parm),
                    parm
                );

                var compiled = expr.Compile();

                yield return (feedType, compiled);
            }
        }

        /// <summary>
        /// Returns the file system of a legacy FileSystemPackageStore, and null for any other
        /// object.
        /// </summary>
        [Obsolete]
        internal static FileSystem? CompatGetFileSystemForPackageStore(object config) => (config as FileSystemPackageStore)?.FileSystem;

        #endregion
    }

    public abstract class Feed<TConnector> : Feed where TConnector : Connector
    {
        /// <summary>
        /// The constructor is internal, so only types in this assembly can derive from this class.
        /// </summary>
        internal Feed(Data.Tables.Feeds f) : base(f)
        {
        }

        /// <summary>
        /// This hides the base property and builds a new array on every read. Cast throws
        /// InvalidCastException if any connector is not a TConnector. A caller holding a plain Feed
        /// reference still gets the base collection.
        /// </summary>
        public new ReadOnlyCollection<TConnector> Connectors => Array.AsReadOnly(base.Connectors.Cast<TConnector>().ToArray());
    }
}

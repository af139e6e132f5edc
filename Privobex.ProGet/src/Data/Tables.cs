/*
 * Defines the typed row objects that data-layer queries return or accept, one class per result
 * shape, each in its own region. Most classes only hold columns: members marked required must be
 * set when the row is created, and nullable types mark columns that may be null. A few classes add
 * members that turn stored text, bytes or XML into richer objects, either again on every read or
 * once, with the result cached in a field or a Lazy<T>. The package-version rows for each feed
 * kind also have static lookups that pass their arguments to DB.Context methods, using
 * DB.Context.Default when no context is given, and some of them filter or re-match the returned
 * rows in memory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Security.Cryptography;
using Privobex.Data;
using Privobex.ProGet;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Serialization;
using Microsoft.AspNetCore.Http;
using Privobex.ProGet.Feeds.Docker;
using Privobex.Extensibility;
using Privobex.ProGet.Licensing;

#nullable enable
namespace Privobex.ProGet.Data
{
    /// <summary>
    /// Row types that map database tables and views one-to-one by property name; the helpers on
    /// them only read or cache what the row holds.
    /// </summary>
    namespace Tables
    {
        #region ApiKeys

        /// <summary>
        /// Row for one API key. Only ApiKey_Configuration is required; the name, description, text,
        /// bytes, dates and disabled flag may all be null. The ApiKey property and the explicit
        /// IApiKeyData member both work from ApiKey_Configuration again on every read, and neither
        /// caches its result.
        /// </summary>
        public class ApiKeys : IApiKeyData
        {
            /// <summary>
            /// Null when the persisted configuration does not parse, so callers must handle a row
            /// whose key data can't be read.
            /// </summary>
            public Privobex.ProGet.ApiKeys.ApiKey? ApiKey => this.ApiKey_Configuration.IsValid ? this.ApiKey_Configuration.Value : null;

            /// <summary>
            /// The interface sees the configuration written back out as XML, not the parsed object.
            /// </summary>
            string IApiKeyData.ApiKey_Configuration => this.ApiKey_Configuration.WriteToXml();

            /// <summary>
            /// Nullable raw bytes for the key, kept apart from ApiKey_Text; no member of this class
            /// reads either one.
            /// </summary>
            public byte[]? ApiKey_Bytes { get; set; }
            /// <summary>
            /// Must be set in the object initializer. Both derived members above read this property
            /// each time, so assigning a new Persisted value changes what they return straight
            /// away.
            /// </summary>
            public required Persisted<Privobex.ProGet.ApiKeys.ApiKey> ApiKey_Configuration { get; set; }
            public string? ApiKey_Description { get; set; }
            public int ApiKey_Id { get; set; }
            public string? ApiKey_Name { get; set; }
            public string? ApiKey_Text { get; set; }
            /// <summary>
            /// Nullable, so a key row may carry no disabled flag; nothing in this class turns a
            /// missing flag into a default.
            /// </summary>
            public YNIndicator? Disabled_Indicator { get; set; }
            /// <summary>
            /// Both dates may be null, and no member here compares them with the current time, so
            /// expiry is not enforced by this type.
            /// </summary>
            public DateTime? Expiration_Date { get; set; }
            public DateTime? LastUsed_Date { get; set; }
        }

        #endregion

        #region ApiKeyTasks

        /// <summary>
        /// Links an API key to a task. Feed_Id and FeedGroup_Id are both nullable, so a row can
        /// name a feed, a feed group, both or neither, and this type does not check which
        /// combination is used.
        /// </summary>
        public class ApiKeyTasks : TableTypes.IApiKeyTaskEntry, ITableValuedInput
        {
            /// <summary>
            /// Non-nullable key id; with ApiKeyTask_Id and Task_Id these are the only members every
            /// row must hold a number for.
            /// </summary>
            public int ApiKey_Id { get; set; }
            public int ApiKeyTask_Id { get; set; }
            public int? Feed_Id { get; set; }
            public int? FeedGroup_Id { get; set; }
            public int Task_Id { get; set; }
        }

        #endregion

        #region DockerRepositories_Extended

        /// <summary>
        /// Repository row widened with counts, latest-image details and descriptions. Most of the
        /// added columns are nullable, so rows may come back without them. IsRemote and IsLocal are
        /// worked out only from DockerRepository_Id and Cached_Indicator.
        /// </summary>
        public class DockerRepositories_Extended
        {
            /// <summary>
            /// A repository id of zero marks a row that came from a remote source and has no local
            /// database row.
            /// </summary>
            public bool IsRemote => this.DockerRepository_Id == 0;
            /// <summary>
            /// Local means stored in this feed and not cached; a null cached flag compares unequal
            /// to false, so it never counts as local.
            /// </summary>
            public bool IsLocal => this.Cached_Indicator == false && !this.IsRemote;

            /// <summary>
            /// Nullable here, unlike on DockerRepositoryTags_Extended and DockerImages_Extended, so
            /// of the three types only this one can report IsLocal as false because the flag itself
            /// is missing.
            /// </summary>
            public YNIndicator? Cached_Indicator { get; set; }
            /// <summary>
            /// Example: id 0 makes IsRemote true and so IsLocal false, whatever Cached_Indicator
            /// holds; id 7 with Cached_Indicator equal to false makes IsLocal true; id 7 with a
            /// null flag makes it false.
            /// </summary>
            public int DockerRepository_Id { get; set; }
            /// <summary>
            /// The counts and the latest-image columns that follow are nullable, so callers must
            /// expect null for any of them.
            /// </summary>
            public int? Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public string? FullDescription_Text { get; set; }
            public int? HelmChartCount { get; set; }
            public int? Image_Count { get; set; }
            public string? Latest_Canonical_Tag_Name { get; set; }
            public int? Latest_DockerImage_Id { get; set; }
            public DateTime? Latest_Published_Date { get; set; }
            public string? Latest_Tag_Name { get; set; }
            public DateTime? Modified_Date { get; set; }
            /// <summary>
            /// The one required string on this row; all the description and icon columns may be
            /// null.
            /// </summary>
            public required string Repository_Name { get; set; }
            public string? RepositoryIcon_Url { get; set; }
            public string? ShortDescription_Text { get; set; }
            public DateTime? Updated_Date { get; set; }
        }

        #endregion

        #region DockerRepositoryTags_Extended

        /// <summary>
        /// A tag joined to its image, repository and feed. Tag_Name, Repository_Name, Image_Digest,
        /// Feed_Name and FeedType_Name are required, while size, vulnerability count, comments and
        /// creation details may be null. Like every IFeedInfo row in this namespace it carries
        /// Feed_Id, Feed_Name and FeedType_Name.
        /// </summary>
        public class DockerRepositoryTags_Extended : IFeedInfo
        {
            /// <summary>
            /// A zero image id marks a remote row, the same as for repositories.
            /// </summary>
            public bool IsRemote => this.DockerImage_Id == 0;
            /// <summary>
            /// Local needs both a stored image and a cached flag equal to false.
            /// </summary>
            public bool IsLocal => this.Cached_Indicator == false && !this.IsRemote;

            public YNIndicator Active_Indicator { get; set; }
            /// <summary>
            /// Not nullable here, so IsLocal depends only on this value and on whether
            /// DockerImage_Id is zero.
            /// </summary>
            public YNIndicator Cached_Indicator { get; set; }
            public string? Canonical_Tag_Name { get; set; }
            public string? Comments_Text { get; set; }
            public DateTime? Created_Date { get; set; }
            public string? CreatedBy_User_Name { get; set; }
            /// <summary>
            /// IsRemote tests this for zero, so any row whose image id is zero reads as remote and
            /// never as local.
            /// </summary>
            public int DockerImage_Id { get; set; }
            public long? DockerImage_Size { get; set; }
            public int? DockerImage_Vulnerability_Count { get; set; }
            public int DockerRepository_Id { get; set; }
            /// <summary>
            /// A plain int here, while the repository row keeps its download count as int?.
            /// </summary>
            public int Download_Count { get; set; }
            public string? Feed_Description { get; set; }
            public int Feed_Id { get; set; }
            public required string Feed_Name { get; set; }
            public required string FeedType_Name { get; set; }
            public int? HelmChartCount { get; set; }
            /// <summary>
            /// Stored as text; this row has no parsed digest member, unlike DockerBlobs and
            /// DockerImages_Extended.
            /// </summary>
            public required string Image_Digest { get; set; }
            public DateTime Published_Date { get; set; }
            public required string Repository_Name { get; set; }
            public required string Tag_Name { get; set; }
        }

        #endregion

        #region DockerBlobs

        /// <summary>
        /// Blob row whose only derived member, Digest, parses Blob_Digest once per row. Feed_Id is
        /// nullable, so a blob row may carry no feed id.
        /// </summary>
        public class DockerBlobs
        {
            /// <summary>
            /// The digest is parsed once on first use and cached, so changing Blob_Digest later
            /// does not change Digest.
            /// </summary>
            private readonly Lazy<DockerDigest?> digestLazy;

            /// <summary>
            /// A Lazy&lt;T&gt; built from only a factory uses the thread-safe mode, so concurrent
            /// first reads run TryParse once and all callers see the same result.
            /// </summary>
            public DockerDigest? Digest => this.digestLazy.Value;

            /// <summary>
            /// Each row builds its own Lazy here, so parsing is paid only by rows whose Digest is
            /// actually read.
            /// </summary>
            public DockerBlobs()
            {
                // The lambda captures this, so the digest is read from Blob_Digest when first
                // asked for, after the row has been filled in; a digest that does not parse gives
                // null.
                this.digestLazy = new Lazy<DockerDigest?>(() => DockerDigest.TryParse(this.Blob_Digest));
            }

            /// <summary>
            /// Must be set when the row is created; Digest reads it only on first access, so it has
            /// to hold the final value before that read.
            /// </summary>
            public required string Blob_Digest { get; set; }
            public long Blob_Size { get; set; }
            /// <summary>
            /// Non-nullable cache flag; unlike the image and tag rows, this type has no IsLocal
            /// helper built on it.
            /// </summary>
            public YNIndicator Cached_Indicator { get; set; }
            public int DockerBlob_Id { get; set; }
            public int Download_Count { get; set; }
            /// <summary>
            /// Nullable, unlike the Feed_Id on most other rows in this file.
            /// </summary>
            public int? Feed_Id { get; set; }
            public DateTime? LastRequested_Date { get; set; }
            public DateTime? LastScan_Date { get; set; }
            public string? MediaType_Name { get; set; }
        }

        #endregion

        #region DockerImages_Extended

        /// <summary>
        /// Image row with repository, size, scan and manifest data. It works out remote and local
        /// state from the id and cache flag, parses both digests on every read, and parses the
        /// manifest JSON once into a cached field unless a manifest has been assigned.
        /// </summary>
        public class DockerImages_Extended
        {
            /// <summary>
            /// Holds the parsed or assigned manifest; null means nothing is cached yet, so the
            /// getter falls back to ManifestJson_Bytes.
            /// </summary>
            private DockerManifest? manifest;

            /// <summary>
            /// Zero in DockerImage_Id marks the row as remote, the same rule the repository and tag
            /// rows use.
            /// </summary>
            public bool IsRemote => this.DockerImage_Id == 0;
            /// <summary>
            /// Cached_Indicator is not nullable here, so IsLocal is true only when the flag equals
            /// false and the image id is not zero.
            /// </summary>
            public bool IsLocal => this.Cached_Indicator == false && !this.IsRemote;
            /// <summary>
            /// Parsed again on each read and not cached; a digest that does not parse gives null.
            /// </summary>
            public DockerDigest? ImageDigest => DockerDigest.TryParse(this.Image_Digest);
            /// <summary>
            /// Also parsed again on each read. ContainerConfigBlob_Digest is nullable, so a row
            /// with no config blob digest passes null to TryParse.
            /// </summary>
            public DockerDigest? ContainerConfigBlobDigest => DockerDigest.TryParse(this.ContainerConfigBlob_Digest);

            /// <summary>
            /// Parses the manifest JSON on first read and keeps it; an explicit set overrides the
            /// stored bytes.
            /// </summary>
            public DockerManifest? Manifest
            {
                // Reads go through three cases in order: an already cached or assigned manifest,
                // then non-empty bytes that are parsed and cached, then null.
                get
                {
                    // A cached or assigned manifest wins over ManifestJson_Bytes, even if the
                    // bytes change later.
                    if (this.manifest != null)
                        return this.manifest;

                    // Null or empty bytes give a null manifest, and nothing is cached, so a later
                    // read checks the bytes again.
                    if (this.ManifestJson_Bytes?.Length > 0)
                    {
                        // MemoryStream over an existing array uses that array without copying it,
                        // and the using block disposes the stream whether Load returns or throws.
                        using (var stream = new MemoryStream(this.ManifestJson_Bytes))
                        {
                            // Any exception from a bad manifest passes to the caller; nothing is
                            // cached in that case.
                            this.manifest = DockerManifest.Load(stream);
                            // If Load returns null, the field stays null, so the next read parses
                            // the bytes again.
                            return this.manifest;
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                // Assigning null clears the cache, so the next read parses ManifestJson_Bytes
                // again; assigning a manifest makes every read ignore the bytes until the field is
                // cleared.
                set => this.manifest = value;
            }

            /// <summary>
            /// Raw text, nullable; no member here parses it.
            /// </summary>
            public string? BlobInfo_Configuration { get; set; }
            public YNIndicator Cached_Indicator { get; set; }
            public string? Canonical_Tag_Name { get; set; }
            public string? ContainerConfigBlob_Digest { get; set; }
            public int? ContainerConfigBlob_Id { get; set; }
            public int DockerImage_Id { get; set; }
            public long? DockerImage_Size { get; set; }
            public int? DockerImage_Vulnerability_Count { get; set; }
            public int DockerRepository_Id { get; set; }
            public int Download_Count { get; set; }
            public int Feed_Id { get; set; }
            /// <summary>
            /// A non-nullable int here, while the repository and tag rows keep HelmChartCount as
            /// int?.
            /// </summary>
            public int HelmChartCount { get; set; }
            public required string Image_Digest { get; set; }
            public string? ImageType_Code { get; set; }
            public DateTime? LastDownload_Date { get; set; }
            public DateTime? LastScan_Date { get; set; }
            /// <summary>
            /// Source for Manifest. It must be set at creation, but the getter still treats a null
            /// or zero-length array as no manifest.
            /// </summary>
            public required byte[] ManifestJson_Bytes { get; set; }
            public DateTime Published_Date { get; set; }
            public required string Repository_Name { get; set; }
        }

        #endregion

        #region DockerImages_Slim

        /// <summary>
        /// Smallest image row: ids, both digests as text, tag, download count and publish date,
        /// plus a hash over the two digest columns that can be compared without loading manifest
        /// bytes.
        /// </summary>
        public class DockerImages_Slim
        {
            /// <summary>
            /// Hashes the image digest and config digest together with SHA-512, giving 64 bytes; it
            /// changes whenever either digest changes.
            /// </summary>
            public byte[] ComputeMetadataHash()
            {
                // The stream lives until after hashing, because the hash reads from it once the
                // writer block has ended.
                using (var stream = new MemoryStream())
                {
                    // BinaryWriter writes a length prefix before each string, so ("ab","c") and
                    // ("a","bc") hash differently. leaveOpen is true so the stream can be rewound
                    // and hashed after the writer is disposed.
                    using (var writer = new BinaryWriter(stream, PrivobexLib.UTF8Encoding, true))
                    {
                        // Image_Digest is written first; swapping the two writes changes every
                        // hash, so hashes made before and after such a change would differ.
                        // Example: a 10-character digest that encodes to 10 bytes is written as
                        // one length byte plus those 10 bytes, and a null config digest adds one
                        // zero length byte, so 12 bytes are hashed.
                        writer.Write(this.Image_Digest);
                        // A missing config digest is written as an empty string, so null and empty
                        // give the same hash.
                        writer.Write(this.ContainerConfigBlob_Digest ?? string.Empty);
                    }

                    // Disposing the writer flushes it; rewinding is needed or the hash would cover
                    // no bytes.
                    stream.Position = 0;

                    // ComputeHash reads from the stream's current position to its end, and the
                    // hash object is disposed as soon as the result is returned.
                    using (var sha = HashFactory.GetSHA512())
                        return sha.ComputeHash(stream);
                }
            }

            public string? Canonical_Tag_Name { get; set; }
            /// <summary>
            /// Nullable; the hash writes an empty string in its place, as traced above.
            /// </summary>
            public string? ContainerConfigBlob_Digest { get; set; }
            public int DockerImage_Id { get; set; }
            public int DockerRepository_Id { get; set; }
            public int Download_Count { get; set; }
            public int Feed_Id { get; set; }
            /// <summary>
            /// Required, and the first value written into the metadata hash.
            /// </summary>
            public required string Image_Digest { get; set; }
            public DateTime Published_Date { get; set; }
        }

        #endregion

        /// <summary>
        /// Replication row; its configuration is parsed lazily from XML.
        /// </summary>
        public class FeedReplications
        {
            /// <summary>
            /// Created per row in the constructor; the first read of Configuration runs GetConfig,
            /// and later reads return the same object even if FeedReplication_Configuration
            /// changes.
            /// </summary>
            private readonly Lazy<ReplicationConfiguration> config;

            public FeedReplications()
            {
                // Lazy so the XML is read after the row's properties are filled in, not in the
                // constructor.
                this.config = new Lazy<ReplicationConfiguration>(this.GetConfig);
            }

            /// <summary>
            /// A Lazy made from only a factory is thread-safe, so concurrent first reads share a
            /// single parse.
            /// </summary>
            public ReplicationConfiguration Configuration => this.config.Value;

            /// <summary>
            /// A blank or unparseable configuration gives a new default object, never null.
            /// </summary>
            private ReplicationConfiguration GetConfig()
            {
                // The whitespace test runs first and && short-circuits, so the parser is never
                // called with null, empty or blank text.
                if (!string.IsNullOrWhiteSpace(this.FeedReplication_Configuration) &&
                    Persistence.TryDeserializeFromPersistedObjectXml(this.FeedReplication_Configuration, out ReplicationConfiguration? config, false))
                {
                    // Reached only when the parse reported success, so config holds the parsed
                    // object here.
                    return config;
                }

                // Reached for blank text and for any text the parse rejects; each such row gets
                // its own new default object, not a shared one.
                return new ReplicationConfiguration();
            }

            /// <summary>
            /// Non-nullable flag kept beside the configuration; GetConfig does not read it.
            /// </summary>
            public YNIndicator Draft_Indicator { get; set; }
            /// <summary>
            /// The XML that GetConfig reads once; set it before the first Configuration read,
            /// because later changes are not picked up.
            /// </summary>
            public string? FeedReplication_Configuration { get; set; }
            public int FeedReplication_Id { get; set; }
            public DateTime? LastRun_Date { get; set; }
            /// <summary>
            /// Required user name for the last change, with ModifiedOn_Date as its non-null time.
            /// </summary>
            public required string ModifiedBy_User { get; set; }
            public DateTime ModifiedOn_Date { get; set; }
        }

        #region Feeds
        /// <summary>
        /// Feed row that also serves as an IProGetLogContext and an IFeedInfo. FeedType is looked
        /// up from FeedType_Name on every read, while FeedConfiguration is parsed once from
        /// FeedConfiguration_Xml and kept in the config field for the life of the row.
        /// </summary>
        public class Feeds : IProGetLogContext, IFeedInfo
        {
            /// <summary>
            /// Null until FeedConfiguration is first read; after that it holds the parsed or
            /// default FeedConfig and is never reset.
            /// </summary>
            private Privobex.ProGet.Feeds.FeedConfig? config;

            /// <summary>
            /// Null when FeedType_Name matches no known feed type.
            /// </summary>
            public Privobex.ProGet.Feeds.FeedType? FeedType => Domains.FeedTypes.ToFeedType(this.FeedType_Name);
            /// <summary>
            /// Parsed once and cached; blank or bad XML falls back to a default FeedConfig, so this
            /// never returns null. Later changes to FeedConfiguration_Xml are not seen.
            /// </summary>
            public Privobex.ProGet.Feeds.FeedConfig FeedConfiguration => this.config ??= (Persistence.TryDeserializeFromPersistedObjectXml(this.FeedConfiguration_Xml, out Privobex.ProGet.Feeds.FeedConfig? c, true) ? c : null) ?? new Privobex.ProGet.Feeds.FeedConfig();

            /// <summary>
            /// Explicit, so this id is reached only through IProGetLogContext; it always mirrors
            /// Feed_Id.
            /// </summary>
            int? IProGetLogContext.FeedId => this.Feed_Id;
            /// <summary>
            /// A feed row is never a connector log context.
            /// </summary>
            int? IProGetLogContext.ConnectorId => null;

            /// <summary>
            /// Non-nullable, while the three Allow flags after it are nullable, so a feed row may
            /// carry no value for any of those rules.
            /// </summary>
            public YNIndicator Active_Indicator { get; set; }
            public YNIndicator? AllowNoncompliant_Indicator { get; set; }
            public YNIndicator? AllowUnassessedVulnerabilities_Indicator { get; set; }
            public YNIndicator? AllowUnknownLicenses_Indicator { get; set; }
            public YNIndicator Cache_Connectors_Indicator { get; set; }
            public string? DropPath_Text { get; set; }
            public string? Feed_Description { get; set; }
            public int Feed_Id { get; set; }
            public required string Feed_Name { get; set; }
            /// <summary>
            /// Read only on the first FeedConfiguration access. Unlike FeedReplications, no
            /// whitespace check is made here before the text is passed to the parser.
            /// </summary>
            public string? FeedConfiguration_Xml { get; set; }
            public int? FeedGroup_Id { get; set; }
            public string? FeedPathOverride_Text { get; set; }
            /// <summary>
            /// Nullable number; no member here maps it to a state.
            /// </summary>
            public int? FeedState_Number { get; set; }
            /// <summary>
            /// Required, and read on every FeedType access, so changing it changes FeedType at
            /// once, unlike the cached configuration.
            /// </summary>
            public required string FeedType_Name { get; set; }
            public DateTime? LastPackageUpdate_Date { get; set; }
            public DateTime? LastPolicyUpdate_Date { get; set; }
            public DateTime? LastSync_Date { get; set; }
            /// <summary>
            /// This XML and the replication XML below are kept as raw text; no member of this class
            /// parses them.
            /// </summary>
            public string? PackageStoreConfiguration_Xml { get; set; }
            public string? ReplicationConfiguration_Xml { get; set; }
        }
        #endregion

        #region DashboardFeeds

        /// <summary>
        /// Feed summary with sizes, counts and health flags. Cache_Size, Feed_Size and all three
        /// counts are nullable, while both detection flags are not. Unlike Feeds,
        /// FeedConfiguration_Xml is held only as text, with no parsed view.
        /// </summary>
        public class DashboardFeeds : IFeedInfo
        {
            public YNIndicator Active_Indicator { get; set; }
            /// <summary>
            /// Sizes are longs, so totals above the int range fit; both may be null.
            /// </summary>
            public long? Cache_Size { get; set; }
            public YNIndicator ErrorsDetected_Indicator { get; set; }
            public int Feed_Id { get; set; }
            public required string Feed_Name { get; set; }
            public long? Feed_Size { get; set; }
            public string? FeedConfiguration_Xml { get; set; }
            public required string FeedType_Name { get; set; }
            public int? Package_Count { get; set; }
            public long? Package_Download_Count { get; set; }
            public int? Version_Count { get; set; }
            /// <summary>
            /// Non-nullable, like ErrorsDetected_Indicator, so every dashboard row carries both
            /// flags.
            /// </summary>
            public YNIndicator WarningsDetected_Indicator { get; set; }
        }

        #endregion

        #region DashboardPackages_Latest

        /// <summary>
        /// One package version per row with its feed names. Package_Id and Version_Text are
        /// required strings, and Group_Id and Published_Date may be null.
        /// </summary>
        public class DashboardPackages_Latest : IFeedInfo
        {
            public int Feed_Id { get; set; }
            public required string Feed_Name { get; set; }
            public required string FeedType_Name { get; set; }
            public string? Group_Id { get; set; }
            /// <summary>
            /// A string here, not a numeric id, unlike Package_Id on NpmPackages and PackageIds.
            /// </summary>
            public required string Package_Id { get; set; }
            public DateTime? Published_Date { get; set; }
            public required string Version_Text { get; set; }
        }

        #endregion

        #region PackageNameIds
        /// <summary>
        /// Names are kept in both given and lower case; the lower-case columns back
        /// case-insensitive lookups.
        /// </summary>
        public class PackageNameIds : IPackageNameId
        {
            /// <summary>
            /// Both name forms are required here, and nothing in the class keeps Package_Name_Lower
            /// in step with Package_Name, so whoever creates the row must set both.
            /// </summary>
            public required string Package_Name { get; set; }
            public required string Package_Name_Lower { get; set; }
            /// <summary>
            /// The group forms are nullable, so a package with no group carries null in both.
            /// </summary>
            public string? PackageGroup_Name { get; set; }
            public string? PackageGroup_Name_Lower { get; set; }
            /// <summary>
            /// The numeric id that the other package-name and version rows refer to by the same
            /// property name.
            /// </summary>
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
        }
        #endregion

        #region PackageNameIds_Duplicates
        /// <summary>
        /// Same name columns as PackageNameIds plus Max_PackageVersion_Id, except that here the
        /// lower-case name may be null.
        /// </summary>
        public class PackageNameIds_Duplicates : IPackageNameId
        {
            /// <summary>
            /// Nullable, so a row may carry no highest version id.
            /// </summary>
            public int? Max_PackageVersion_Id { get; set; }
            public required string Package_Name { get; set; }
            public string? Package_Name_Lower { get; set; }
            public string? PackageGroup_Name { get; set; }
            public string? PackageGroup_Name_Lower { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
        }
        #endregion

        #region LicensePackageNameIds_Extended
        /// <summary>
        /// Package name columns paired with a License_Id; as in the duplicates row, the lower-case
        /// forms may be null.
        /// </summary>
        public class LicensePackageNameIds_Extended : IPackageNameId
        {
            public int License_Id { get; set; }
            public required string Package_Name { get; set; }
            public string? Package_Name_Lower { get; set; }
            public string? PackageGroup_Name { get; set; }
            public string? PackageGroup_Name_Lower { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
        }
        #endregion

        #region RMetadataPackageVersions_Extended
        /// <summary>
        /// Package version row with its last search date, result code and latest version.
        /// PackageInfo_Configuration is typed as an optional Persisted&lt;RPackageInfo&gt;, whereas
        /// RMetadataPackageVersions keeps a column of the same name as a plain string.
        /// </summary>
        public class RMetadataPackageVersions_Extended : IPackageNameId
        {
            public DateTime LastSearch_Date { get; set; }
            public required string LastSearchResult_Code { get; set; }
            public required string Latest_Version { get; set; }
            public required string Package_Name { get; set; }
            public required string Package_Version { get; set; }
            public string? PackageGroup_Name { get; set; }
            /// <summary>
            /// Nullable, so a row may have no package info at all; nothing here reads or checks it.
            /// </summary>
            public Persisted<Privobex.ProGet.RMetadata.RPackageInfo>? PackageInfo_Configuration { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
            public int RMetadataProvider_Id { get; set; }
        }
        #endregion

        #region FeedPackageVersions_WithAnalysis
        /// <summary>
        /// Feed package version joined to its analysis. Analysis_Date, Result_Code and Detail_Text
        /// are nullable, so a version with no analysis can still be represented, and
        /// Allow_Indicator and Deprecated_Indicator may also be null.
        /// </summary>
        public class FeedPackageVersions_WithAnalysis : IPackageVersionId
        {
            public YNIndicator? Allow_Indicator { get; set; }
            public DateTime? Analysis_Date { get; set; }
            public YNIndicator Cached_Indicator { get; set; }
            public YNIndicator? Deprecated_Indicator { get; set; }
            public string? DeprecationReason_Text { get; set; }
            public string? Detail_Text { get; set; }
            public long Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public required string Feed_Name { get; set; }
            public required string FeedType_Name { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public YNIndicator Listed_Indicator { get; set; }
            public required string Package_Name { get; set; }
            public required string Package_Version { get; set; }
            public string? PackageGroup_Name { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
            public int PackageVersion_Id { get; set; }
            public string? Qualifier_Text { get; set; }
            public string? Result_Code { get; set; }
        }
        #endregion

        #region FeedPackageVersions_Retention
        /// <summary>
        /// Version row with size, usage dates and download counts. LastUsed_Date and Published_Date
        /// are non-null, while LastAnalyzed_Date and UsedByActiveBuild_Indicator may be null.
        /// </summary>
        public class FeedPackageVersions_Retention : IPackageVersionId
        {
            public YNIndicator Cached_Indicator { get; set; }
            public long Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public DateTime? LastAnalyzed_Date { get; set; }
            public DateTime LastUsed_Date { get; set; }
            public required string Package_Name { get; set; }
            public long Package_Size { get; set; }
            public required string Package_Version { get; set; }
            public string? PackageGroup_Name { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
            public int PackageVersion_Id { get; set; }
            public DateTime Published_Date { get; set; }
            public string? Qualifier_Text { get; set; }
            public YNIndicator? UsedByActiveBuild_Indicator { get; set; }
        }
        #endregion

        #region DockerImages_Packages
        /// <summary>
        /// Pairs a DockerImage_Id with package version columns, a required DatabasePath_Text and an
        /// optional vulnerability count.
        /// </summary>
        public class DockerImages_Packages : IPackageVersionId
        {
            public required string DatabasePath_Text { get; set; }
            public int DockerImage_Id { get; set; }
            public required string Package_Name { get; set; }
            public required string Package_Version { get; set; }
            public string? PackageGroup_Name { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
            public int PackageVersion_Id { get; set; }
            public string? Qualifier_Text { get; set; }
            public int? Vulnerability_Count { get; set; }
        }
        #endregion

        #region PackageVersionIds_Extended
        /// <summary>
        /// Version ids with their name and type columns and both lower-case forms, which may be
        /// null here; Max_PackageVersion_Id is optional as well.
        /// </summary>
        public class PackageVersionIds_Extended : IPackageVersionId
        {
            public int? Max_PackageVersion_Id { get; set; }
            public required string Package_Name { get; set; }
            public string? Package_Name_Lower { get; set; }
            public required string Package_Version { get; set; }
            public string? PackageGroup_Name { get; set; }
            public string? PackageGroup_Name_Lower { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
            public int PackageVersion_Id { get; set; }
            public string? Qualifier_Text { get; set; }
        }
        #endregion

        #region ProjectBuildPackages_Extended
        /// <summary>
        /// A package version as used in one project build, with the build number, stage, project
        /// and release names and the analysis result. Result_Code is required, but Analysis_Date
        /// and Detail_Text are not.
        /// </summary>
        public class ProjectBuildPackages_Extended : IPackageVersionId
        {
            public DateTime? Analysis_Date { get; set; }
            public required string Build_Number { get; set; }
            public DateTime Created_Date { get; set; }
            public string? Detail_Text { get; set; }
            public DateTime? LastAnalyzed_Date { get; set; }
            public required string Package_Name { get; set; }
            public required string Package_Version { get; set; }
            public string? PackageGroup_Name { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
            public int PackageVersion_Id { get; set; }
            public int Project_Id { get; set; }
            public required string Project_Name { get; set; }
            public int ProjectBuild_Id { get; set; }
            public required string ProjectBuildStage_Name { get; set; }
            public string? Qualifier_Text { get; set; }
            public string? Release_Number { get; set; }
            public required string Result_Code { get; set; }
            public int? Vulnerability_Count { get; set; }
        }
        #endregion

        #region ProjectIssues_Extended
        /// <summary>
        /// Project issue row whose build id, release number, owner and version id are optional.
        /// ResolvedOn_Date is nullable, so an issue may have no resolve date stored.
        /// </summary>
        public class ProjectIssues_Extended : IPackageVersionId
        {
            /// <summary>
            /// A null version id is passed through the interface as 0.
            /// </summary>
            int IPackageVersionId.PackageVersion_Id => this.PackageVersion_Id ?? 0;

            public string? Build_Number { get; set; }
            public DateTime CreatedOn_Date { get; set; }
            public string? Detail_Text { get; set; }
            public int Issue_Sequence { get; set; }
            public required string Package_Name { get; set; }
            public required string Package_Version { get; set; }
            public string? PackageGroup_Name { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
            /// <summary>
            /// Example: a row with null here reads 0 through IPackageVersionId and null through the
            /// class itself; a row holding 12 reads 12 both ways.
            /// </summary>
            public int? PackageVersion_Id { get; set; }
            public int Project_Id { get; set; }
            public required string Project_Name { get; set; }
            public string? Project_Owner { get; set; }
            public int? ProjectBuild_Id { get; set; }
            public string? Qualifier_Text { get; set; }
            public string? Release_Number { get; set; }
            public DateTime? ResolvedOn_Date { get; set; }
        }
        #endregion

        #region LicensePackageVersionIds_Extended
        /// <summary>
        /// A license paired with one package version and its name columns; version text and name
        /// are required, and the lower-case forms are optional.
        /// </summary>
        public class LicensePackageVersionIds_Extended : IPackageVersionId
        {
            public int License_Id { get; set; }
            public required string Package_Name { get; set; }
            public string? Package_Name_Lower { get; set; }
            public required string Package_Version { get; set; }
            public string? PackageGroup_Name { get; set; }
            public string? PackageGroup_Name_Lower { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
            public int PackageVersion_Id { get; set; }
            public string? Qualifier_Text { get; set; }
        }
        #endregion

        #region PgvdAssessments_Extended

        /// <summary>
        /// Assessment row joined to its assessment type, carrying the type's colour and severity so
        /// the shared GetColor mapping applies to it.
        /// </summary>
        public class PgvdAssessments_Extended : IPgvdAssessmentType
        {
            /// <summary>
            /// The colour comes from Color_Value; since that is a non-null int here, the severity
            /// fallback is never used.
            /// </summary>
            public Color Color => PgvdAssessmentTypes.GetColor(this.Color_Value, this.Severity_Code);

            /// <summary>
            /// Nullable, so an assessment may have no user name stored.
            /// </summary>
            public string? AssessedBy_User_Name { get; set; }
            public DateTime Assessment_Date { get; set; }
            public int Assessment_Id { get; set; }
            public int AssessmentType_Id { get; set; }
            public required string AssessmentType_Name { get; set; }
            public int Color_Value { get; set; }
            public string? Description_Text { get; set; }
            /// <summary>
            /// Nullable, and no member here compares it with the current date.
            /// </summary>
            public DateTime? Expiry_Date { get; set; }
            public required string PgvdId_Text { get; set; }
            /// <summary>
            /// Policy_Id and Project_Id are both optional, so an assessment may name a policy, a
            /// project, both or neither.
            /// </summary>
            public int? Policy_Id { get; set; }
            public int? Project_Id { get; set; }
            public required string Severity_Code { get; set; }
            public int Vulnerability_Id { get; set; }
        }

        #endregion

        #region PgvdAssessmentTypes

        /// <summary>
        /// Assessment type row that parses its two auto-assess range columns again on every read
        /// and maps its colour through GetColor; neither range is cached.
        /// </summary>
        public class PgvdAssessmentTypes : IPgvdAssessmentType
        {
            /// <summary>
            /// Null when the stored range is missing or does not parse.
            /// </summary>
            public CVSSRange? CvssAssessmentRange => CVSSRange.TryParse(this.AutoAssess_CVSS_Range, out var range) ? range : null;
            /// <summary>
            /// Parsed again on each read from AutoAssess_Pvrs_Csv, the same way as the CVSS range,
            /// giving null when TryParse reports failure.
            /// </summary>
            public PVRSRange? PvrsAssessmentRange => PVRSRange.TryParse(this.AutoAssess_Pvrs_Csv, out var range) ? range : null;
            /// <summary>
            /// Color_Value is a non-null int on this row too, so the severity code never changes
            /// the colour of a type row.
            /// </summary>
            public Color Color => PgvdAssessmentTypes.GetColor(this.Color_Value, this.Severity_Code);

            /// <summary>
            /// An explicit colour wins; with no colour the severity code picks a default, and
            /// unknown codes share the last one.
            /// </summary>
            public static Color GetColor(int? color, string severityCode)
            {
                // The switch is on the exact codes "L", "M" and "C"; the match is case-sensitive.
                int value = color ?? severityCode switch
                {
                    "L" => 4824717,
                    "M" => 15914551,
                    "C" => 13313073,
                    _ => 10923446
                };
                // The switch expression binds tighter than ??, and ?? evaluates its right side
                // only when color is null. Example: GetColor(null, "M") takes the second constant,
                // GetColor(null, "m") and GetColor(null, null) both take the last one, and
                // GetColor(5, "L") builds new Color(5).
                return new Color(value);
            }

            /// <summary>
            /// Non-nullable; nothing in this class reads it.
            /// </summary>
            public YNIndicator Active_Indicator { get; set; }
            public int AssessmentType_Id { get; set; }
            public required string AssessmentType_Name { get; set; }
            /// <summary>
            /// Raw inputs for CvssAssessmentRange and PvrsAssessmentRange; changing them changes
            /// the next read of those properties.
            /// </summary>
            public string? AutoAssess_CVSS_Range { get; set; }
            public string? AutoAssess_Pvrs_Csv { get; set; }
            public int Color_Value { get; set; }
            public string? Description_Text { get; set; }
            /// <summary>
            /// Nullable, and nothing here applies it to a date.
            /// </summary>
            public int? Expiration_Days { get; set; }
            public required string Severity_Code { get; set; }
        }

        #endregion

        #region LicenseFiles

        /// <summary>
        /// License file row holding contents, description and hash bytes, with FileHash built from
        /// the hash bytes on demand.
        /// </summary>
        public class LicenseFiles
        {
            /// <summary>
            /// Built once from File_Hash_Bytes on first read; later changes to the bytes are not
            /// seen.
            /// </summary>
            private readonly Lazy<HexString> hash;

            /// <summary>
            /// Only creates the Lazy; no hash is built until FileHash is read.
            /// </summary>
            public LicenseFiles()
            {
                // The lambda reads File_Hash_Bytes through this when the Lazy first runs, so it
                // sees the value set by the object initializer, not the unset one during
                // construction.
                this.hash = new Lazy<HexString>(() => new HexString(this.File_Hash_Bytes));
            }

            /// <summary>
            /// Every read after the first returns the same HexString instance.
            /// </summary>
            public HexString FileHash => this.hash.Value;

            /// <summary>
            /// Required, like the description and hash bytes, so a row cannot be built without
            /// them.
            /// </summary>
            public required byte[] File_Contents_Bytes { get; set; }
            public required string File_Description_Text { get; set; }
            public required byte[] File_Hash_Bytes { get; set; }
            public int License_Id { get; set; }
        }

        #endregion

        #region Packages_FeedSync

        /// <summary>
        /// Package identity and hash row checked by MatchesHash. Its four algorithm hash columns
        /// are nullable, while Package_Hash, the names, version and file type are required.
        /// </summary>
        public class Packages_FeedSync
        {
            /// <summary>
            /// MatchesHash picks one of these by the given hash's length in bytes: 64 for SHA512,
            /// 32 for SHA256, 20 for SHA1 and 16 for MD5, the standard output sizes of those
            /// algorithms. A 48-byte hash can match only through Package_Hash.
            /// </summary>
            public byte[]? MD5 { get; set; }
            public byte[]? SHA1 { get; set; }
            public byte[]? SHA256 { get; set; }
            public byte[]? SHA512 { get; set; }

            /// <summary>
            /// True when the given hash equals the stored package hash, or equals the stored hash
            /// of the algorithm implied by its length.
            /// </summary>
            public bool MatchesHash(byte[]? hash)
            {
                // use the prescribed hash, if possible
                if (AH.Equals(this.Package_Hash, hash))
                    return true;

                // otherwise guess the hash type from its length in bytes and compare against that hash

                return (hash?.Length ?? 0) switch
                {
                    64 => AH.Equals(hash, this.SHA512),
                    32 => AH.Equals(hash, this.SHA256),
                    20 => AH.Equals(hash, this.SHA1),
                    16 => AH.Equals(hash, this.MD5),
                    _ => false,
                };
            }

            /// <summary>
            /// Non-nullable feed id, with Updated_Date as the non-null time of the row.
            /// </summary>
            public int Feed_Id { get; set; }
            public required string File_Type { get; set; }
            public required string Group_Name { get; set; }
            /// <summary>
            /// Compared first in MatchesHash, before any length-based choice; a null argument has
            /// length 0 there, so it can match only through this comparison.
            /// </summary>
            public required byte[] Package_Hash { get; set; }
            public required string Package_Name { get; set; }
            public DateTime Updated_Date { get; set; }
            public required string Version_Text { get; set; }
        }

        #endregion

        #region ProjectBuilds_Extended

        /// <summary>
        /// Build row with project, stage and release names, issue, license and package counts, and
        /// a Configuration member that parses ProjectBuild_Configuration once and caches it in
        /// config.
        /// </summary>
        public class ProjectBuilds_Extended
        {
            /// <summary>
            /// Null until Configuration is first read; it is never reset, so later edits to
            /// ProjectBuild_Configuration are not seen through Configuration.
            /// </summary>
            private Privobex.ProGet.Projects.ProjectReleaseConfiguration? config;

            /// <summary>
            /// Parsed once and cached; blank or bad XML gives a default configuration, never null.
            /// </summary>
            public Privobex.ProGet.Projects.ProjectReleaseConfiguration Configuration 
                => this.config ??= (Persistence.TryDeserializeFromPersistedObjectXml(this.ProjectBuild_Configuration, out Privobex.ProGet.Projects.ProjectReleaseConfiguration? c, true) ? c : null) ?? new Privobex.ProGet.Projects.ProjectReleaseConfiguration();

            public required string Build_Number { get; set; }
            public required string BuildStatus_Code { get; set; }
            public DateTime Created_Date { get; set; }
            /// <summary>
            /// Nullable, so a build row may carry no feed group id.
            /// </summary>
            public int? FeedGroup_Id { get; set; }
            /// <summary>
            /// The counts here are non-nullable ints, so every row carries a number for each, where
            /// other rows such as Projects_WithLatestBuild use int?.
            /// </summary>
            public int IssueCount { get; set; }
            public DateTime? LastAnalyzed_Date { get; set; }
            public string? LastAnalyzed_Result_Code { get; set; }
            public int LicenseCount { get; set; }
            public int PackageCount { get; set; }
            public string? Project_Description { get; set; }
            public int Project_Id { get; set; }
            public required string Project_Name { get; set; }
            /// <summary>
            /// Raw XML read only by the first Configuration access.
            /// </summary>
            public string? ProjectBuild_Configuration { get; set; }
            public int ProjectBuild_Id { get; set; }
            public int? ProjectBuildRelease_Id { get; set; }
            public required string ProjectBuildStage_Name { get; set; }
            public string? Release_Number { get; set; }
            public int Unresolved_Issue_Count { get; set; }
            public DateTime Updated_Date { get; set; }
            /// <summary>
            /// Vulnerability_Count and VunlCount are separate non-nullable ints; nothing in this
            /// class relates one to the other.
            /// </summary>
            public int Vulnerability_Count { get; set; }
            public int VunlCount { get; set; }
        }

        #endregion

        #region ProjectBuildStages

        /// <summary>
        /// Stage row with a name and an XML configuration parsed on demand into a
        /// BuildStageConfiguration.
        /// </summary>
        public class ProjectBuildStages
        {
            /// <summary>
            /// Stays null until Configuration is read; the parsed or default object is then reused
            /// for every later read.
            /// </summary>
            private Privobex.ProGet.Projects.BuildStageConfiguration? config;
            /// <summary>
            /// Same pattern: cached on first read, with a default when the XML is missing or bad.
            /// </summary>
            public Privobex.ProGet.Projects.BuildStageConfiguration Configuration
                => this.config ??= (Persistence.TryDeserializeFromPersistedObjectXml(this.ProjectBuildStage_Configuration, out Privobex.ProGet.Projects.BuildStageConfiguration? c, true) ? c : null) ?? new Privobex.ProGet.Projects.BuildStageConfiguration();

            /// <summary>
            /// Nullable raw XML; a null value takes the same path to a default object as text that
            /// does not parse.
            /// </summary>
            public string? ProjectBuildStage_Configuration { get; set; }
            public int ProjectBuildStage_Id { get; set; }
            public required string ProjectBuildStage_Name { get; set; }
        }

        #endregion

        #region FeedPackageVersions_Extended

        /// <summary>
        /// Package-version row shared by several feed kinds, with hashes, manifest bytes and
        /// download counts, plus public static lookups that query by feed and package identity
        /// through DB.Context.
        /// </summary>
        public class FeedPackageVersions_Extended : IFeedInfo, IFeedPackageVersionTable<FeedPackageVersions_Extended>, IFeedPackageVersionTable, IPackageVersionId
        {
            /// <summary>
            /// A null deprecation flag counts as not deprecated.
            /// </summary>
            public bool IsDeprecated => this.Deprecated_Indicator ?? false;

            /// <summary>
            /// Uses the default database context when none is given; the same applies to every
            /// lookup below.
            /// </summary>
            public static FeedPackageVersions_Extended? GetRow(int feedId, PackageVersionId id, DB.Context? db = null)
                => (db ?? DB.Context.Default).FeedPackageVersions_GetPackageVersion(feedId, id.Id, id.Name.Type, id.Name.Group, id.Name.Name, id.Version, id.Qualifier);

            /// <summary>
            /// Takes apart an optional name id; with none, all versions in the feed are returned.
            /// </summary>
            public static IEnumerable<FeedPackageVersions_Extended> EnumerateRows(int feedId, PackageNameId? nameId = null, string? version = null, DB.Context? db = null)
                => EnumerateRows(feedId, nameId?.Type, nameId?.Id, nameId?.Group, nameId?.Name, version, db);
            /// <summary>
            /// A null or empty version means every version; otherwise versions match ignoring case
            /// and are filtered in memory after the query.
            /// </summary>
            public static IEnumerable<FeedPackageVersions_Extended> EnumerateRows(int feedId, string type, int? nameId = null, string group = null, string name = null, string version = null, DB.Context? db = null)
                => (db ?? DB.Context.Default).FeedPackageVersions_GetPackageVersions(feedId, nameId, type, group, name).Where(r => string.IsNullOrEmpty(version) || string.Equals(r.Package_Version, version, StringComparison.OrdinalIgnoreCase));

            /// <summary>
            /// Passes stableOnly and searchTerm straight to the query, so no filtering by them
            /// happens in this method; a null db uses DB.Context.Default.
            /// </summary>
            public static IEnumerable<FeedPackageVersions_Extended> EnumerateLatestVersionRows(int feedId, bool stableOnly = false, string searchTerm = null, DB.Context? db = null)
                => (db ?? DB.Context.Default).FeedPackageVersions_GetLatestPackageVersions(feedId, stableOnly, searchTerm);

            public YNIndicator? Allow_Indicator { get; set; }
            public YNIndicator Cached_Indicator { get; set; }
            /// <summary>
            /// Nullable; IsDeprecated reads null as false.
            /// </summary>
            public YNIndicator? Deprecated_Indicator { get; set; }
            public string? DeprecationReason_Text { get; set; }
            public long Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public required string Feed_Name { get; set; }
            public required string FeedType_Name { get; set; }
            public string? FileName_Text { get; set; }
            /// <summary>
            /// All four hash columns are nullable, so a row may lack any or all of them.
            /// </summary>
            public byte[]? Hash_MD5_Bytes { get; set; }
            public byte[]? Hash_SHA1_Bytes { get; set; }
            public byte[]? Hash_SHA256_Bytes { get; set; }
            public byte[]? Hash_SHA512_Bytes { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public YNIndicator Listed_Indicator { get; set; }
            /// <summary>
            /// Nullable raw manifest; nothing in this class parses it.
            /// </summary>
            public byte[]? Manifest_Bytes { get; set; }
            public string? Origin_Url { get; set; }
            public required string Package_Name { get; set; }
            public long Package_Size { get; set; }
            /// <summary>
            /// EnumerateRows compares this with the requested version ignoring case. Example: a
            /// request for "1.0.0-RC1" keeps a row holding "1.0.0-rc1" but not one holding "1.0.0",
            /// since the whole text must match.
            /// </summary>
            public required string Package_Version { get; set; }
            public string? PackageGroup_Name { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
            public int PackageVersion_Id { get; set; }
            public DateTime Published_Date { get; set; }
            public string? PublishedBy_User_Name { get; set; }
            public string? Qualifier_Text { get; set; }
            /// <summary>
            /// Kept apart from Download_Count; nothing here computes one from the other.
            /// </summary>
            public long Total_Download_Count { get; set; }
        }

        #endregion

        #region ApkFeedPackageVersions_Extended

        /// <summary>
        /// Apk package-version row with a Checksum_Bytes column and two latest-version flags, plus
        /// static lookups in the same shape as the shared feed row, but with one EnumerateRows
        /// overload instead of two.
        /// </summary>
        public class ApkFeedPackageVersions_Extended : IFeedInfo, IFeedPackageVersionTable<ApkFeedPackageVersions_Extended>, IFeedPackageVersionTable, IPackageVersionId
        {
            /// <summary>
            /// Passes every part of the PackageVersionId, including its Id and Qualifier, to one
            /// query; the return type allows null.
            /// </summary>
            public static ApkFeedPackageVersions_Extended? GetRow(int feedId, PackageVersionId id, DB.Context? db = null)
                => (db ?? DB.Context.Default).Apk_GetPackageVersion(feedId, id.Id, id.Name.Type, id.Name.Group, id.Name.Name, id.Version, id.Qualifier);

            /// <summary>
            /// The version filter is case-insensitive and runs in memory on the query result.
            /// </summary>
            public static IEnumerable<ApkFeedPackageVersions_Extended> EnumerateRows(int feedId, PackageNameId? nameId = null, string? version = null, DB.Context? db = null)
                => (db ?? DB.Context.Default).Apk_GetPackageVersions(feedId, nameId?.Id, nameId?.Type, nameId?.Group, nameId?.Name).Where(r => string.IsNullOrEmpty(version) || string.Equals(r.Package_Version, version, StringComparison.OrdinalIgnoreCase));

            /// <summary>
            /// Forwards stableOnly and searchTerm to the query unchanged; nothing is filtered here.
            /// </summary>
            public static IEnumerable<ApkFeedPackageVersions_Extended> EnumerateLatestVersionRows(int feedId, bool stableOnly = false, string searchTerm = null, DB.Context? db = null)
                => (db ?? DB.Context.Default).Apk_GetLatestPackageVersions(feedId, stableOnly, searchTerm);

            public YNIndicator? Allow_Indicator { get; set; }
            public YNIndicator Cached_Indicator { get; set; }
            /// <summary>
            /// Nullable, and kept apart from the four hash columns.
            /// </summary>
            public byte[]? Checksum_Bytes { get; set; }
            public YNIndicator? Deprecated_Indicator { get; set; }
            public string? DeprecationReason_Text { get; set; }
            public long Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public required string Feed_Name { get; set; }
            public required string FeedType_Name { get; set; }
            public string? FileName_Text { get; set; }
            public byte[]? Hash_MD5_Bytes { get; set; }
            public byte[]? Hash_SHA1_Bytes { get; set; }
            public byte[]? Hash_SHA256_Bytes { get; set; }
            public byte[]? Hash_SHA512_Bytes { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            /// <summary>
            /// Both latest-version flags are non-nullable, so every row carries a value for each.
            /// </summary>
            public YNIndicator LatestAbsoluteVersion_Indicator { get; set; }
            public YNIndicator LatestStableVersion_Indicator { get; set; }
            public YNIndicator Listed_Indicator { get; set; }
            public byte[]? Manifest_Bytes { get; set; }
            public string? Origin_Url { get; set; }
            public required string Package_Name { get; set; }
            /// <summary>
            /// Nullable lower-case form; nothing here keeps it in step with Package_Name.
            /// </summary>
            public string? Package_Name_Lower { get; set; }
            public long Package_Size { get; set; }
            /// <summary>
            /// EnumerateRows filters on this through a deferred Where after the query returns, so
            /// the version test runs only as the caller enumerates the result.
            /// </summary>
            public required string Package_Version { get; set; }
            public string? PackageGroup_Name { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
            public int PackageVersion_Id { get; set; }
            public DateTime Published_Date { get; set; }
            public string? PublishedBy_User_Name { get; set; }
            public string? Qualifier_Text { get; set; }
            public long Total_Download_Count { get; set; }
        }

        #endregion

        #region MavenFeedPackageVersions_Extended

        /// <summary>
        /// Maven version row that adds the POM file's manifest bytes and version id; its lookups
        /// follow the same two-overload pattern as the shared feed row.
        /// </summary>
        public class MavenFeedPackageVersions_Extended : IFeedInfo, IFeedPackageVersionTable<MavenFeedPackageVersions_Extended>, IFeedPackageVersionTable, IPackageVersionId
        {
            /// <summary>
            /// Forwards the full identity, including Id and Qualifier, to one query; the return
            /// type allows null.
            /// </summary>
            public static MavenFeedPackageVersions_Extended? GetRow(int feedId, PackageVersionId id, DB.Context? db = null)
                => (db ?? DB.Context.Default).Maven_GetPackageVersion(feedId, id.Id, id.Name.Type, id.Name.Group, id.Name.Name, id.Version, id.Qualifier);

            /// <summary>
            /// Splits the optional PackageNameId into type, id, group and name and forwards to the
            /// overload below; a null nameId sends all four as null.
            /// </summary>
            public static IEnumerable<MavenFeedPackageVersions_Extended> EnumerateRows(int feedId, PackageNameId? nameId = null, string? version = null, DB.Context? db = null)
                => EnumerateRows(feedId, nameId?.Type, nameId?.Id, nameId?.Group, nameId?.Name, version, db);
            /// <summary>
            /// Queries Maven_GetPackageVersions and then, through a deferred Where, keeps rows
            /// whose version equals the given text ignoring case; a null or empty version keeps
            /// every row.
            /// </summary>
            public static IEnumerable<MavenFeedPackageVersions_Extended> EnumerateRows(int feedId, string type, int? nameId = null, string group = null, string name = null, string version = null, DB.Context? db = null)
                => (db ?? DB.Context.Default).Maven_GetPackageVersions(feedId, nameId, type, group, name).Where(r => string.IsNullOrEmpty(version) || string.Equals(r.Package_Version, version, StringComparison.OrdinalIgnoreCase));

            /// <summary>
            /// Passes stableOnly and searchTerm straight to the query, with no in-memory filtering.
            /// </summary>
            public static IEnumerable<MavenFeedPackageVersions_Extended> EnumerateLatestVersionRows(int feedId, bool stableOnly = false, string searchTerm = null, DB.Context? db = null)
                => (db ?? DB.Context.Default).Maven_GetLatestPackageVersions(feedId, stableOnly, searchTerm);

            public YNIndicator? Allow_Indicator { get; set; }
            public YNIndicator Cached_Indicator { get; set; }
            public YNIndicator? Deprecated_Indicator { get; set; }
            public string? DeprecationReason_Text { get; set; }
            public long Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public required string Feed_Name { get; set; }
            public required string FeedType_Name { get; set; }
            public string? FileName_Text { get; set; }
            public byte[]? Hash_MD5_Bytes { get; set; }
            public byte[]? Hash_SHA1_Bytes { get; set; }
            public byte[]? Hash_SHA256_Bytes { get; set; }
            public byte[]? Hash_SHA512_Bytes { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public YNIndicator Listed_Indicator { get; set; }
            public byte[]? Manifest_Bytes { get; set; }
            public string? Origin_Url { get; set; }
            public required string Package_Name { get; set; }
            public long Package_Size { get; set; }
            public required string Package_Version { get; set; }
            public string? PackageGroup_Name { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
            public int PackageVersion_Id { get; set; }
            /// <summary>
            /// Both POM columns are nullable, so a version may have no POM manifest or POM version
            /// id stored.
            /// </summary>
            public byte[]? PomFile_Manifest_Bytes { get; set; }
            public int? PomFile_PackageVersion_Id { get; set; }
            public DateTime Published_Date { get; set; }
            public string? PublishedBy_User_Name { get; set; }
            public string? Qualifier_Text { get; set; }
            public long Total_Download_Count { get; set; }
        }

        #endregion

        #region CondaFeedPackageVersions_Extended
        /// <summary>
        /// Conda version row with build number and icon columns. Its lookups call Conda-specific
        /// queries, and GetSubdir reads a value from the package URL returned by GetPUrl.
        /// </summary>
        public class CondaFeedPackageVersions_Extended : IFeedInfo, IFeedPackageVersionTable<CondaFeedPackageVersions_Extended>, IFeedPackageVersionTable, IPackageVersionId
        {
            /// <summary>
            /// Reads the subdir qualifier from the package URL; this throws if the qualifier is
            /// missing.
            /// </summary>
            public string GetSubdir() => this.GetPUrl().Qualifier["subdir"];

            /// <summary>
            /// Forwards stableOnly and searchTerm unchanged to the latest-versions query.
            /// </summary>
            public static IEnumerable<CondaFeedPackageVersions_Extended> EnumerateLatestVersionRows(int feedId, bool stableOnly = false, string searchTerm = null, DB.Context? db = null)
                => (db ?? DB.Context.Default).Conda_GetLatestPackageVersions(feedId, stableOnly, searchTerm);

            /// <summary>
            /// Filters only by name and version; the name id's type and group are not passed to the
            /// query.
            /// </summary>
            public static IEnumerable<CondaFeedPackageVersions_Extended> EnumerateRows(int feedId, PackageNameId? nameId = null, string? version = null, DB.Context? db = null)
                => (db ?? DB.Context.Default).Conda_GetPackages(feedId, nameId?.Name, version);

            /// <summary>
            /// Unlike EnumerateRows, passes the full identity, including type, group, id and
            /// qualifier, to Conda_GetPackageVersion.
            /// </summary>
            public static CondaFeedPackageVersions_Extended? GetRow(int feedId, PackageVersionId id, DB.Context? db = null)
                => (db ?? DB.Context.Default).Conda_GetPackageVersion(feedId, id.Id, id.Name.Type, id.Name.Group, id.Name.Name, id.Version, id.Qualifier);

            public YNIndicator? Allow_Indicator { get; set; }
            /// <summary>
            /// A non-nullable int, so every Conda row carries a build number.
            /// </summary>
            public int Build_Number { get; set; }
            public YNIndicator Cached_Indicator { get; set; }
            public YNIndicator? Deprecated_Indicator { get; set; }
            public string? DeprecationReason_Text { get; set; }
            public long Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public required string Feed_Name { get; set; }
            public required string FeedType_Name { get; set; }
            public string? FileName_Text { get; set; }
            public byte[]? Hash_MD5_Bytes { get; set; }
            public byte[]? Hash_SHA1_Bytes { get; set; }
            public byte[]? Hash_SHA256_Bytes { get; set; }
            public byte[]? Hash_SHA512_Bytes { get; set; }
            /// <summary>
            /// Icon size and hash are both nullable, so a package may have no icon data stored.
            /// </summary>
            public int? Icon_Size { get; set; }
            public byte[]? IconHash_Bytes { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public YNIndicator Listed_Indicator { get; set; }
            public byte[]? Manifest_Bytes { get; set; }
            public string? Origin_Url { get; set; }
            public required string Package_Name { get; set; }
            public string? Package_Name_Lower { get; set; }
            public long Package_Size { get; set; }
            public required string Package_Version { get; set; }
            public string? PackageGroup_Name { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
            public int PackageVersion_Id { get; set; }
            public DateTime Published_Date { get; set; }
            public string? PublishedBy_User_Name { get; set; }
            public string? Qualifier_Text { get; set; }
            public long Total_Download_Count { get; set; }
        }

        #endregion

        #region NuGetFeedPackageVersions_Extended

        /// <summary>
        /// NuGet version row with symbol, source and target-framework columns. Its latest-version
        /// search filters in memory, and its version lookup falls back from exact text to comparing
        /// parsed versions.
        /// </summary>
        public class NuGetFeedPackageVersions_Extended : IFeedInfo, IFeedPackageVersionTable<NuGetFeedPackageVersions_Extended>, IFeedPackageVersionTable, IPackageVersionId
        {
            /// <summary>
            /// A row with no stored deprecation value reports false, through ?? false.
            /// </summary>
            public bool IsDeprecated => this.Deprecated_Indicator ?? false;

            /// <summary>
            /// A stable-only request uses a separate query; the search term filters in memory
            /// afterwards.
            /// </summary>
            public static IEnumerable<NuGetFeedPackageVersions_Extended> EnumerateLatestVersionRows(int feedId, bool stableOnly = false, string searchTerm = null, DB.Context? db = null)
            {
                // Only one of the two queries runs, chosen by stableOnly, and the search term is
                // not sent to either of them.
                var latest = stableOnly
                    ? (db ?? DB.Context.Default).NuGet_GetLatestStablePackages(feedId)
                    : (db ?? DB.Context.Default).NuGet_GetLatestPackages(feedId);

                // A null, empty or whitespace-only term skips filtering, so every latest row is
                // returned.
                if (!string.IsNullOrWhiteSpace(searchTerm))
                {
                    // Matches a name that contains the term, or a manifest tag equal to the term,
                    // ignoring case.
                    latest = latest.Where(p =>
                        p.Package_Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                        (p.Manifest_Bytes != null && MatchesTag(p.Manifest_Bytes, searchTerm))
                    );

                    // Manifests that fail to parse count as no match instead of stopping the whole
                    // search.
                    static bool MatchesTag(byte[] manifestBytes, string searchTerm)
                    {
                        try
                        {
                            // Parses the whole manifest only for rows whose name did not already
                            // match, since || skips the tag test once the name matches.
                            var md = new Privobex.ProGet.Feeds.NuGet.NuGetPackageMetadata(manifestBytes);
                            // A tag must equal the term in full. Example: the term "log" matches a
                            // name such as "MyLib.Logging" through Contains, but a row whose only
                            // link to it is the tag "logging" is dropped.
                            return md.Tags.Contains(searchTerm, StringComparer.OrdinalIgnoreCase);
                        }
                        catch
                        {
                            // The catch has no filter, so an exception of any type while reading
                            // the manifest counts as no match.
                            return false;
                        }
                    }
                }

                // Where is deferred, so manifest parsing happens each time the result is
                // enumerated, not when this method returns.
                return latest;
            }

            /// <summary>
            /// Two paths: without a name id the whole feed is returned; with one, an exact query is
            /// tried first and a parsed-version comparison second. Example: given a name and
            /// "1.0.0", if the first query returns rows only its first row is kept; if it returns
            /// none, a second query fetches every version of the name to compare after parsing.
            /// </summary>
            public static IEnumerable<NuGetFeedPackageVersions_Extended> EnumerateRows(int feedId, PackageNameId? nameId = null, string? packageVersion = null, DB.Context? db = null)
            {
                // Without a name every package in the feed is returned, and any version given is
                // ignored.
                if (nameId is null)
                {
                    // Passes null as the second argument and returns the query result as it is.
                    return (db ?? DB.Context.Default).NuGet_GetPackages(feedId, null);
                }
                else
                {
                    // The version text goes to the query as given, including null or empty, which
                    // the next check then returns straight away.
                    var packages = (db ?? DB.Context.Default).NuGet_GetPackage(feedId, nameId?.Name, packageVersion);

                    // With no version requested, every row the query gave for the name is
                    // returned.
                    if (string.IsNullOrEmpty(packageVersion))
                        return packages;

                    // The first row the query returns is taken as the exact match for the
                    // requested version text.
                    var exact = packages.FirstOrDefault();
                    // A new one-element array is returned, so any further rows from the query are
                    // dropped.
                    if (exact != null)
                        return new[] { exact };

                    // With no exact text match, versions are compared after parsing, so equivalent
                    // spellings of a version match; a version that can't be parsed throws here.
                    var parsedVersion = PackageVersion<Privobex.ProGet.Feeds.NuGet.NuGetVersion>.Parse(packageVersion, null);
                    // Runs a second query with no version and compares parsed versions. The
                    // requested version is parsed here, before returning, but the Where is
                    // deferred, so a stored version that fails to parse throws during enumeration
                    // and not in this method.
                    return (db ?? DB.Context.Default).NuGet_GetPackage(feedId, nameId?.Name, null)
                        .Where(v => PackageVersion<Privobex.ProGet.Feeds.NuGet.NuGetVersion>.Parse(v.Package_Version, null) == parsedVersion);
                }
            }

            /// <summary>
            /// Goes through EnumerateRows, so it gets the same fallback to parsed-version equality.
            /// </summary>
            public static NuGetFeedPackageVersions_Extended? GetRow(int feedId, PackageVersionId id, DB.Context? db = null)
                => EnumerateRows(feedId, id.Name, id.Version, db).FirstOrDefault();

            public YNIndicator? Allow_Indicator { get; set; }
            public YNIndicator Cached_Indicator { get; set; }
            public YNIndicator? Deprecated_Indicator { get; set; }
            public string? DeprecationReason_Text { get; set; }
            public long Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public required string Feed_Name { get; set; }
            public required string FeedType_Name { get; set; }
            public string? FileName_Text { get; set; }
            public byte[]? Hash_MD5_Bytes { get; set; }
            public byte[]? Hash_SHA1_Bytes { get; set; }
            public byte[]? Hash_SHA256_Bytes { get; set; }
            public byte[]? Hash_SHA512_Bytes { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            /// <summary>
            /// Both latest-version flags are non-nullable, so every row carries a value for each.
            /// </summary>
            public YNIndicator LatestAbsoluteVersion_Indicator { get; set; }
            public YNIndicator LatestStableVersion_Indicator { get; set; }
            public YNIndicator Listed_Indicator { get; set; }
            /// <summary>
            /// A null value skips the tag test in EnumerateLatestVersionRows, so such a row can
            /// match a search only by name.
            /// </summary>
            public byte[]? Manifest_Bytes { get; set; }
            public string? Origin_Url { get; set; }
            /// <summary>
            /// Matched by substring, ignoring case, in the latest-version search.
            /// </summary>
            public required string Package_Name { get; set; }
            public string? Package_Name_Lower { get; set; }
            public long Package_Size { get; set; }
            public required string Package_Version { get; set; }
            public string? PackageGroup_Name { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
            public int PackageVersion_Id { get; set; }
            public DateTime Published_Date { get; set; }
            public string? PublishedBy_User_Name { get; set; }
            public string? Qualifier_Text { get; set; }
            /// <summary>
            /// Source_Indicator and Symbols_Indicator are non-nullable; TargetFrameworks_Text is
            /// nullable text that nothing here parses.
            /// </summary>
            public YNIndicator Source_Indicator { get; set; }
            public YNIndicator Symbols_Indicator { get; set; }
            public string? TargetFrameworks_Text { get; set; }
            public long Total_Download_Count { get; set; }
        }

        #endregion

        #region UniversalFeedPackageVersions_Extended

        /// <summary>
        /// Universal package row whose three lookups are explicit static interface implementations.
        /// They can be reached only through a type parameter constrained to
        /// IFeedPackageVersionTable&lt;UniversalFeedPackageVersions_Extended&gt;, not by naming
        /// this class.
        /// </summary>
        public class UniversalFeedPackageVersions_Extended : IFeedInfo, IFeedPackageVersionTable<UniversalFeedPackageVersions_Extended>, IFeedPackageVersionTable, IPackageVersionId
        {
            /// <summary>
            /// Forwards stableOnly and searchTerm to the query, with no in-memory filtering.
            /// </summary>
            static IEnumerable<UniversalFeedPackageVersions_Extended> IFeedPackageVersionTable<UniversalFeedPackageVersions_Extended>.EnumerateLatestVersionRows(int feedId, bool stableOnly, string searchTerm, DB.Context? db)
                => (db ?? DB.Context.Default).Universal_GetLatestPackageVersions(feedId, stableOnly, searchTerm);

            /// <summary>
            /// A missing group is sent as "*", which presumably means any group.
            /// </summary>
            static IEnumerable<UniversalFeedPackageVersions_Extended> IFeedPackageVersionTable<UniversalFeedPackageVersions_Extended>.EnumerateRows(int feedId, PackageNameId? nameId, string? version, DB.Context? db)
                => (db ?? DB.Context.Default).Universal_GetPackageVersions(feedId, AH.CoalesceString(nameId?.Group, "*"), nameId?.Name, version);

            /// <summary>
            /// Passes every identity part to one query; the declared return type here is not
            /// nullable, while the public GetRow methods on the other feed rows return nullable
            /// types.
            /// </summary>
            static UniversalFeedPackageVersions_Extended IFeedPackageVersionTable<UniversalFeedPackageVersions_Extended>.GetRow(int feedId, PackageVersionId id, DB.Context? db)
                => (db ?? DB.Context.Default).Universal_GetPackageVersion(feedId, id.Id, id.Name.Type, id.Name.Group, id.Name.Name, id.Version, id.Qualifier);

            public YNIndicator? Allow_Indicator { get; set; }
            public YNIndicator Cached_Indicator { get; set; }
            /// <summary>
            /// Nullable; Virtual_Indicator and this column also appear on
            /// UniversalFeedPackageVersions, which holds just these two plus the ids.
            /// </summary>
            public DateTime? Constructed_Date { get; set; }
            public YNIndicator? Deprecated_Indicator { get; set; }
            public string? DeprecationReason_Text { get; set; }
            public long Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public required string Feed_Name { get; set; }
            public required string FeedType_Name { get; set; }
            public string? FileName_Text { get; set; }
            public byte[]? Hash_MD5_Bytes { get; set; }
            public byte[]? Hash_SHA1_Bytes { get; set; }
            public byte[]? Hash_SHA256_Bytes { get; set; }
            public byte[]? Hash_SHA512_Bytes { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public YNIndicator Listed_Indicator { get; set; }
            public byte[]? Manifest_Bytes { get; set; }
            public string? Origin_Url { get; set; }
            public required string Package_Name { get; set; }
            public string? Package_Name_Lower { get; set; }
            public long Package_Size { get; set; }
            public required string Package_Version { get; set; }
            /// <summary>
            /// With a null nameId, EnumerateRows still sends a group, the "*" fallback, while the
            /// name it sends is null.
            /// </summary>
            public string? PackageGroup_Name { get; set; }
            /// <summary>
            /// Nullable lower-case group form; nothing here keeps it in step with
            /// PackageGroup_Name.
            /// </summary>
            public string? PackageGroup_Name_Lower { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
            public int PackageVersion_Id { get; set; }
            public DateTime Published_Date { get; set; }
            public string? PublishedBy_User_Name { get; set; }
            public string? Qualifier_Text { get; set; }
            public long Total_Download_Count { get; set; }
            /// <summary>
            /// Non-nullable, so every universal row carries this flag.
            /// </summary>
            public YNIndicator Virtual_Indicator { get; set; }
        }

        #endregion

        #region OpenVsxFeedPackageVersions_Extended

        /// <summary>
        /// OpenVsx version row with a nullable ExtensionId_Text Guid. Its lookups are explicit
        /// static interface implementations, like those of the universal row, so they too are
        /// reached only through a constrained type parameter.
        /// </summary>
        public class OpenVsxFeedPackageVersions_Extended : IFeedInfo, IFeedPackageVersionTable<OpenVsxFeedPackageVersions_Extended>, IFeedPackageVersionTable, IPackageVersionId
        {
            /// <summary>
            /// Forwards stableOnly and searchTerm to the query unchanged.
            /// </summary>
            static IEnumerable<OpenVsxFeedPackageVersions_Extended> IFeedPackageVersionTable<OpenVsxFeedPackageVersions_Extended>.EnumerateLatestVersionRows(int feedId, bool stableOnly, string searchTerm, DB.Context? db)
                => (db ?? DB.Context.Default).OpenVsx_GetLatestPackageVersions(feedId, stableOnly, searchTerm);

            /// <summary>
            /// Builds the row set in two steps, so the version filter is added only when a version
            /// is given.
            /// </summary>
            static IEnumerable<OpenVsxFeedPackageVersions_Extended> IFeedPackageVersionTable<OpenVsxFeedPackageVersions_Extended>.EnumerateRows(int feedId, PackageNameId? nameId, string? version, DB.Context? db)
            {
                // Declared as the sequence type, so the Where below can be assigned back to it.
                IEnumerable<OpenVsxFeedPackageVersions_Extended> rows;
                // With no name every version in the feed is queried; the version filter is
                // case-insensitive.
                if (nameId != null)
                    rows = (db ?? DB.Context.Default).OpenVsx_GetPackageVersions(feedId, nameId.Id, nameId.Type, nameId.Group, nameId.Name);
                else
                    rows = (db ?? DB.Context.Default).OpenVsx_GetPackageVersions(feedId, default(int?), null, null, null);

                // Example: version "2.1.0" keeps rows holding "2.1.0" in any letter case; null or
                // an empty string keeps all rows.
                if (!string.IsNullOrEmpty(version))
                    rows = rows.Where(p => p.Package_Version.Equals(version, StringComparison.OrdinalIgnoreCase));

                // Returned deferred; nothing is filtered until the caller enumerates.
                return rows;
            }

            /// <summary>
            /// Passes every identity part to one query; the declared return type is not nullable.
            /// </summary>
            static OpenVsxFeedPackageVersions_Extended IFeedPackageVersionTable<OpenVsxFeedPackageVersions_Extended>.GetRow(int feedId, PackageVersionId id, DB.Context? db)
                => (db ?? DB.Context.Default).OpenVsx_GetPackageVersion(feedId, id.Id, id.Name.Type, id.Name.Group, id.Name.Name, id.Version, id.Qualifier);

            public YNIndicator? Allow_Indicator { get; set; }
            public YNIndicator Cached_Indicator { get; set; }
            public YNIndicator? Deprecated_Indicator { get; set; }
            public string? DeprecationReason_Text { get; set; }
            public long Download_Count { get; set; }
            /// <summary>
            /// Typed Guid? here, while MarketplaceExtensionIds holds a column of the same name as a
            /// non-null Guid.
            /// </summary>
            public Guid? ExtensionId_Text { get; set; }
            public int Feed_Id { get; set; }
            public required string Feed_Name { get; set; }
            public required string FeedType_Name { get; set; }
            public string? FileName_Text { get; set; }
            public byte[]? Hash_MD5_Bytes { get; set; }
            public byte[]? Hash_SHA1_Bytes { get; set; }
            public byte[]? Hash_SHA256_Bytes { get; set; }
            public byte[]? Hash_SHA512_Bytes { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public YNIndicator Listed_Indicator { get; set; }
            public byte[]? Manifest_Bytes { get; set; }
            public string? Origin_Url { get; set; }
            public required string Package_Name { get; set; }
            public long Package_Size { get; set; }
            public required string Package_Version { get; set; }
            public string? PackageGroup_Name { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
            public int PackageVersion_Id { get; set; }
            public DateTime Published_Date { get; set; }
            public string? PublishedBy_User_Name { get; set; }
            public string? Qualifier_Text { get; set; }
            public long Total_Download_Count { get; set; }
        }

        #endregion

        #region ApiKeyAccessLogs
        /// <summary>
        /// One logged API request and its response, linked by ApiKey_Text. Request and response
        /// bodies are nullable byte arrays, while the address, method and URL are required.
        /// </summary>
        public class ApiKeyAccessLogs
        {
            public required string ApiKey_Text { get; set; }
            public int ApiKeyAccessLog_Id { get; set; }
            public byte[]? Request_Body { get; set; }
            public DateTime Request_Date { get; set; }
            public required string Request_Ip_Address { get; set; }
            public required string Request_Method { get; set; }
            public required string Request_Url { get; set; }
            public byte[]? Response_Body { get; set; }
            /// <summary>
            /// A plain int, so every logged entry carries a status code.
            /// </summary>
            public int Response_StatusCode { get; set; }
        }
        #endregion

        #region ApiKeyAccessLogs25
        /// <summary>
        /// Another access-log shape, linked by ApiKey_Id instead of key text, with Request_Address
        /// and an optional user agent and no bodies.
        /// </summary>
        public class ApiKeyAccessLogs25
        {
            public int ApiKey_Id { get; set; }
            public int ApiKeyAccessLog25_Id { get; set; }
            public required string Request_Address { get; set; }
            public DateTime Request_Date { get; set; }
            public required string Request_Method { get; set; }
            public required string Request_Url { get; set; }
            public string? Request_UserAgent { get; set; }
            public int Response_StatusCode { get; set; }
        }
        #endregion

        #region ApkFeedPackageVersions
        /// <summary>
        /// Holds only the Apk checksum for a feed and package version;
        /// ApkFeedPackageVersions_Extended carries the same Checksum_Bytes together with the full
        /// version data.
        /// </summary>
        public class ApkFeedPackageVersions
        {
            public byte[]? Checksum_Bytes { get; set; }
            public int Feed_Id { get; set; }
            public int PackageVersion_Id { get; set; }
        }
        #endregion

        #region AssessmentTypes
        /// <summary>
        /// Hidden from editor completion by EditorBrowsable and marked Obsolete, so any use is
        /// flagged. It carries Custom_Color and BlockDownload_Indicator where PgvdAssessmentTypes
        /// has Color_Value and Active_Indicator.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("AssessmentTypes is uninclused.")]
        public class AssessmentTypes
        {
            public int AssessmentType_Id { get; set; }
            public required string AssessmentType_Name { get; set; }
            public string? AutoAssess_CVSS_Range { get; set; }
            public YNIndicator BlockDownload_Indicator { get; set; }
            /// <summary>
            /// Nullable colour, unlike Color_Value on PgvdAssessmentTypes; nothing here maps it to
            /// a Color.
            /// </summary>
            public int? Custom_Color { get; set; }
            public int? Expiration_Days { get; set; }
            public required string Severity_Code { get; set; }
        }
        #endregion

        #region AssetDirectories
        /// <summary>
        /// Feed-shaped row with every column of Feeds plus two more dates and the asset item
        /// totals, but with no parsed configuration, feed-type lookup or log-context members.
        /// </summary>
        public class AssetDirectories
        {
            public YNIndicator Active_Indicator { get; set; }
            public YNIndicator? AllowNoncompliant_Indicator { get; set; }
            public YNIndicator? AllowUnassessedVulnerabilities_Indicator { get; set; }
            public YNIndicator? AllowUnknownLicenses_Indicator { get; set; }
            public YNIndicator Cache_Connectors_Indicator { get; set; }
            public string? DropPath_Text { get; set; }
            public string? Feed_Description { get; set; }
            public int Feed_Id { get; set; }
            public required string Feed_Name { get; set; }
            /// <summary>
            /// Raw XML only; unlike Feeds, nothing here parses it.
            /// </summary>
            public string? FeedConfiguration_Xml { get; set; }
            public int? FeedGroup_Id { get; set; }
            public string? FeedPathOverride_Text { get; set; }
            public int? FeedState_Number { get; set; }
            public required string FeedType_Name { get; set; }
            public DateTime? Last_Modified_Date { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public DateTime? LastPackageUpdate_Date { get; set; }
            public DateTime? LastPolicyUpdate_Date { get; set; }
            public DateTime? LastSync_Date { get; set; }
            public string? PackageStoreConfiguration_Xml { get; set; }
            public string? ReplicationConfiguration_Xml { get; set; }
            /// <summary>
            /// Both totals are nullable, so a directory may report no count or size.
            /// </summary>
            public int? Total_AssetItem_Count { get; set; }
            public long? Total_AssetItem_Size { get; set; }
        }
        #endregion

        #region AssetItemMetadata
        /// <summary>
        /// A key and value attached to an asset item, with IncludeInResponseHeader_Boolean held as
        /// a plain bool rather than a YNIndicator.
        /// </summary>
        public class AssetItemMetadata
        {
            public int AssetItem_Id { get; set; }
            public bool IncludeInResponseHeader_Boolean { get; set; }
            public required string Key_Name { get; set; }
            public required string Value_Text { get; set; }
        }
        #endregion

        #region AssetItemOldVersions
        /// <summary>
        /// An old version of an asset item with its size, SHA-256 bytes and deletion details;
        /// DeletedBy_User_Name is required but ModifiedBy_User_Name is not.
        /// </summary>
        public class AssetItemOldVersions
        {
            public int AssetItem_Id { get; set; }
            public long AssetItem_Size { get; set; }
            public int AssetItemOldVersion_Id { get; set; }
            public DateTime Deleted_Date { get; set; }
            public required string DeletedBy_User_Name { get; set; }
            public DateTime Modified_Date { get; set; }
            public string? ModifiedBy_User_Name { get; set; }
            public required byte[] SHA256Hash_Bytes { get; set; }
        }
        #endregion

        #region AssetItems
        /// <summary>
        /// Asset item row with an optional Parent_AssetItem_Id, so items can point to a parent
        /// item; size and all four hashes are nullable.
        /// </summary>
        public class AssetItems
        {
            public int AssetItem_Id { get; set; }
            /// <summary>
            /// Nullable lower-case name; nothing here keeps it in step with AssetItem_Name.
            /// </summary>
            public string? AssetItem_Lower_Name { get; set; }
            public required string AssetItem_Name { get; set; }
            public long? AssetItem_Size { get; set; }
            /// <summary>
            /// Raw cache XML; nothing in this class parses it.
            /// </summary>
            public string? CacheConfiguration_XML { get; set; }
            public string? ContentType_Text { get; set; }
            public DateTime Created_Date { get; set; }
            public string? CreatedBy_User_Name { get; set; }
            /// <summary>
            /// Nullable, so an item row may carry no deletion date.
            /// </summary>
            public DateTime? Deleted_Date { get; set; }
            public YNIndicator Directory_Indicator { get; set; }
            public int Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public byte[]? MD5Hash_Bytes { get; set; }
            public DateTime? Modified_Date { get; set; }
            public string? ModifiedBy_User_Name { get; set; }
            public int? Parent_AssetItem_Id { get; set; }
            public byte[]? SHA1Hash_Bytes { get; set; }
            public byte[]? SHA256Hash_Bytes { get; set; }
            public byte[]? SHA512Hash_Bytes { get; set; }
        }
        #endregion

        #region AssetItems_Extended
        /// <summary>
        /// Has exactly the same columns as AssetItems, and nothing in the class adds behaviour.
        /// </summary>
        public class AssetItems_Extended
        {
            public int AssetItem_Id { get; set; }
            public string? AssetItem_Lower_Name { get; set; }
            public required string AssetItem_Name { get; set; }
            public long? AssetItem_Size { get; set; }
            public string? CacheConfiguration_XML { get; set; }
            public string? ContentType_Text { get; set; }
            public DateTime Created_Date { get; set; }
            public string? CreatedBy_User_Name { get; set; }
            public DateTime? Deleted_Date { get; set; }
            public YNIndicator Directory_Indicator { get; set; }
            public int Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public byte[]? MD5Hash_Bytes { get; set; }
            public DateTime? Modified_Date { get; set; }
            public string? ModifiedBy_User_Name { get; set; }
            public int? Parent_AssetItem_Id { get; set; }
            public byte[]? SHA1Hash_Bytes { get; set; }
            public byte[]? SHA256Hash_Bytes { get; set; }
            public byte[]? SHA512Hash_Bytes { get; set; }
        }
        #endregion

        #region AssetItems_SearchResults
        /// <summary>
        /// AssetItems columns plus the required Canonical_AssetItem_Path and a nullable
        /// Inhereted_CacheConfiguration_Xml kept beside the item's own cache XML.
        /// </summary>
        public class AssetItems_SearchResults
        {
            public int AssetItem_Id { get; set; }
            public string? AssetItem_Lower_Name { get; set; }
            public required string AssetItem_Name { get; set; }
            public long? AssetItem_Size { get; set; }
            public string? CacheConfiguration_XML { get; set; }
            public required string Canonical_AssetItem_Path { get; set; }
            public string? ContentType_Text { get; set; }
            public DateTime Created_Date { get; set; }
            public string? CreatedBy_User_Name { get; set; }
            public DateTime? Deleted_Date { get; set; }
            public YNIndicator Directory_Indicator { get; set; }
            public int Download_Count { get; set; }
            public int Feed_Id { get; set; }
            /// <summary>
            /// Kept as separate text from CacheConfiguration_XML; nothing here merges the two.
            /// </summary>
            public string? Inhereted_CacheConfiguration_Xml { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public byte[]? MD5Hash_Bytes { get; set; }
            public DateTime? Modified_Date { get; set; }
            public string? ModifiedBy_User_Name { get; set; }
            public int? Parent_AssetItem_Id { get; set; }
            public byte[]? SHA1Hash_Bytes { get; set; }
            public byte[]? SHA256Hash_Bytes { get; set; }
            public byte[]? SHA512Hash_Bytes { get; set; }
        }
        #endregion

        #region BowerPackages
        /// <summary>
        /// Feed package name paired with a required Repository_Url, a hit count and an optional
        /// last request date.
        /// </summary>
        public class BowerPackages
        {
            public int Feed_Id { get; set; }
            public int Hit_Count { get; set; }
            public DateTime? LastRequested_Date { get; set; }
            public required string Package_Name { get; set; }
            public required string Repository_Url { get; set; }
        }
        #endregion

        #region ChunkedUploadParts
        /// <summary>
        /// One part of a chunked upload, identified by Upload_Id and Part_Index, with its size and
        /// completion time.
        /// </summary>
        public class ChunkedUploadParts
        {
            public DateTime Completed_Date { get; set; }
            public int Feed_Id { get; set; }
            public int Part_Index { get; set; }
            public long Part_Size { get; set; }
            public required string Upload_Id { get; set; }
        }
        #endregion

        #region ChunkedUploads
        /// <summary>
        /// An upload in progress: expected length and part size are non-nullable numbers, while
        /// bytes and parts received so far are nullable.
        /// </summary>
        public class ChunkedUploads
        {
            /// <summary>
            /// Optional extra bytes; nothing here reads them.
            /// </summary>
            public byte[]? AdditionalData_Bytes { get; set; }
            public long? BytesReceived_Count { get; set; }
            public long Expected_Length { get; set; }
            public int Feed_Id { get; set; }
            public DateTime? LatestChunkReceived_Date { get; set; }
            public long Part_Size { get; set; }
            public int? PartsReceived_Count { get; set; }
            public DateTime Started_Date { get; set; }
            public required string Upload_Id { get; set; }
        }
        #endregion

        #region ClusterNodes2
        /// <summary>
        /// Cluster node row with a name, type code, live and primary flags, and an optional
        /// messenger endpoint and configuration text.
        /// </summary>
        public class ClusterNodes2
        {
            public int ClusterNode_Id { get; set; }
            public DateTime LastUpdated_Date { get; set; }
            public YNIndicator Live_Indicator { get; set; }
            public string? MessengerEndpointAddress_Text { get; set; }
            /// <summary>
            /// Raw text; nothing in this class parses it.
            /// </summary>
            public string? Node_Configuration { get; set; }
            public required string Node_Name { get; set; }
            public required string NodeType_Code { get; set; }
            public YNIndicator Primary_Indicator { get; set; }
        }
        #endregion

        #region CondaFeedPackageVersions
        /// <summary>
        /// Conda-specific columns for one feed version: build number, icon size and icon hash, the
        /// same columns CondaFeedPackageVersions_Extended adds to the shared version data.
        /// </summary>
        public class CondaFeedPackageVersions
        {
            public int Build_Number { get; set; }
            public int Feed_Id { get; set; }
            public int? Icon_Size { get; set; }
            public byte[]? IconHash_Bytes { get; set; }
            public int PackageVersion_Id { get; set; }
        }
        #endregion

        #region CondaPackages
        /// <summary>
        /// Conda package row with its own name, version, subdir, hashes and metadata bytes. MD5,
        /// SHA-1 and SHA-256 are required here, and there is no SHA-512 column.
        /// </summary>
        public class CondaPackages
        {
            public required string ArchiveType_Code { get; set; }
            public int Build_Number { get; set; }
            public required string Build_Text { get; set; }
            public YNIndicator Cached_Indicator { get; set; }
            public int CondaPackage_Id { get; set; }
            public string? Description_Text { get; set; }
            public int Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public int? Icon_Size { get; set; }
            public byte[]? IconHash_Bytes { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            /// <summary>
            /// Non-nullable flag; nothing here keeps it unique across rows of the same package.
            /// </summary>
            public YNIndicator Latest_Indicator { get; set; }
            public required byte[] MD5Hash_Bytes { get; set; }
            public required byte[] Metadata_Bytes { get; set; }
            public required string Package_Name { get; set; }
            public long Package_Size { get; set; }
            public DateTime Published_Date { get; set; }
            public required byte[] SHA1Hash_Bytes { get; set; }
            public required byte[] SHA256Hash_Bytes { get; set; }
            public required string Subdir_Name { get; set; }
            public string? Summary_Text { get; set; }
            public required string Version_Text { get; set; }
        }
        #endregion

        #region Configuration
        /// <summary>
        /// One configuration key and value, both required strings.
        /// </summary>
        public class Configuration
        {
            public required string Key_Name { get; set; }
            public required string Value_Text { get; set; }
        }
        #endregion

        #region ConnectorIndexFiles
        /// <summary>
        /// Index-file state for one connector on one machine, with a lock flag and optional last
        /// status text.
        /// </summary>
        public class ConnectorIndexFiles
        {
            public int Connector_Id { get; set; }
            public string? LastStatus_Text { get; set; }
            public YNIndicator Locked_Indicator { get; set; }
            public required string Machine_Name { get; set; }
            public DateTime Updated_Date { get; set; }
        }
        #endregion

        #region ConnectorResponses
        /// <summary>
        /// A stored connector response with its content bytes, type and length, plus a required
        /// Request_Hash. Request_Url is held as bytes, not as a string.
        /// </summary>
        public class ConnectorResponses
        {
            public int Connector_Id { get; set; }
            public int ConnectorResponse_Id { get; set; }
            public required byte[] Content_Bytes { get; set; }
            /// <summary>
            /// An int length stored beside Content_Bytes; nothing here checks that it matches the
            /// array's length.
            /// </summary>
            public int Content_Length { get; set; }
            public required string Content_Type { get; set; }
            public DateTime LastUsed_Date { get; set; }
            public DateTime Populated_Date { get; set; }
            public int Request_Count { get; set; }
            public required byte[] Request_Hash { get; set; }
            public required byte[] Request_Url { get; set; }
        }
        #endregion

        #region ConnectorResponses_Slim
        /// <summary>
        /// Same columns as ConnectorResponses without Content_Bytes, so a row of this type holds no
        /// response body.
        /// </summary>
        public class ConnectorResponses_Slim
        {
            public int Connector_Id { get; set; }
            public int ConnectorResponse_Id { get; set; }
            public int Content_Length { get; set; }
            public required string Content_Type { get; set; }
            public DateTime LastUsed_Date { get; set; }
            public DateTime Populated_Date { get; set; }
            public int Request_Count { get; set; }
            public required byte[] Request_Hash { get; set; }
            public required byte[] Request_Url { get; set; }
        }
        #endregion

        #region Connectors
        /// <summary>
        /// Connector row with name, URL, feed type and status. Its XML configuration stays raw
        /// text, and Package_Count and the two dates may be null.
        /// </summary>
        public class Connectors
        {
            public int Connector_Id { get; set; }
            public required string Connector_Name { get; set; }
            public required string Connector_Url { get; set; }
            public string? ConnectorConfiguration_Xml { get; set; }
            public required string FeedType_Name { get; set; }
            public DateTime? IndexUpdated_Date { get; set; }
            public DateTime? LastTest_Date { get; set; }
            public long? Package_Count { get; set; }
            public required string Status_Code { get; set; }
        }
        #endregion

        #region ContainerUsage
        /// <summary>
        /// Hidden from completion and marked Obsolete; links a container on a server to an image id
        /// and a scanner id.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("ContainerUsage is uninclused.")]
        public class ContainerUsage
        {
            public int Container_Id { get; set; }
            public required string Container_Name { get; set; }
            public required string ContainerStatus_Code { get; set; }
            public DateTime Created_Date { get; set; }
            public string? Details_Url { get; set; }
            public required string Image_Id { get; set; }
            public int PackageContainerScanner_Id { get; set; }
            public required string Server_Name { get; set; }
            public DateTime Updated_Date { get; set; }
        }
        #endregion

        #region Credentials
        /// <summary>
        /// Credential row whose settings are in a required Configuration_Xml string; the type name
        /// is nullable, and nothing here parses the XML.
        /// </summary>
        public class Credentials
        {
            /// <summary>
            /// Non-nullable flag; nothing in this class reads it.
            /// </summary>
            public YNIndicator AllowFunctionAccess_Indicator { get; set; }
            public required string Configuration_Xml { get; set; }
            public int Credential_Id { get; set; }
            public required string Credential_Name { get; set; }
            public string? CredentialType_Name { get; set; }
        }
        #endregion

        #region CustomLanguages
        /// <summary>
        /// A custom language with culture, name, active flag and required XML content.
        /// </summary>
        public class CustomLanguages
        {
            public YNIndicator Active_Indicator { get; set; }
            public required string Culture_Name { get; set; }
            public int CustomLanguage_Id { get; set; }
            public required string CustomLanguage_Xml { get; set; }
            public required string Language_Name { get; set; }
        }
        #endregion

        #region CustomLanguages_Extended
        /// <summary>
        /// Same columns as CustomLanguages, with no added members.
        /// </summary>
        public class CustomLanguages_Extended
        {
            public YNIndicator Active_Indicator { get; set; }
            public required string Culture_Name { get; set; }
            public int CustomLanguage_Id { get; set; }
            public required string CustomLanguage_Xml { get; set; }
            public required string Language_Name { get; set; }
        }
        #endregion

        #region CustomLanguages_Slim
        /// <summary>
        /// CustomLanguages without the XML column, so a row of this type carries no language
        /// content.
        /// </summary>
        public class CustomLanguages_Slim
        {
            public YNIndicator Active_Indicator { get; set; }
            public required string Culture_Name { get; set; }
            public int CustomLanguage_Id { get; set; }
            public required string Language_Name { get; set; }
        }
        #endregion

        #region DashboardPackages_Largest
        /// <summary>
        /// A package summary with latest version and totals. Package_Id is required while
        /// Package_Name is optional, and both totals may be null.
        /// </summary>
        public class DashboardPackages_Largest
        {
            public int Feed_Id { get; set; }
            public string? Group_Id { get; set; }
            public required string Latest_Version { get; set; }
            public required string Package_Id { get; set; }
            public string? Package_Name { get; set; }
            public long? Total_Downloads { get; set; }
            public long? Total_Size { get; set; }
        }
        #endregion

        #region DatabaseInfo_Extended
        /// <summary>
        /// Database settings read back as numbers and text; the on and off settings arrive as
        /// nullable ints rather than bools, and nothing here maps them.
        /// </summary>
        public class DatabaseInfo_Extended
        {
            public string? Collation_Name { get; set; }
            public required string Database_Name { get; set; }
            public int? IsAutoUpdateStatsOn { get; set; }
            public int? IsReadCommittedSnapshotOn { get; set; }
            public int? RecoveryModel { get; set; }
            public string? RecoveryModelDesc_Text { get; set; }
            public string? ServerVersion_Text { get; set; }
        }
        #endregion

        #region DebianPackages
        /// <summary>
        /// Package row with architecture, component, hashes and metadata bytes; size, both hashes
        /// and the metadata may be null.
        /// </summary>
        public class DebianPackages
        {
            public required string Architecture_Name { get; set; }
            public YNIndicator Cached_Indicator { get; set; }
            public required string Component_Name { get; set; }
            public int DebianPackage_Id { get; set; }
            public string? Description_Text { get; set; }
            public int Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public required string Package_Name { get; set; }
            public long? Package_Size { get; set; }
            public byte[]? PackageMetadata_Bytes { get; set; }
            public byte[]? PackageSha256_Bytes { get; set; }
            public byte[]? PackageSha512_Bytes { get; set; }
            public DateTime Published_Date { get; set; }
            public required string Version_Text { get; set; }
        }
        #endregion

        #region DeletedPackages
        /// <summary>
        /// A deletion record whose type, group, name and version are stored as byte arrays, not
        /// strings, with the deletion date and feed id.
        /// </summary>
        public class DeletedPackages
        {
            public DateTime DeletedOn_Date { get; set; }
            public int Feed_Id { get; set; }
            public required byte[] File_Type { get; set; }
            public required byte[] Group_Name { get; set; }
            public required byte[] Package_Name { get; set; }
            public required byte[] Version_Text { get; set; }
        }
        #endregion

        #region DeletedPackages23
        /// <summary>
        /// Deletion record that refers to a version by PackageVersion_Id instead of storing its
        /// names.
        /// </summary>
        public class DeletedPackages23
        {
            public DateTime DeletedOn_Date { get; set; }
            public int Feed_Id { get; set; }
            public int PackageVersion_Id { get; set; }
        }
        #endregion

        #region DockerBlobInfos
        /// <summary>
        /// Pairs a blob id with its required BlobInfo_Configuration text, the same column that
        /// DockerBlobs_Extended and DockerImages_Extended carry as nullable.
        /// </summary>
        public class DockerBlobInfos
        {
            public required string BlobInfo_Configuration { get; set; }
            public int DockerBlob_Id { get; set; }
        }
        #endregion

        #region DockerBlobPackages
        /// <summary>
        /// Links a blob to a package version, with a required DatabasePath_Text.
        /// </summary>
        public class DockerBlobPackages
        {
            public required string DatabasePath_Text { get; set; }
            public int DockerBlob_Id { get; set; }
            public int PackageVersion_Id { get; set; }
        }
        #endregion

        #region DockerBlobs_Extended
        /// <summary>
        /// DockerBlobs columns plus BlobInfo_Configuration, but without the cached Digest member,
        /// so callers parse Blob_Digest themselves when they need it.
        /// </summary>
        public class DockerBlobs_Extended
        {
            public required string Blob_Digest { get; set; }
            public long Blob_Size { get; set; }
            public string? BlobInfo_Configuration { get; set; }
            public YNIndicator Cached_Indicator { get; set; }
            public int DockerBlob_Id { get; set; }
            public int Download_Count { get; set; }
            public int? Feed_Id { get; set; }
            public DateTime? LastRequested_Date { get; set; }
            public DateTime? LastScan_Date { get; set; }
            public string? MediaType_Name { get; set; }
        }
        #endregion

        #region DockerBlobs_Usage
        /// <summary>
        /// One blob used by one image, with the repository name and both digests as text.
        /// </summary>
        public class DockerBlobs_Usage
        {
            public required string Blob_Digest { get; set; }
            public int DockerBlob_Id { get; set; }
            public int DockerImage_Id { get; set; }
            public int DockerRepository_Id { get; set; }
            public int Feed_Id { get; set; }
            public required string Image_Digest { get; set; }
            public required string Repository_Name { get; set; }
        }
        #endregion

        #region DockerBlobUploads
        /// <summary>
        /// An upload in progress with bytes received, an optional saved hash state and the time of
        /// the latest chunk.
        /// </summary>
        public class DockerBlobUploads
        {
            public byte[]? AdditionalData_Bytes { get; set; }
            public long BytesReceived_Count { get; set; }
            public int DockerBlobUpload_Id { get; set; }
            public int? Feed_Id { get; set; }
            /// <summary>
            /// Nullable bytes; nothing in this class reads or restores them.
            /// </summary>
            public byte[]? HashState_Bytes { get; set; }
            public DateTime LatestChunkReceived_Date { get; set; }
            public required string Upload_Id { get; set; }
        }
        #endregion

        #region Docker_Diffs
        /// <summary>
        /// A difference entry with a type code, item name and optional scope and date; nothing here
        /// interprets the codes.
        /// </summary>
        public class Docker_Diffs
        {
            public required string DiffType_Code { get; set; }
            public required string Item_Name { get; set; }
            public DateTime? Modified_Date { get; set; }
            public string? Scope_Name { get; set; }
        }
        #endregion

        #region DockerImageAnalyses
        /// <summary>
        /// Analysis result for one image, with a required result code and optional detail text.
        /// </summary>
        public class DockerImageAnalyses
        {
            public DateTime Analysis_Date { get; set; }
            public string? Detail_Text { get; set; }
            public int DockerImage_Id { get; set; }
            public required string Result_Code { get; set; }
        }
        #endregion

        #region DockerImageLayers
        /// <summary>
        /// Places a blob at position Layer_Sequence in an image; the three ids are all that is
        /// stored.
        /// </summary>
        public class DockerImageLayers
        {
            public int DockerBlob_Id { get; set; }
            public int DockerImage_Id { get; set; }
            public int Layer_Sequence { get; set; }
        }
        #endregion

        #region DockerImageLayers_Extended
        /// <summary>
        /// Layer row joined with blob digest, size, media type, cache flag and repository details.
        /// </summary>
        public class DockerImageLayers_Extended
        {
            public required string Blob_Digest { get; set; }
            public long Blob_Size { get; set; }
            public YNIndicator Cached_Indicator { get; set; }
            public int DockerBlob_Id { get; set; }
            public int DockerImage_Id { get; set; }
            public int DockerRepository_Id { get; set; }
            public int Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public DateTime? LastRequested_Date { get; set; }
            public int Layer_Sequence { get; set; }
            public string? MediaType_Name { get; set; }
            public required string Repository_Name { get; set; }
        }
        #endregion

        #region DockerImages
        /// <summary>
        /// Image row with manifest bytes and tag; DockerImages_Extended adds feed, repository,
        /// size, scan and blob details and parses the manifest.
        /// </summary>
        public class DockerImages
        {
            public YNIndicator Cached_Indicator { get; set; }
            public string? Canonical_Tag_Name { get; set; }
            public int? ContainerConfigBlob_Id { get; set; }
            public int DockerImage_Id { get; set; }
            public int DockerRepository_Id { get; set; }
            public int Download_Count { get; set; }
            public required string Image_Digest { get; set; }
            public string? ImageType_Code { get; set; }
            public DateTime? LastDownload_Date { get; set; }
            /// <summary>
            /// Required raw manifest; nothing in this class parses it.
            /// </summary>
            public required byte[] ManifestJson_Bytes { get; set; }
            public DateTime Published_Date { get; set; }
        }
        #endregion

        #region DockerImages_PotentialBaseImages
        /// <summary>
        /// Pairs an image with a candidate base image; Max_LayerMatch_Sequence is nullable, so a
        /// pair may carry no match position.
        /// </summary>
        public class DockerImages_PotentialBaseImages
        {
            public int Base_DockerImage_Id { get; set; }
            public int Base_Feed_Id { get; set; }
            public required string Base_Image_Digest { get; set; }
            public required string Base_Repository_Name { get; set; }
            public int DockerImage_Id { get; set; }
            public required string Image_Digest { get; set; }
            public int? Max_LayerMatch_Sequence { get; set; }
            public required string Repository_Name { get; set; }
        }
        #endregion

        #region DockerImages_Retention
        /// <summary>
        /// Image row with size, last use and manifest bytes; Image_Size and LastUsed_Date are
        /// nullable, and Download_Count is a long here.
        /// </summary>
        public class DockerImages_Retention
        {
            public YNIndicator Cached_Indicator { get; set; }
            public int DockerImage_Id { get; set; }
            public int DockerRepository_Id { get; set; }
            public long Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public required string Image_Digest { get; set; }
            public long? Image_Size { get; set; }
            public DateTime? LastUsed_Date { get; set; }
            public required byte[] ManifestJson_Bytes { get; set; }
            public DateTime Published_Date { get; set; }
            public required string Repository_Name { get; set; }
        }
        #endregion

        #region DockerImageStats_ForPublishing
        /// <summary>
        /// Download count and optional last download date for an image digest in a feed.
        /// </summary>
        public class DockerImageStats_ForPublishing
        {
            public int Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public required string Image_Digest { get; set; }
            public DateTime? LastDownload_Date { get; set; }
        }
        #endregion

        #region DockerRepositories
        /// <summary>
        /// Repository row with descriptions and an icon URL; DockerRepositories_Extended adds
        /// counts, latest tag data and the remote and local members.
        /// </summary>
        public class DockerRepositories
        {
            public int DockerRepository_Id { get; set; }
            public int Feed_Id { get; set; }
            public string? FullDescription_Text { get; set; }
            public DateTime? Modified_Date { get; set; }
            public required string Repository_Name { get; set; }
            public string? RepositoryIcon_Url { get; set; }
            public string? ShortDescription_Text { get; set; }
        }
        #endregion

        #region DockerRepositories_Slim
        /// <summary>
        /// Repository ids, name and modified date only.
        /// </summary>
        public class DockerRepositories_Slim
        {
            public int DockerRepository_Id { get; set; }
            public int Feed_Id { get; set; }
            public DateTime? Modified_Date { get; set; }
            public required string Repository_Name { get; set; }
        }
        #endregion

        #region DockerRepositoryTags
        /// <summary>
        /// Maps a tag name in a repository to an image id, with optional comments and creator.
        /// </summary>
        public class DockerRepositoryTags
        {
            public string? Comments_Text { get; set; }
            public DateTime? Created_Date { get; set; }
            public string? CreatedBy_User_Name { get; set; }
            public int DockerImage_Id { get; set; }
            public int DockerRepository_Id { get; set; }
            public required string Tag_Name { get; set; }
        }
        #endregion

        #region DockerRepositoryTags_Retention
        /// <summary>
        /// Tag row with creation date and a non-null ReferencedByHelmChart_Indicator; Feed_Id is
        /// included here but not on DockerRepositoryTags.
        /// </summary>
        public class DockerRepositoryTags_Retention
        {
            public DateTime? Created_Date { get; set; }
            public int DockerImage_Id { get; set; }
            public int DockerRepository_Id { get; set; }
            public int Feed_Id { get; set; }
            public YNIndicator ReferencedByHelmChart_Indicator { get; set; }
            public required string Tag_Name { get; set; }
        }
        #endregion

        #region DockerRepositoryTags_Slim
        /// <summary>
        /// Tag row without repository id or creator, but with Feed_Id and comments.
        /// </summary>
        public class DockerRepositoryTags_Slim
        {
            public string? Comments_Text { get; set; }
            public DateTime? Created_Date { get; set; }
            public int DockerImage_Id { get; set; }
            public int Feed_Id { get; set; }
            public required string Tag_Name { get; set; }
        }
        #endregion

        #region EdgeNodeDockerImageStats
        /// <summary>
        /// Per-client download stats for an image; the count is a long and the last download date
        /// is optional.
        /// </summary>
        public class EdgeNodeDockerImageStats
        {
            public int DockerImage_Id { get; set; }
            public long Download_Count { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public int ReplicationClient_Id { get; set; }
        }
        #endregion

        #region EdgeNodePackageVersionStats
        /// <summary>
        /// Per-client download stats for a package version, in the same shape as the image stats.
        /// </summary>
        public class EdgeNodePackageVersionStats
        {
            public long Download_Count { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public int PackageVersion_Id { get; set; }
            public int ReplicationClient_Id { get; set; }
        }
        #endregion

        #region EdgeNodePackageVersionStats_Extended
        /// <summary>
        /// Adds client name, categories, Feed_Id and a required IP address text to the per-client
        /// package stats.
        /// </summary>
        public class EdgeNodePackageVersionStats_Extended
        {
            public string? Client_Name { get; set; }
            public long Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public string? InstanceCategory_Name { get; set; }
            public string? InstanceSubcategory_Name { get; set; }
            public required string IPAddress_Text { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public int PackageVersion_Id { get; set; }
            public int ReplicationClient_Id { get; set; }
        }
        #endregion

        #region EventOccurrences
        /// <summary>
        /// An event with a required code and user, a date, and optional feed, version and XML
        /// details.
        /// </summary>
        public class EventOccurrences
        {
            /// <summary>
            /// Raw XML; nothing in this class parses it.
            /// </summary>
            public string? Details_Xml { get; set; }
            public required string Event_Code { get; set; }
            public int EventOccurrence_Id { get; set; }
            public int? Feed_Id { get; set; }
            public DateTime Occurrence_Date { get; set; }
            public int? PackageVersion_Id { get; set; }
            public required string User_Name { get; set; }
        }
        #endregion

        #region EventOccurrences_Users
        /// <summary>
        /// Event count per user name; the count is nullable.
        /// </summary>
        public class EventOccurrences_Users
        {
            public int? EventOccurrence_Count { get; set; }
            public required string User_Name { get; set; }
        }
        #endregion

        #region EventTypes
        /// <summary>
        /// Event code with a required description.
        /// </summary>
        public class EventTypes
        {
            public required string Event_Code { get; set; }
            public required string Event_Description { get; set; }
        }
        #endregion

        #region Executions
        /// <summary>
        /// Execution record with mode, run state and status codes, optional links to a connector,
        /// feed, replication and scheduled task, and optional end and cancel details.
        /// </summary>
        public class Executions
        {
            public string? CanceledBy_User_Name { get; set; }
            public DateTime? CanceledOn_Date { get; set; }
            public int? Connector_Id { get; set; }
            public required string CreatedBy_User_Name { get; set; }
            public DateTime CreatedOn_Date { get; set; }
            public DateTime? End_Date { get; set; }
            /// <summary>
            /// Raw configuration text; nothing in this class parses it.
            /// </summary>
            public string? Execution_Configuration { get; set; }
            public int Execution_Id { get; set; }
            public required string ExecutionMode_Code { get; set; }
            public required string ExecutionRunState_Code { get; set; }
            public required string ExecutionStatus_Code { get; set; }
            public string? ExecutionType_Name { get; set; }
            public int? Feed_Id { get; set; }
            public int? FeedReplication_Id { get; set; }
            public int? ScheduledTask_Id { get; set; }
            public DateTime Start_Date { get; set; }
        }
        #endregion

        #region Executions_Extended
        /// <summary>
        /// Executions columns plus connector, feed and scheduled task names and types, all
        /// nullable.
        /// </summary>
        public class Executions_Extended
        {
            public string? CanceledBy_User_Name { get; set; }
            public DateTime? CanceledOn_Date { get; set; }
            public int? Connector_Id { get; set; }
            public string? Connector_Name { get; set; }
            public string? Connector_Url { get; set; }
            public required string CreatedBy_User_Name { get; set; }
            public DateTime CreatedOn_Date { get; set; }
            public DateTime? End_Date { get; set; }
            public string? Execution_Configuration { get; set; }
            public int Execution_Id { get; set; }
            public required string ExecutionMode_Code { get; set; }
            public required string ExecutionRunState_Code { get; set; }
            public required string ExecutionStatus_Code { get; set; }
            public string? ExecutionType_Name { get; set; }
            public int? Feed_Id { get; set; }
            public string? Feed_Name { get; set; }
            public int? FeedReplication_Id { get; set; }
            public string? FeedType_Name { get; set; }
            public int? ScheduledTask_Id { get; set; }
            public string? ScheduledTaskType_Code { get; set; }
            public DateTime Start_Date { get; set; }
        }
        #endregion

        #region FeedAlternateNames
        /// <summary>
        /// An extra name for a feed, held as a required string.
        /// </summary>
        public class FeedAlternateNames
        {
            public required string Alternate_Feed_Name { get; set; }
            public int Feed_Id { get; set; }
        }
        #endregion

        #region FeedConnectors
        /// <summary>
        /// Attaches a connector to a feed at a Sequence_Number position.
        /// </summary>
        public class FeedConnectors
        {
            public int Connector_Id { get; set; }
            public int Feed_Id { get; set; }
            public int Sequence_Number { get; set; }
        }
        #endregion

        #region FeedConnectors_Extended
        /// <summary>
        /// Feed connector link joined with the connector's own columns and the feed's name, type
        /// and active flag.
        /// </summary>
        public class FeedConnectors_Extended
        {
            public int Connector_Id { get; set; }
            public required string Connector_Name { get; set; }
            public required string Connector_Url { get; set; }
            public string? ConnectorConfiguration_Xml { get; set; }
            public YNIndicator Feed_Active_Indicator { get; set; }
            public int Feed_Id { get; set; }
            public required string Feed_Name { get; set; }
            public required string FeedType_Name { get; set; }
            public DateTime? IndexUpdated_Date { get; set; }
            public DateTime? LastTest_Date { get; set; }
            public long? Package_Count { get; set; }
            public int Sequence_Number { get; set; }
            public required string Status_Code { get; set; }
        }
        #endregion

        #region FeedGroups
        /// <summary>
        /// Feed group with its name and creation details, all required or non-nullable.
        /// </summary>
        public class FeedGroups
        {
            public required string CreatedBy_User_Name { get; set; }
            public DateTime CreatedOn_Date { get; set; }
            public int FeedGroup_Id { get; set; }
            public required string FeedGroup_Name { get; set; }
        }
        #endregion

        #region FeedHealthReports
        /// <summary>
        /// Health report held as a required Persisted&lt;FeedHealthInfo&gt;, with two detection
        /// flags stored beside it; nothing here checks the flags against the report.
        /// </summary>
        public class FeedHealthReports
        {
            public DateTime Created_Date { get; set; }
            public YNIndicator ErrorsDetected_Indicator { get; set; }
            public int Feed_Id { get; set; }
            public required Persisted<Privobex.ProGet.Feeds.HealthCheck.FeedHealthInfo> Report_Xml { get; set; }
            public YNIndicator WarningsDetected_Indicator { get; set; }
        }
        #endregion

        #region FeedPackageAccessRules
        /// <summary>
        /// Hidden from completion and marked Obsolete; holds a named rule configuration per feed at
        /// a sequence position.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("FeedPackageAccessRules is uninclused.")]
        public class FeedPackageAccessRules
        {
            public int Feed_Id { get; set; }
            public required string PackageAccessRule_Configuration { get; set; }
            public required string PackageAccessRule_Name { get; set; }
            public int Sequence_Number { get; set; }
        }
        #endregion

        #region FeedPackageContainerScanners
        /// <summary>
        /// Hidden from completion and marked Obsolete; pairs a feed with a scanner id.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("FeedPackageContainerScanners is uninclused.")]
        public class FeedPackageContainerScanners
        {
            public int Feed_Id { get; set; }
            public int PackageContainerScanner_Id { get; set; }
        }
        #endregion

        #region FeedPackageFilters
        /// <summary>
        /// Hidden from completion and marked Obsolete; holds a named filter configuration per feed
        /// at a sequence position.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("FeedPackageFilters is uninclused.")]
        public class FeedPackageFilters
        {
            public int Feed_Id { get; set; }
            public required string PackageFilter_Configuration { get; set; }
            public required string PackageFilter_Name { get; set; }
            public int Sequence_Number { get; set; }
        }
        #endregion

        #region FeedPackages
        /// <summary>
        /// Per-feed package name entry with its latest version text, an optional latest stable
        /// version and a total download count.
        /// </summary>
        public class FeedPackages
        {
            public int Feed_Id { get; set; }
            public required string Latest_Package_Version { get; set; }
            public string? LatestStable_Package_Version { get; set; }
            public int PackageName_Id { get; set; }
            public long Total_Download_Count { get; set; }
        }
        #endregion

        #region FeedPackages_Orphaned
        /// <summary>
        /// Package name columns with a feed id, in the same name shape as FeedPackages_Orphaned's
        /// siblings PackageNameIds and NpmFeedPackageTags_Extended but with no version.
        /// </summary>
        public class FeedPackages_Orphaned
        {
            public int Feed_Id { get; set; }
            public required string Package_Name { get; set; }
            public string? PackageGroup_Name { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
        }
        #endregion

        #region FeedPackageStats
        /// <summary>
        /// Total downloads per package name in a feed, as a long.
        /// </summary>
        public class FeedPackageStats
        {
            public int Feed_Id { get; set; }
            public int PackageName_Id { get; set; }
            public long Total_Download_Count { get; set; }
        }
        #endregion

        #region FeedPackageVersionAnalyses
        /// <summary>
        /// Analysis result for a version in a feed; Result_Code is required and Detail_Text
        /// optional.
        /// </summary>
        public class FeedPackageVersionAnalyses
        {
            public DateTime Analysis_Date { get; set; }
            public string? Detail_Text { get; set; }
            public int Feed_Id { get; set; }
            public int PackageVersion_Id { get; set; }
            public required string Result_Code { get; set; }
        }
        #endregion

        #region FeedPackageVersionAnalyses_Stats
        /// <summary>
        /// Count of versions per result code in a feed; the count is nullable.
        /// </summary>
        public class FeedPackageVersionAnalyses_Stats
        {
            public int Feed_Id { get; set; }
            public int? PackageVersion_Count { get; set; }
            public required string Result_Code { get; set; }
        }
        #endregion

        #region FeedPackageVersions
        /// <summary>
        /// Feed version row with hashes, manifest, flags and counts keyed by feed and version id,
        /// plus PackageData_Xml text that the extended feed rows do not carry.
        /// </summary>
        public class FeedPackageVersions
        {
            public YNIndicator? Allow_Indicator { get; set; }
            public YNIndicator Cached_Indicator { get; set; }
            public YNIndicator? Deprecated_Indicator { get; set; }
            public string? DeprecationReason_Text { get; set; }
            public long Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public string? FileName_Text { get; set; }
            public byte[]? Hash_MD5_Bytes { get; set; }
            public byte[]? Hash_SHA1_Bytes { get; set; }
            public byte[]? Hash_SHA256_Bytes { get; set; }
            public byte[]? Hash_SHA512_Bytes { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public YNIndicator Listed_Indicator { get; set; }
            public byte[]? Manifest_Bytes { get; set; }
            public string? Origin_Url { get; set; }
            public long Package_Size { get; set; }
            /// <summary>
            /// Raw XML; nothing in this class parses it.
            /// </summary>
            public string? PackageData_Xml { get; set; }
            public int PackageVersion_Id { get; set; }
            public DateTime Published_Date { get; set; }
            public string? PublishedBy_User_Name { get; set; }
        }
        #endregion

        #region FeedPackageVersions_Qualifiers
        /// <summary>
        /// Qualifier text per feed; the qualifier is nullable.
        /// </summary>
        public class FeedPackageVersions_Qualifiers
        {
            public int Feed_Id { get; set; }
            public string? Qualifier_Text { get; set; }
        }
        #endregion

        #region FeedPackageVersionStats
        /// <summary>
        /// Download count and optional last download date per version in a feed.
        /// </summary>
        public class FeedPackageVersionStats
        {
            public long Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public int PackageVersion_Id { get; set; }
        }
        #endregion

        #region FeedPackageVersionStats_ForPublishing
        /// <summary>
        /// Download stats identified by names and version text instead of ids.
        /// </summary>
        public class FeedPackageVersionStats_ForPublishing
        {
            public long Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public required string Package_Name { get; set; }
            public required string Package_Version { get; set; }
            public string? PackageGroup_Name { get; set; }
            public string? Qualifier_Text { get; set; }
        }
        #endregion

        #region FeedPolicies
        /// <summary>
        /// Links a feed to a policy by their ids.
        /// </summary>
        public class FeedPolicies
        {
            public int Feed_Id { get; set; }
            public int Policy_Id { get; set; }
        }
        #endregion

        #region FeedRetentionRules
        /// <summary>
        /// Hidden from completion and marked Obsolete; holds its rule settings as separate columns,
        /// whereas FeedRetentionRules23 and FeedRetentionRules_Extended keep them in
        /// FeedRetention_Configuration text.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("FeedRetentionRules is uninclused.")]
        public class FeedRetentionRules
        {
            public YNIndicator DeleteCached_Indicator { get; set; }
            public string? DeletePackageIds_Csv { get; set; }
            public YNIndicator DeletePrereleaseVersions_Indicator { get; set; }
            public string? DeleteVersions_Csv { get; set; }
            public int Feed_Id { get; set; }
            public int? KeepConsumedWithin_Days { get; set; }
            public YNIndicator? KeepIfActivelyConsumed_Indicator { get; set; }
            public string? KeepPackageIds_Csv { get; set; }
            public int? KeepPackageUsageRemoved_Days { get; set; }
            public int? KeepUsedWithin_Days { get; set; }
            public int? KeepVersions_Count { get; set; }
            public string? KeepVersions_Csv { get; set; }
            public int Sequence_Number { get; set; }
            public YNIndicator SizeExclusive_Indicator { get; set; }
            public long? SizeTrigger_KBytes { get; set; }
            public int? TriggerDownload_Count { get; set; }
        }
        #endregion

        #region FeedRetentionRules_Extended
        /// <summary>
        /// Retention rule with feed names and the last deletion run's count, date, execution id,
        /// status and run-state codes, all optional.
        /// </summary>
        public class FeedRetentionRules_Extended
        {
            public YNIndicator Active_Indicator { get; set; }
            public int Feed_Id { get; set; }
            public required string Feed_Name { get; set; }
            /// <summary>
            /// Required raw configuration text; nothing here parses it.
            /// </summary>
            public required string FeedRetention_Configuration { get; set; }
            public required string FeedType_Name { get; set; }
            public int? LastDeleted_Count { get; set; }
            public DateTime? LastDeleted_Date { get; set; }
            public int? LastDeleted_Execution_Id { get; set; }
            public string? LastDeleted_ExecutionRunState_Code { get; set; }
            public string? LastDeleted_ExecutionStatus_Code { get; set; }
            public string? ModifiedBy_User_Name { get; set; }
            public DateTime? ModifiedOn_Date { get; set; }
            public int Sequence_Number { get; set; }
        }
        #endregion

        #region FeedRetentionRules23
        /// <summary>
        /// Retention rule keyed by feed and sequence, without feed names or the last run's status
        /// codes.
        /// </summary>
        public class FeedRetentionRules23
        {
            public YNIndicator Active_Indicator { get; set; }
            public int Feed_Id { get; set; }
            public required string FeedRetention_Configuration { get; set; }
            public int? LastDeleted_Count { get; set; }
            public DateTime? LastDeleted_Date { get; set; }
            public int? LastDeleted_Execution_Id { get; set; }
            public string? ModifiedBy_User_Name { get; set; }
            public DateTime? ModifiedOn_Date { get; set; }
            public int Sequence_Number { get; set; }
        }
        #endregion

        #region FeedStorageStats
        /// <summary>
        /// Per-feed byte totals split into cache, deleted items, manifests and old versions; all
        /// are non-null longs, as is Feed_Size.
        /// </summary>
        public class FeedStorageStats
        {
            public long Cache_Size { get; set; }
            public long DeletedItems_Size { get; set; }
            public int Feed_Id { get; set; }
            public long Feed_Size { get; set; }
            public long Manifests_Size { get; set; }
            public long OldVersions_Size { get; set; }
        }
        #endregion

        #region FeedUsageInstructions
        /// <summary>
        /// Named usage instructions for a feed, both text columns required.
        /// </summary>
        public class FeedUsageInstructions
        {
            public int Feed_Id { get; set; }
            public int FeedUsageInstruction_Id { get; set; }
            public required string FeedUsageInstruction_Instructions { get; set; }
            public required string FeedUsageInstruction_Name { get; set; }
        }
        #endregion

        #region FeedVulnerabilitySources
        /// <summary>
        /// Hidden from completion and marked Obsolete; pairs a feed with a source id.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("FeedVulnerabilitySources is uninclused.")]
        public class FeedVulnerabilitySources
        {
            public int Feed_Id { get; set; }
            public int VulnerabilitySource_Id { get; set; }
        }
        #endregion

        #region Groups
        /// <summary>
        /// A group holding only its required name.
        /// </summary>
        public class Groups
        {
            public required string Group_Name { get; set; }
        }
        #endregion

        #region HelmChartDockerImages
        /// <summary>
        /// Links a chart version, by feed, name and version text, to a repository and tag; the
        /// target feed and repository ids may be null.
        /// </summary>
        public class HelmChartDockerImages
        {
            public int Chart_Feed_Id { get; set; }
            public required string Chart_Name { get; set; }
            public required string Chart_Version_Text { get; set; }
            public int? DockerFeed_Id { get; set; }
            public int? DockerRepository_Id { get; set; }
            public int HelmChartDockerImages_Id { get; set; }
            public required string Repository_Name { get; set; }
            public required string Tag_Name { get; set; }
        }
        #endregion

        #region HelmChartDockerImages_Extended
        /// <summary>
        /// Chart row joined with its link to a repository and tag; the repository name and tag are
        /// nullable here, unlike on HelmChartDockerImages.
        /// </summary>
        public class HelmChartDockerImages_Extended
        {
            public YNIndicator Cached_Indicator { get; set; }
            public required string Chart_Name { get; set; }
            public long Chart_Size { get; set; }
            public int? Docker_Feed_Id { get; set; }
            public int? DockerRepository_Id { get; set; }
            public long Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public byte[]? Hash_SHA256_Bytes { get; set; }
            public int HelmChartDockerImages_Id { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public byte[]? Manifest_Bytes { get; set; }
            public string? Package_Name_Lower { get; set; }
            public int PackageVersion_Id { get; set; }
            public DateTime Published_Date { get; set; }
            public string? Repository_Name { get; set; }
            public string? Tag_Name { get; set; }
            public required string Version_Text { get; set; }
        }
        #endregion

        #region HelmChartDockerImages23
        /// <summary>
        /// Same link, but identifying the chart by Chart_PackageVersion_Id instead of name and
        /// version text.
        /// </summary>
        public class HelmChartDockerImages23
        {
            public int Chart_Feed_Id { get; set; }
            public int Chart_PackageVersion_Id { get; set; }
            public int? DockerFeed_Id { get; set; }
            public int? DockerRepository_Id { get; set; }
            public int HelmChartDockerImages_Id { get; set; }
            public required string Repository_Name { get; set; }
            public required string Tag_Name { get; set; }
        }
        #endregion

        #region HelmCharts
        /// <summary>
        /// Chart row with required manifest bytes and SHA-256 bytes, size, counts and publish date.
        /// </summary>
        public class HelmCharts
        {
            public YNIndicator Cached_Indicator { get; set; }
            public required string Chart_Name { get; set; }
            public long Chart_Size { get; set; }
            public int Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public required byte[] ManifestYaml_Bytes { get; set; }
            public DateTime Published_Date { get; set; }
            public required byte[] SHA256Hash_Bytes { get; set; }
            public required string Version_Text { get; set; }
        }
        #endregion

        #region LicensePackageNameIds
        /// <summary>
        /// Links a license to a package name by their ids.
        /// </summary>
        public class LicensePackageNameIds
        {
            public int License_Id { get; set; }
            public int PackageName_Id { get; set; }
        }
        #endregion

        #region LicensePackageVersionIds
        /// <summary>
        /// Links a license to a package version by their ids.
        /// </summary>
        public class LicensePackageVersionIds
        {
            public int License_Id { get; set; }
            public int PackageVersion_Id { get; set; }
        }
        #endregion

        #region LicenseRules
        /// <summary>
        /// Hidden from completion and marked Obsolete; an allow flag for a license with an optional
        /// feed scope.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("LicenseRules is uninclused.")]
        public class LicenseRules
        {
            public YNIndicator Allow_Indicator { get; set; }
            public int? Feed_Id { get; set; }
            public int License_Id { get; set; }
            public int LicenseRule_Id { get; set; }
        }
        #endregion

        #region Licenses
        /// <summary>
        /// A license with its required external id and title.
        /// </summary>
        public class Licenses
        {
            public required string External_Id { get; set; }
            public int License_Id { get; set; }
            public required string Title_Text { get; set; }
        }
        #endregion

        #region Licenses_Extended
        /// <summary>
        /// Same columns as Licenses, with no added members.
        /// </summary>
        public class Licenses_Extended
        {
            public required string External_Id { get; set; }
            public int License_Id { get; set; }
            public required string Title_Text { get; set; }
        }
        #endregion

        #region Licenses_Usage
        /// <summary>
        /// License columns plus four usage counts, all nullable.
        /// </summary>
        public class Licenses_Usage
        {
            public required string External_Id { get; set; }
            public int License_Id { get; set; }
            public required string Title_Text { get; set; }
            public int? TotalRules_Count { get; set; }
            public int? UsedByBuilds_Count { get; set; }
            public int? UsedByPackage_Count { get; set; }
            public int? UsedByProjects_Count { get; set; }
        }
        #endregion

        #region LicenseSpdxIds
        /// <summary>
        /// An identifier text paired with a license id.
        /// </summary>
        public class LicenseSpdxIds
        {
            public int License_Id { get; set; }
            public required string SpdxId_Text { get; set; }
        }
        #endregion

        #region LicenseUrls
        /// <summary>
        /// A URL paired with a license id.
        /// </summary>
        public class LicenseUrls
        {
            public int License_Id { get; set; }
            public required string License_Url { get; set; }
        }
        #endregion

        #region LogMessages
        /// <summary>
        /// Log entry with an int level, text, read flag and optional feed, connector, category and
        /// detail bytes; the level is a plain int with no mapping here.
        /// </summary>
        public class LogMessages
        {
            public string? Category_Name { get; set; }
            public int? Connector_Id { get; set; }
            public byte[]? Details_Bytes { get; set; }
            public int? Feed_Id { get; set; }
            public DateTime Logged_Date { get; set; }
            public int LogMessage_Id { get; set; }
            public int Message_Level { get; set; }
            public required string Message_Text { get; set; }
            public YNIndicator Read_Indicator { get; set; }
        }
        #endregion

        #region LogMessages_Categories
        /// <summary>
        /// A category name only, which may be null.
        /// </summary>
        public class LogMessages_Categories
        {
            public string? Category_Name { get; set; }
        }
        #endregion

        #region LogMessages_Extended
        /// <summary>
        /// LogMessages columns plus connector and feed names and types, all nullable.
        /// </summary>
        public class LogMessages_Extended
        {
            public string? Category_Name { get; set; }
            public int? Connector_Id { get; set; }
            public string? Connector_Name { get; set; }
            public string? Connector_Url { get; set; }
            public string? ConnectorType_Name { get; set; }
            public byte[]? Details_Bytes { get; set; }
            public int? Feed_Id { get; set; }
            public string? Feed_Name { get; set; }
            public string? FeedType_Name { get; set; }
            public DateTime Logged_Date { get; set; }
            public int LogMessage_Id { get; set; }
            public int Message_Level { get; set; }
            public required string Message_Text { get; set; }
            public YNIndicator Read_Indicator { get; set; }
        }
        #endregion

        #region MarketplaceExtensionIds
        /// <summary>
        /// Pairs a non-null Guid with a package name id.
        /// </summary>
        public class MarketplaceExtensionIds
        {
            public Guid ExtensionId_Text { get; set; }
            public int PackageName_Id { get; set; }
        }
        #endregion

        #region MavenArtifactFiles
        /// <summary>
        /// A file of an artifact with required MD5 and SHA-1 bytes and optional SHA-256 and SHA-512
        /// bytes.
        /// </summary>
        public class MavenArtifactFiles
        {
            public YNIndicator Cached_Indicator { get; set; }
            public int Download_Count { get; set; }
            public required byte[] File_MD5_Bytes { get; set; }
            public required byte[] File_SHA1_Bytes { get; set; }
            public byte[]? File_SHA256_Bytes { get; set; }
            public byte[]? File_SHA512_Bytes { get; set; }
            public long File_Size { get; set; }
            public required string File_Type { get; set; }
            public string? FileName_Text { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public int MavenArtifact_Id { get; set; }
            public DateTime Updated_Date { get; set; }
            public required string Version_Text { get; set; }
        }
        #endregion

        #region MavenArtifactFiles_Extended
        /// <summary>
        /// Artifact file row that names its artifact by GroupId_Text, ArtifactId_Text and Feed_Id
        /// instead of MavenArtifact_Id.
        /// </summary>
        public class MavenArtifactFiles_Extended
        {
            public required string ArtifactId_Text { get; set; }
            public YNIndicator Cached_Indicator { get; set; }
            public int Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public required byte[] File_MD5_Bytes { get; set; }
            public required byte[] File_SHA1_Bytes { get; set; }
            public byte[]? File_SHA256_Bytes { get; set; }
            public byte[]? File_SHA512_Bytes { get; set; }
            public long File_Size { get; set; }
            public required string File_Type { get; set; }
            public string? FileName_Text { get; set; }
            public required string GroupId_Text { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public DateTime Updated_Date { get; set; }
            public required string Version_Text { get; set; }
        }
        #endregion

        #region MavenArtifactFiles_Names
        /// <summary>
        /// The four text parts that name an artifact file, all required.
        /// </summary>
        public class MavenArtifactFiles_Names
        {
            public required string ArtifactId_Text { get; set; }
            public required string File_Type { get; set; }
            public required string GroupId_Text { get; set; }
            public required string Version_Text { get; set; }
        }
        #endregion

        #region MavenArtifacts
        /// <summary>
        /// Artifact row with group, artifact and version texts; Description_Text is held as bytes,
        /// not as a string.
        /// </summary>
        public class MavenArtifacts
        {
            public required string ArtifactId_Text { get; set; }
            public byte[]? Description_Text { get; set; }
            public int Feed_Id { get; set; }
            public required string GroupId_Text { get; set; }
            public required string LatestVersion_Text { get; set; }
            public int MavenArtifact_Id { get; set; }
            public string? Name_Text { get; set; }
            public string? ReleaseVersion_Text { get; set; }
        }
        #endregion

        #region MavenArtifacts_Extended
        /// <summary>
        /// Artifact row without its id, adding an optional download count and update date.
        /// </summary>
        public class MavenArtifacts_Extended
        {
            public required string ArtifactId_Text { get; set; }
            public byte[]? Description_Text { get; set; }
            public int? Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public required string GroupId_Text { get; set; }
            public required string LatestVersion_Text { get; set; }
            public string? Name_Text { get; set; }
            public string? ReleaseVersion_Text { get; set; }
            public DateTime? Updated_Date { get; set; }
        }
        #endregion

        #region MavenArtifacts_Versions
        /// <summary>
        /// Only a version text.
        /// </summary>
        public class MavenArtifacts_Versions
        {
            public required string Version_Text { get; set; }
        }
        #endregion

        #region MavenFeedPackageReleaseVersions
        /// <summary>
        /// A release version text per package name in a feed.
        /// </summary>
        public class MavenFeedPackageReleaseVersions
        {
            public int Feed_Id { get; set; }
            public int PackageName_Id { get; set; }
            public required string Release_Version { get; set; }
        }
        #endregion

        #region NuGetFeedPackageVersions
        /// <summary>
        /// NuGet-specific columns for one feed version: symbol and source flags and target
        /// frameworks, the same ones NuGetFeedPackageVersions_Extended adds to the shared data.
        /// </summary>
        public class NuGetFeedPackageVersions
        {
            public int Feed_Id { get; set; }
            public int PackageVersion_Id { get; set; }
            public YNIndicator Source_Indicator { get; set; }
            public YNIndicator Symbols_Indicator { get; set; }
            public string? TargetFrameworks_Text { get; set; }
        }
        #endregion

        #region NodeMessages
        /// <summary>
        /// A message between cluster nodes, with required bytes, processed and response-expected
        /// flags, and an optional id of the message it answers.
        /// </summary>
        public class NodeMessages
        {
            public DateTime Created_Date { get; set; }
            public required byte[] Message_Bytes { get; set; }
            public int NodeMessage_Id { get; set; }
            public YNIndicator Processed_Indicator { get; set; }
            public YNIndicator ResponseExpected_Indicator { get; set; }
            public int? ResponseTo_NodeMessage_Id { get; set; }
            public int Source_ClusterNode_Id { get; set; }
            public int Target_ClusterNode_Id { get; set; }
        }
        #endregion

        #region Notifications
        /// <summary>
        /// A notification with required subject and body and a read flag.
        /// </summary>
        public class Notifications
        {
            public required string Body_Text { get; set; }
            public DateTime Created_Date { get; set; }
            public int Notification_Id { get; set; }
            public YNIndicator Read_Indicator { get; set; }
            public required string Subject_Text { get; set; }
        }
        #endregion

        #region NotifierDispatches
        /// <summary>
        /// One dispatch of a notifier with its result code and optional detail bytes.
        /// </summary>
        public class NotifierDispatches
        {
            public byte[]? Details_Bytes { get; set; }
            public DateTime Dispatch_Date { get; set; }
            public int Notifier_Id { get; set; }
            public int NotifierDispatch_Id { get; set; }
            public required string Result_Code { get; set; }
        }
        #endregion

        #region Notifiers
        /// <summary>
        /// Notifier row whose settings are a required Persisted&lt;Notifier&gt;, with an optional
        /// feed scope and change details.
        /// </summary>
        public class Notifiers
        {
            public YNIndicator Active_Indicator { get; set; }
            public required string CreatedBy_User_Name { get; set; }
            public DateTime CreatedOn_Date { get; set; }
            public int? Feed_Id { get; set; }
            public required string ModifiedBy_User_Name { get; set; }
            public DateTime ModifiedOn_Date { get; set; }
            /// <summary>
            /// Typed configuration, unlike the raw text columns on most other rows in this file.
            /// </summary>
            public required Persisted<Privobex.ProGet.Notifiers.Notifier> Notifier_Configuration { get; set; }
            public int Notifier_Id { get; set; }
        }
        #endregion

        #region Notifiers_Extended
        /// <summary>
        /// Notifiers columns plus feed names and the last dispatch's date, id, result code and
        /// details, all nullable.
        /// </summary>
        public class Notifiers_Extended
        {
            public YNIndicator Active_Indicator { get; set; }
            public required string CreatedBy_User_Name { get; set; }
            public DateTime CreatedOn_Date { get; set; }
            public int? Feed_Id { get; set; }
            public string? Feed_Name { get; set; }
            public string? FeedType_Name { get; set; }
            public byte[]? Last_Details_Bytes { get; set; }
            public DateTime? Last_Dispatch_Date { get; set; }
            public int? Last_Dispatch_Id { get; set; }
            public string? Last_Result_Code { get; set; }
            public required string ModifiedBy_User_Name { get; set; }
            public DateTime ModifiedOn_Date { get; set; }
            public required Persisted<Privobex.ProGet.Notifiers.Notifier> Notifier_Configuration { get; set; }
            public int Notifier_Id { get; set; }
        }
        #endregion

        #region NpmFeedPackageTags
        /// <summary>
        /// A tag pointing at a version text for a package name in a feed; Deleted_Date is nullable,
        /// so a tag row may carry no deletion date.
        /// </summary>
        public class NpmFeedPackageTags
        {
            public DateTime? Deleted_Date { get; set; }
            public int Feed_Id { get; set; }
            public DateTime Modified_Date { get; set; }
            public int PackageName_Id { get; set; }
            public required string Tag_Name { get; set; }
            public required string Tag_Version { get; set; }
        }
        #endregion

        #region NpmFeedPackageTags_Extended
        /// <summary>
        /// Tag row with the package name and group text added.
        /// </summary>
        public class NpmFeedPackageTags_Extended
        {
            public DateTime? Deleted_Date { get; set; }
            public int Feed_Id { get; set; }
            public DateTime Modified_Date { get; set; }
            public required string Package_Name { get; set; }
            public string? PackageGroup_Name { get; set; }
            public int PackageName_Id { get; set; }
            public required string Tag_Name { get; set; }
            public required string Tag_Version { get; set; }
        }
        #endregion

        #region NpmPackages
        /// <summary>
        /// Package row where Scope_Name is required, with a numeric Package_Id.
        /// </summary>
        public class NpmPackages
        {
            public int Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public int Package_Id { get; set; }
            public required string Package_Name { get; set; }
            public required string Scope_Name { get; set; }
        }
        #endregion

        #region NpmPackageTags
        /// <summary>
        /// A tag and its version text for a package id.
        /// </summary>
        public class NpmPackageTags
        {
            public int Package_Id { get; set; }
            public required string Tag_Name { get; set; }
            public required string Tag_Version { get; set; }
        }
        #endregion

        #region NpmPackageVersions
        /// <summary>
        /// Version row with required hash and JSON bytes, an optional SHA-512 and an optional size.
        /// </summary>
        public class NpmPackageVersions
        {
            public YNIndicator Cached_Indicator { get; set; }
            public int Download_Count { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public int Package_Id { get; set; }
            public long? Package_Size { get; set; }
            public required byte[] PackageHash_Bytes { get; set; }
            public required byte[] PackageJson_Bytes { get; set; }
            public DateTime Published_Date { get; set; }
            public byte[]? SHA512Hash_Bytes { get; set; }
            public required string Version_Text { get; set; }
        }
        #endregion

        #region NuGetPackagesV2
        /// <summary>
        /// Package row with optional latest and latest stable version texts.
        /// </summary>
        public class NuGetPackagesV2
        {
            public int Feed_Id { get; set; }
            public string? LatestStableVersion_Text { get; set; }
            public string? LatestVersion_Text { get; set; }
            public int NuGetPackageV2_Id { get; set; }
            public required string Package_Id { get; set; }
        }
        #endregion

        #region NuGetPackagesV2_PackageIds
        /// <summary>
        /// A package name per feed.
        /// </summary>
        public class NuGetPackagesV2_PackageIds
        {
            public int Feed_Id { get; set; }
            public required string Package_Name { get; set; }
        }
        #endregion

        #region NuGetPackageSymbols23
        /// <summary>
        /// Symbol file entry for a version, with required Symbol_Id bytes and Symbol_Age.
        /// </summary>
        public class NuGetPackageSymbols23
        {
            public int Feed_Id { get; set; }
            public required string Package_SymbolFilePath_Text { get; set; }
            public int PackageVersion_Id { get; set; }
            public int Symbol_Age { get; set; }
            public required byte[] Symbol_Id { get; set; }
            public required string SymbolFileName_Text { get; set; }
        }
        #endregion

        #region NuGetPackageSymbols23_Extended
        /// <summary>
        /// Symbol entry with package name and version text added.
        /// </summary>
        public class NuGetPackageSymbols23_Extended
        {
            public int Feed_Id { get; set; }
            public required string Package_Name { get; set; }
            public required string Package_SymbolFilePath_Text { get; set; }
            public required string Package_Version { get; set; }
            public int PackageVersion_Id { get; set; }
            public int Symbol_Age { get; set; }
            public required byte[] Symbol_Id { get; set; }
            public required string SymbolFileName_Text { get; set; }
        }
        #endregion

        #region NuGetPackageSymbolsV2
        /// <summary>
        /// Symbol entry keyed by NuGetPackageV2_Id and version text instead of a version id.
        /// </summary>
        public class NuGetPackageSymbolsV2
        {
            public int Feed_Id { get; set; }
            public int NuGetPackageV2_Id { get; set; }
            public required string Package_SymbolFilePath_Text { get; set; }
            public required string Package_Version_Text { get; set; }
            public int Symbol_Age { get; set; }
            public required byte[] Symbol_Id { get; set; }
            public required string SymbolFileName_Text { get; set; }
        }
        #endregion

        #region NuGetPackageVersionsV2
        /// <summary>
        /// Version row with required Nuspec bytes and SHA-1 and SHA-512 hash bytes, flags and size.
        /// </summary>
        public class NuGetPackageVersionsV2
        {
            public YNIndicator Cached_Indicator { get; set; }
            public int Download_Count { get; set; }
            public required string FullVersion_Text { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public YNIndicator Listed_Indicator { get; set; }
            public int NuGetPackageV2_Id { get; set; }
            public required byte[] Nuspec_Bytes { get; set; }
            public long Package_Size { get; set; }
            public required byte[] PackageHash_SHA1_Bytes { get; set; }
            public required byte[] PackageHash_SHA512_Bytes { get; set; }
            public DateTime Published_Date { get; set; }
            public YNIndicator Source_Indicator { get; set; }
            public YNIndicator Symbols_Indicator { get; set; }
            public string? TargetFrameworks_Text { get; set; }
            public required string Version_Text { get; set; }
        }
        #endregion

        #region NuGetSymbolPackages
        /// <summary>
        /// A symbol package version with size and publish date.
        /// </summary>
        public class NuGetSymbolPackages
        {
            public int NuGetPackageV2_Id { get; set; }
            public long Package_Size { get; set; }
            public DateTime Published_Date { get; set; }
            public required string Version_Text { get; set; }
        }
        #endregion

        #region NuGetSymbolPackageVersions23
        /// <summary>
        /// A symbol package version identified by feed and version id.
        /// </summary>
        public class NuGetSymbolPackageVersions23
        {
            public int Feed_Id { get; set; }
            public long Package_Size { get; set; }
            public int PackageVersion_Id { get; set; }
            public DateTime Published_Date { get; set; }
        }
        #endregion

        #region NuGetSymbolPackageVersions23_Extended
        /// <summary>
        /// Symbol package row with name, type, symbol file details and version text.
        /// </summary>
        public class NuGetSymbolPackageVersions23_Extended
        {
            public int Feed_Id { get; set; }
            public required string Package_Name { get; set; }
            public string? Package_Name_Lower { get; set; }
            public long Package_Size { get; set; }
            public required string Package_SymbolFilePath_Text { get; set; }
            public required string Package_Version { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
            public int PackageVersion_Id { get; set; }
            public DateTime Published_Date { get; set; }
            public int Symbol_Age { get; set; }
            public required byte[] Symbol_Id { get; set; }
            public required string SymbolFileName_Text { get; set; }
        }
        #endregion

        #region PackageContainerScanners
        /// <summary>
        /// Hidden from completion and marked Obsolete; a scanner configuration with its last scan
        /// status.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("PackageContainerScanners is uninclused.")]
        public class PackageContainerScanners
        {
            public required string Configuration_Xml { get; set; }
            public DateTime? LastScan_Date { get; set; }
            public string? LastScan_Error_Text { get; set; }
            public string? LastScan_Status { get; set; }
            public int PackageContainerScanner_Id { get; set; }
        }
        #endregion

        #region PackageDeployments
        /// <summary>
        /// A deployment record for a package version; target, description, URL and group are
        /// optional.
        /// </summary>
        public class PackageDeployments
        {
            public required string Application_Name { get; set; }
            public required string DeployedBy_User_Name { get; set; }
            public DateTime Deployment_Date { get; set; }
            public string? DeploymentTarget_Name { get; set; }
            public string? Description_Text { get; set; }
            public int Feed_Id { get; set; }
            public string? Group_Name { get; set; }
            public required string Package_Name { get; set; }
            public int PackageDeployment_Id { get; set; }
            public string? Url_Text { get; set; }
            public required string Version_Text { get; set; }
        }
        #endregion

        #region PackageDownloads
        /// <summary>
        /// A download record with every text column required.
        /// </summary>
        public class PackageDownloads
        {
            public DateTime Download_Date { get; set; }
            public required string Feed_Name { get; set; }
            public required string IP_Address { get; set; }
            public required string Package_Id { get; set; }
            public required string User_Name { get; set; }
            public required string UserAgent_Name { get; set; }
            public required string Version_Text { get; set; }
        }
        #endregion

        #region PackageIds
        /// <summary>
        /// Package identity with both name forms required, and group forms and qualifier optional.
        /// </summary>
        public class PackageIds
        {
            public int Package_Id { get; set; }
            public required string Package_Name { get; set; }
            public required string Package_Name_Lower { get; set; }
            public required string Package_Version { get; set; }
            public string? PackageGroup_Name { get; set; }
            public string? PackageGroup_Name_Lower { get; set; }
            public required string PackageType_Name { get; set; }
            public string? Qualifier_Text { get; set; }
        }
        #endregion

        #region PackageInstallInstructions
        /// <summary>
        /// Named install instructions for a feed.
        /// </summary>
        public class PackageInstallInstructions
        {
            public int Feed_Id { get; set; }
            public int PackageInstallInstruction_Id { get; set; }
            public required string PackageInstallInstruction_Instructions { get; set; }
            public required string PackageInstallInstruction_Name { get; set; }
        }
        #endregion

        #region PackageLicenses
        /// <summary>
        /// Links a license to a package id.
        /// </summary>
        public class PackageLicenses
        {
            public int License_Id { get; set; }
            public int Package_Id { get; set; }
        }
        #endregion

        #region PackageLicenses_Extended
        /// <summary>
        /// License paired with a package version and its name columns, plus the license's external
        /// id and title.
        /// </summary>
        public class PackageLicenses_Extended
        {
            public required string External_Id { get; set; }
            public int License_Id { get; set; }
            public required string Package_Name { get; set; }
            public string? Package_Name_Lower { get; set; }
            public required string Package_Version { get; set; }
            public string? PackageGroup_Name { get; set; }
            public string? PackageGroup_Name_Lower { get; set; }
            public int PackageName_Id { get; set; }
            public required string PackageType_Name { get; set; }
            public int PackageVersion_Id { get; set; }
            public string? Qualifier_Text { get; set; }
            public required string Title_Text { get; set; }
        }
        #endregion

        #region PackageLicenses23
        /// <summary>
        /// Links a license to a package version id.
        /// </summary>
        public class PackageLicenses23
        {
            public int License_Id { get; set; }
            public int PackageVersion_Id { get; set; }
        }
        #endregion

        #region PackagePromotions
        /// <summary>
        /// A promotion between two feeds; New_Version_Text is nullable, so a promotion may store no
        /// new version.
        /// </summary>
        public class PackagePromotions
        {
            public string? Comments_Text { get; set; }
            public int From_Feed_Id { get; set; }
            public string? Group_Name { get; set; }
            public string? New_Version_Text { get; set; }
            public required string Package_Name { get; set; }
            public int PackagePromotion_Id { get; set; }
            public DateTime Promoted_Date { get; set; }
            public required string PromotedBy_User_Name { get; set; }
            public int To_Feed_Id { get; set; }
            public required string Version_Text { get; set; }
        }
        #endregion

        #region PackagePromotions_Extended
        /// <summary>
        /// Promotion row with both feed names and the source feed type added.
        /// </summary>
        public class PackagePromotions_Extended
        {
            public string? Comments_Text { get; set; }
            public int From_Feed_Id { get; set; }
            public required string From_Feed_Name { get; set; }
            public required string From_FeedType_Name { get; set; }
            public string? Group_Name { get; set; }
            public string? New_Version_Text { get; set; }
            public required string Package_Name { get; set; }
            public int PackagePromotion_Id { get; set; }
            public DateTime Promoted_Date { get; set; }
            public required string PromotedBy_User_Name { get; set; }
            public int To_Feed_Id { get; set; }
            public required string To_Feed_Name { get; set; }
            public required string Version_Text { get; set; }
        }
        #endregion

        #region PackagesSlim_Combined
        /// <summary>
        /// Package summary where only FeedType_Name is required; group, name and version may all be
        /// null.
        /// </summary>
        public class PackagesSlim_Combined
        {
            public int Feed_Id { get; set; }
            public required string FeedType_Name { get; set; }
            public string? Group_Name { get; set; }
            public string? Package_Name { get; set; }
            public string? Version_Text { get; set; }
        }
        #endregion

        #region PackageUsage
        /// <summary>
        /// Hidden from completion and marked Obsolete; package use on a server with status and
        /// dates.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("PackageUsage is uninclused.")]
        public class PackageUsage
        {
            public string? Details_Url { get; set; }
            public DateTime? Installed_Date { get; set; }
            public string? Package_Group_Id { get; set; }
            public string? Package_Name { get; set; }
            public string? Package_Version { get; set; }
            public int? PackageContainerScanner_Id { get; set; }
            public required string PackageStatus_Code { get; set; }
            public required string PackageType_Name { get; set; }
            public int PackageUsage_Id { get; set; }
            public DateTime? Removed_Date { get; set; }
            public required string Server_Name { get; set; }
            public DateTime Updated_Date { get; set; }
        }
        #endregion

        #region PackageUsage23
        /// <summary>
        /// Hidden from completion and marked Obsolete; package use keyed by version id instead of
        /// names.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("PackageUsage23 is uninclused.")]
        public class PackageUsage23
        {
            public string? Details_Url { get; set; }
            public DateTime? Installed_Date { get; set; }
            public int? PackageContainerScanner_Id { get; set; }
            public required string PackageStatus_Code { get; set; }
            public int PackageUsage_Id { get; set; }
            public int PackageVersion_Id { get; set; }
            public DateTime? Removed_Date { get; set; }
            public required string Server_Name { get; set; }
            public DateTime Updated_Date { get; set; }
        }
        #endregion

        #region PackageVersionIds
        /// <summary>
        /// Version text and qualifier keyed by name and version ids.
        /// </summary>
        public class PackageVersionIds
        {
            public required string Package_Version { get; set; }
            public int PackageName_Id { get; set; }
            public int PackageVersion_Id { get; set; }
            public string? Qualifier_Text { get; set; }
        }
        #endregion

        #region PackageVulnerabilities
        /// <summary>
        /// Hidden from completion and marked Obsolete; links a package id to a vulnerability id.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("PackageVulnerabilities is uninclused.")]
        public class PackageVulnerabilities
        {
            public int Package_Id { get; set; }
            public int Vulnerability_Id { get; set; }
        }
        #endregion

        #region PackageVulnerabilities23
        /// <summary>
        /// Hidden from completion and marked Obsolete; links a version id to a vulnerability id.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("PackageVulnerabilities23 is uninclused.")]
        public class PackageVulnerabilities23
        {
            public int PackageVersion_Id { get; set; }
            public int Vulnerability_Id { get; set; }
        }
        #endregion

        #region PgvcIndexPackages
        /// <summary>
        /// Hidden from completion and marked Obsolete; affected versions text per package name and
        /// vulnerability.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("PgvcIndexPackages is uninclused.")]
        public class PgvcIndexPackages
        {
            public required string AffectedVersions_Text { get; set; }
            public required string Package_Name { get; set; }
            public int PgvcVulnerability_Id { get; set; }
        }
        #endregion

        #region PgvcVulnerabilities
        /// <summary>
        /// Hidden from completion and marked Obsolete; a vulnerability with external id, texts and
        /// dates.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("PgvcVulnerabilities is uninclused.")]
        public class PgvcVulnerabilities
        {
            public string? CveId_Text { get; set; }
            public string? CVSSScore_Text { get; set; }
            public string? Details_Text { get; set; }
            public required string Ecosystem_Text { get; set; }
            public required string External_Id { get; set; }
            public DateTime Modified_Date { get; set; }
            public int PgvcVulnerability_Id { get; set; }
            public DateTime? Published_Date { get; set; }
            public string? Summary_Text { get; set; }
            public DateTime? Withdrawn_Date { get; set; }
        }
        #endregion

        #region PgvdAssessments
        /// <summary>
        /// Hidden from completion and marked Obsolete; an assessment keyed by Pgvd_Id with optional
        /// policy and project.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("PgvdAssessments is uninclused.")]
        public class PgvdAssessments
        {
            public required string AssessedBy_User_Name { get; set; }
            public DateTime Assessment_Date { get; set; }
            public int AssessmentType_Id { get; set; }
            public DateTime? Expiry_Date { get; set; }
            public int Pgvd_Id { get; set; }
            public int PgvdAssessments_Id { get; set; }
            public int? Policy_Id { get; set; }
            public int? Project_Id { get; set; }
        }
        #endregion

        #region PgvdAssessments26
        /// <summary>
        /// Assessment row with the same ids and dates as PgvdAssessments_Extended but without the
        /// type name, colour, description, severity and PgvdId_Text.
        /// </summary>
        public class PgvdAssessments26
        {
            public string? AssessedBy_User_Name { get; set; }
            public DateTime Assessment_Date { get; set; }
            public int Assessment_Id { get; set; }
            public int AssessmentType_Id { get; set; }
            public DateTime? Expiry_Date { get; set; }
            public int? Policy_Id { get; set; }
            public int? Project_Id { get; set; }
            public int Vulnerability_Id { get; set; }
        }
        #endregion

        #region PgvdComments
        /// <summary>
        /// Hidden from completion and marked Obsolete; a numbered comment keyed by Pgvd_Id.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("PgvdComments is uninclused.")]
        public class PgvdComments
        {
            public DateTime Comment_Date { get; set; }
            public int Comment_Sequence { get; set; }
            public required string Comment_Text { get; set; }
            public required string Comment_User_Name { get; set; }
            public int Pgvd_Id { get; set; }
        }
        #endregion

        #region PgvdComments26
        /// <summary>
        /// A numbered comment on a vulnerability, with required text and user.
        /// </summary>
        public class PgvdComments26
        {
            public DateTime Comment_Date { get; set; }
            public int Comment_Sequence { get; set; }
            public required string Comment_Text { get; set; }
            public required string Comment_User_Name { get; set; }
            public int Vulnerability_Id { get; set; }
        }
        #endregion

        #region PgvdPackageNames
        /// <summary>
        /// Hidden from completion and marked Obsolete; affected versions per package name id.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("PgvdPackageNames is uninclused.")]
        public class PgvdPackageNames
        {
            public string? AffectedVersions_Text { get; set; }
            public int PackageName_Id { get; set; }
            public int Pgvd_Id { get; set; }
        }
        #endregion

        #region PgvdPackageVersionIds
        /// <summary>
        /// Links a package version id to a vulnerability id.
        /// </summary>
        public class PgvdPackageVersionIds
        {
            public int PackageVersion_Id { get; set; }
            public int Vulnerability_Id { get; set; }
        }
        #endregion

        #region PgvdVulnerabilities
        /// <summary>
        /// Hidden from completion and marked Obsolete; a vulnerability with score, texts and dates.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("PgvdVulnerabilities is uninclused.")]
        public class PgvdVulnerabilities
        {
            public string? CveId_Text { get; set; }
            public string? CVSSScore_Csv { get; set; }
            public string? CVSSScore_Text { get; set; }
            public string? Details_Text { get; set; }
            public required string Ecosystem_Name { get; set; }
            public required string External_Id { get; set; }
            public DateTime Modified_Date { get; set; }
            public int Pgvd_Id { get; set; }
            public string? PgvdId_Text { get; set; }
            public DateTime? Published_Date { get; set; }
            public decimal? Score { get; set; }
            public string? Summary_Text { get; set; }
            public DateTime? Withdrawn_Date { get; set; }
        }
        #endregion

        #region PgvdVulnerabilities_Extended
        /// <summary>
        /// Vulnerability joined with its assessment and assessment type. It has no Color member,
        /// and its Color_Value and Severity_Code are nullable, so a vulnerability with no
        /// assessment can be represented.
        /// </summary>
        public class PgvdVulnerabilities_Extended
        {
            public string? AssessedBy_User_Name { get; set; }
            public DateTime? Assessment_Date { get; set; }
            public int? Assessment_Id { get; set; }
            public YNIndicator AssessmentOverridden_Indicator { get; set; }
            public string? AssessmentType_Description_Text { get; set; }
            public int? AssessmentType_Id { get; set; }
            public string? AssessmentType_Name { get; set; }
            public int? Color_Value { get; set; }
            public DateTime? Expiry_Date { get; set; }
            public int? GlobalPvrs_Category { get; set; }
            public required string PgvdId_Text { get; set; }
            public string? Severity_Code { get; set; }
            public int Vulnerability_Id { get; set; }
        }
        #endregion

        #region PgvdVulnerabilities26
        /// <summary>
        /// Vulnerability id with its text id and an optional category number.
        /// </summary>
        public class PgvdVulnerabilities26
        {
            public int? GlobalPvrs_Category { get; set; }
            public required string PgvdId_Text { get; set; }
            public int Vulnerability_Id { get; set; }
        }
        #endregion

        #region Policies
        /// <summary>
        /// Policy row with its name and optional configuration texts; nothing here parses them.
        /// </summary>
        public class Policies
        {
            public DateTime? LastUpdated_Date { get; set; }
            public string? LastUpdated_User { get; set; }
            public string? OtherRules_Configuration { get; set; }
            public int Policy_Id { get; set; }
            public required string Policy_Name { get; set; }
            public string? PriorityOverride_Code { get; set; }
            public string? RiskProfile_Configuration { get; set; }
        }
        #endregion

        #region PolicyAssessmentTypeRules
        /// <summary>
        /// Hidden from completion and marked Obsolete; a rule code per policy and assessment type.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("PolicyAssessmentTypeRules is uninclused.")]
        public class PolicyAssessmentTypeRules
        {
            public int AssessmentType_Id { get; set; }
            public int Policy_Id { get; set; }
            public required string Rule_Code { get; set; }
        }
        #endregion

        #region PolicyAssessmentTypeRules26
        /// <summary>
        /// A rule code per policy and assessment type.
        /// </summary>
        public class PolicyAssessmentTypeRules26
        {
            public int AssessmentType_Id { get; set; }
            public int Policy_Id { get; set; }
            public required string Rule_Code { get; set; }
        }
        #endregion

        #region PolicyExceptions
        /// <summary>
        /// Policy exception whose settings are a required Persisted&lt;PolicyExceptionInfo&gt;.
        /// </summary>
        public class PolicyExceptions
        {
            public int Policy_Id { get; set; }
            public required Persisted<Privobex.ProGet.Policies.PolicyExceptionInfo> PolicyException_Configuration { get; set; }
            public int PolicyException_Id { get; set; }
        }
        #endregion

        #region PolicyLicenseRules
        /// <summary>
        /// A rule code per policy and license.
        /// </summary>
        public class PolicyLicenseRules
        {
            public int License_Id { get; set; }
            public int Policy_Id { get; set; }
            public required string Rule_Code { get; set; }
        }
        #endregion

        #region Privileges
        /// <summary>
        /// Privilege grant for a principal and role; Feed_Id, FeedGroup_Id and UserDirectory_Id are
        /// nullable, so a grant may name any, all or none of these scopes.
        /// </summary>
        public class Privileges
        {
            public int? Feed_Id { get; set; }
            public int? FeedGroup_Id { get; set; }
            public required string Principal_Name { get; set; }
            public required string PrincipalType_Code { get; set; }
            public int Privilege_Id { get; set; }
            public required string PrivilegeType_Code { get; set; }
            public int Role_Id { get; set; }
            public int? UserDirectory_Id { get; set; }
        }
        #endregion

        #region Privileges_Extended
        /// <summary>
        /// Privilege row with feed, feed group and role names added, and without UserDirectory_Id.
        /// </summary>
        public class Privileges_Extended
        {
            public int? Feed_Id { get; set; }
            public string? Feed_Name { get; set; }
            public int? FeedGroup_Id { get; set; }
            public string? FeedGroup_Name { get; set; }
            public required string Principal_Name { get; set; }
            public required string PrincipalType_Code { get; set; }
            public int Privilege_Id { get; set; }
            public required string PrivilegeType_Code { get; set; }
            public int Role_Id { get; set; }
            public required string Role_Name { get; set; }
        }
        #endregion

        #region ProGetLicensingViolations
        /// <summary>
        /// A recorded violation with a required Lookup_Hash, a count and optional connection
        /// details.
        /// </summary>
        public class ProGetLicensingViolations
        {
            public string? ConnectedFrom_IP { get; set; }
            public string? ConnectedFrom_UserAgent { get; set; }
            public string? ConnectedTo_Url { get; set; }
            public int? Connector_Id { get; set; }
            public int Feed_Id { get; set; }
            public DateTime LastModified_Date { get; set; }
            public required byte[] Lookup_Hash { get; set; }
            public int Violation_Count { get; set; }
            public int Violation_Id { get; set; }
        }
        #endregion

        #region ProGetLicensingViolations_Extended
        /// <summary>
        /// Violation row with feed and connector names added and without Lookup_Hash.
        /// </summary>
        public class ProGetLicensingViolations_Extended
        {
            public string? ConnectedFrom_IP { get; set; }
            public string? ConnectedFrom_UserAgent { get; set; }
            public string? ConnectedTo_Url { get; set; }
            public int? Connector_Id { get; set; }
            public string? Connector_Name { get; set; }
            public int Feed_Id { get; set; }
            public required string Feed_Name { get; set; }
            public DateTime LastModified_Date { get; set; }
            public int Violation_Count { get; set; }
            public int Violation_Id { get; set; }
        }
        #endregion

        #region ProGetPackages
        /// <summary>
        /// Package row with required group, name and latest version and optional texts.
        /// </summary>
        public class ProGetPackages
        {
            public string? Description_Text { get; set; }
            public int Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public required string Group_Name { get; set; }
            public string? IconUrl_Text { get; set; }
            public required string LatestVersion_Text { get; set; }
            public YNIndicator Listed_Indicator { get; set; }
            public required string Package_Name { get; set; }
            public int ProGetPackage_Id { get; set; }
            public string? ShortDescription_Text { get; set; }
            public string? Title_Text { get; set; }
        }
        #endregion

        #region ProGetPackageVersions
        /// <summary>
        /// Version row with required hash and metadata bytes, flags and size.
        /// </summary>
        public class ProGetPackageVersions
        {
            public YNIndicator Cached_Indicator { get; set; }
            public DateTime? Constructed_Date { get; set; }
            public int Download_Count { get; set; }
            public YNIndicator Listed_Indicator { get; set; }
            public long Package_Size { get; set; }
            public required byte[] PackageHash_Bytes { get; set; }
            public required byte[] PackageMetadata_Bytes { get; set; }
            public int ProGetPackage_Id { get; set; }
            public DateTime Published_Date { get; set; }
            public required string Version_Text { get; set; }
            public YNIndicator Virtual_Indicator { get; set; }
        }
        #endregion

        #region ProjectBuildComments
        /// <summary>
        /// A numbered comment on a build.
        /// </summary>
        public class ProjectBuildComments
        {
            public int Comment_Sequence { get; set; }
            public required string Comment_Text { get; set; }
            public required string CommentedBy_User_Name { get; set; }
            public DateTime CommentedOn_Date { get; set; }
            public int ProjectBuild_Id { get; set; }
        }
        #endregion

        #region ProjectBuildPackages
        /// <summary>
        /// A package version in a build with its analysis result.
        /// </summary>
        public class ProjectBuildPackages
        {
            public DateTime? Analysis_Date { get; set; }
            public string? Detail_Text { get; set; }
            public int PackageVersion_Id { get; set; }
            public int ProjectBuild_Id { get; set; }
            public required string Result_Code { get; set; }
        }
        #endregion

        #region ProjectBuildPackages_Feeds
        /// <summary>
        /// Version text and name id in a build, with an optional feed id.
        /// </summary>
        public class ProjectBuildPackages_Feeds
        {
            public int? Feed_Id { get; set; }
            public required string Package_Version { get; set; }
            public int PackageName_Id { get; set; }
            public int ProjectBuild_Id { get; set; }
        }
        #endregion

        #region ProjectBuildReleases
        /// <summary>
        /// A release number for a project with its status code and an optional pipeline id.
        /// </summary>
        public class ProjectBuildReleases
        {
            public int Project_Id { get; set; }
            public int ProjectBuildRelease_Id { get; set; }
            public int? ProjectPipeline_Id { get; set; }
            public required string Release_Number { get; set; }
            public required string ReleaseStatus_Code { get; set; }
        }
        #endregion

        #region ProjectBuilds
        /// <summary>
        /// Build row without the project name, counts and parsed configuration that
        /// ProjectBuilds_Extended adds.
        /// </summary>
        public class ProjectBuilds
        {
            public required string Build_Number { get; set; }
            public required string BuildStatus_Code { get; set; }
            public DateTime Created_Date { get; set; }
            public DateTime? LastAnalyzed_Date { get; set; }
            public string? LastAnalyzed_Result_Code { get; set; }
            public int Project_Id { get; set; }
            /// <summary>
            /// Raw XML; unlike ProjectBuilds_Extended, nothing here parses it.
            /// </summary>
            public string? ProjectBuild_Configuration { get; set; }
            public int ProjectBuild_Id { get; set; }
            public int? ProjectBuildRelease_Id { get; set; }
            public required string ProjectBuildStage_Name { get; set; }
            public string? Release_Number { get; set; }
            public DateTime Updated_Date { get; set; }
            public int Vulnerability_Count { get; set; }
        }
        #endregion

        #region ProjectBuildSboms
        /// <summary>
        /// An uploaded file for a build with a format code; the bytes are in OribinalSbom_Bytes.
        /// </summary>
        public class ProjectBuildSboms
        {
            public required string Format_Code { get; set; }
            public required byte[] OribinalSbom_Bytes { get; set; }
            public int ProjectBuild_Id { get; set; }
            public int ProjectBuildSbom_Id { get; set; }
            public DateTime Upload_Date { get; set; }
        }
        #endregion

        #region ProjectFeeds
        /// <summary>
        /// Links a project to a feed.
        /// </summary>
        public class ProjectFeeds
        {
            public int Feed_Id { get; set; }
            public int Project_Id { get; set; }
        }
        #endregion

        #region ProjectIssues
        /// <summary>
        /// A numbered issue on a project with optional build and version ids.
        /// </summary>
        public class ProjectIssues
        {
            public DateTime CreatedOn_Date { get; set; }
            public string? Detail_Text { get; set; }
            public int Issue_Sequence { get; set; }
            public int? PackageVersion_Id { get; set; }
            public int Project_Id { get; set; }
            public int? ProjectBuild_Id { get; set; }
            public DateTime? ResolvedOn_Date { get; set; }
        }
        #endregion

        #region ProjectPipelines
        /// <summary>
        /// A named pipeline with a required configuration text.
        /// </summary>
        public class ProjectPipelines
        {
            public required string ProjectPipeline_Configuration { get; set; }
            public int ProjectPipeline_Id { get; set; }
            public required string ProjectPipeline_Name { get; set; }
        }
        #endregion

        #region ProjectPolicies
        /// <summary>
        /// Links a project to a policy.
        /// </summary>
        public class ProjectPolicies
        {
            public int Policy_Id { get; set; }
            public int Project_Id { get; set; }
        }
        #endregion

        #region ProjectReleaseComments
        /// <summary>
        /// Hidden from completion and marked Obsolete; a numbered comment on a release.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("ProjectReleaseComments is uninclused.")]
        public class ProjectReleaseComments
        {
            public int Comment_Sequence { get; set; }
            public required string Comment_Text { get; set; }
            public required string CommentedBy_User_Name { get; set; }
            public DateTime CommentedOn_Date { get; set; }
            public int ProjectRelease_Id { get; set; }
        }
        #endregion

        #region ProjectReleaseIssues23
        /// <summary>
        /// Hidden from completion and marked Obsolete; a release issue with optional license,
        /// vulnerability and version ids.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("ProjectReleaseIssues23 is uninclused.")]
        public class ProjectReleaseIssues23
        {
            public DateTime CreatedOn_Date { get; set; }
            public int Issue_Sequence { get; set; }
            public required string IssueType_Code { get; set; }
            public int? License_Id { get; set; }
            public int? MostRecent_PackageVersion_Id { get; set; }
            public int PackageVersion_Id { get; set; }
            public int ProjectRelease_Id { get; set; }
            public string? ResolvedBy_User_Name { get; set; }
            public DateTime? ResolvedOn_Date { get; set; }
            public int? Vulnerability_Id { get; set; }
        }
        #endregion

        #region ProjectReleasePackages23
        /// <summary>
        /// Hidden from completion and marked Obsolete; links a release to a package version.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("ProjectReleasePackages23 is uninclused.")]
        public class ProjectReleasePackages23
        {
            public int PackageVersion_Id { get; set; }
            public int ProjectRelease_Id { get; set; }
        }
        #endregion

        #region ProjectReleases
        /// <summary>
        /// Hidden from completion and marked Obsolete; a release with its version number and
        /// optional configuration.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("ProjectReleases is uninclused.")]
        public class ProjectReleases
        {
            public YNIndicator Inactive_Indicator { get; set; }
            public DateTime? LastAnalyzed_Date { get; set; }
            public int Project_Id { get; set; }
            public string? ProjectRelease_Configuration { get; set; }
            public int ProjectRelease_Id { get; set; }
            public required string Version_Number { get; set; }
        }
        #endregion

        #region ProjectReleaseSboms
        /// <summary>
        /// Hidden from completion and marked Obsolete; an uploaded file for a release with a format
        /// code.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("ProjectReleaseSboms is uninclused.")]
        public class ProjectReleaseSboms
        {
            public required string Format_Code { get; set; }
            public required byte[] OriginalSbom_Bytes { get; set; }
            public int ProjectRelease_Id { get; set; }
            public int ProjectReleaseSbom_Id { get; set; }
            public DateTime Upload_Date { get; set; }
        }
        #endregion

        #region Projects
        /// <summary>
        /// Project row with optional configuration, description, owner and feed group.
        /// </summary>
        public class Projects
        {
            public int? FeedGroup_Id { get; set; }
            public string? Project_Configuration { get; set; }
            public string? Project_Description { get; set; }
            public int Project_Id { get; set; }
            public required string Project_Name { get; set; }
            public string? Project_Owner { get; set; }
        }
        #endregion

        #region Projects_WithLatestBuild
        /// <summary>
        /// Project columns plus the latest build's details and build counts, all nullable.
        /// </summary>
        public class Projects_WithLatestBuild
        {
            public int? Active_Build_Count { get; set; }
            public int? FeedGroup_Id { get; set; }
            public string? Latest_Build_Number { get; set; }
            public string? Latest_BuildStage_Name { get; set; }
            public DateTime? Latest_LastAnalyzed_Date { get; set; }
            public string? Latest_LastAnalyzed_Result_Code { get; set; }
            public int? Latest_ProjectBuild_Id { get; set; }
            public int? Latest_Total_Issue_Count { get; set; }
            public int? Latest_Unresolved_Issue_Count { get; set; }
            public int? Latest_Vulnerability_Count { get; set; }
            public string? Project_Configuration { get; set; }
            public string? Project_Description { get; set; }
            public int Project_Id { get; set; }
            public required string Project_Name { get; set; }
            public string? Project_Owner { get; set; }
            public int? Total_Build_Count { get; set; }
            public int? Unassessed_Build_Count { get; set; }
        }
        #endregion

        #region PypiPackages
        /// <summary>
        /// Package file row with all four hash byte arrays and metadata bytes required.
        /// </summary>
        public class PypiPackages
        {
            public YNIndicator Cached_Indicator { get; set; }
            public int Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public required string File_Name { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public required byte[] MD5Hash_Bytes { get; set; }
            public required string Package_Name { get; set; }
            public long Package_Size { get; set; }
            public required byte[] PackageMetadata_Bytes { get; set; }
            public DateTime Published_Date { get; set; }
            public required byte[] SHA1Hash_Bytes { get; set; }
            public required byte[] SHA256Hash_Bytes { get; set; }
            public required byte[] SHA512Hash_Bytes { get; set; }
            public string? Summary_Text { get; set; }
            public required string Version_Text { get; set; }
        }
        #endregion

        #region ReplicationClients
        /// <summary>
        /// A replication client with address, flags and optional status, event and log details.
        /// </summary>
        public class ReplicationClients
        {
            public string? Client_Name { get; set; }
            public YNIndicator? Completed_Indicator { get; set; }
            public YNIndicator EdgeNode_Indicator { get; set; }
            public YNIndicator Error_Indicator { get; set; }
            public string? ExecutionLog_Url { get; set; }
            public int Feed_Id { get; set; }
            public string? InstanceCategory_Name { get; set; }
            public string? InstanceSubcategory_Name { get; set; }
            public required string IPAddress_Text { get; set; }
            public DateTime? LastConnection_Date { get; set; }
            public DateTime? LastEvent_Date { get; set; }
            public string? LastEvent_Text { get; set; }
            /// <summary>
            /// Raw XML; nothing in this class parses it.
            /// </summary>
            public string? LastSpokeExecution_XML { get; set; }
            public int ReplicationClient_Id { get; set; }
            public string? Status_Text { get; set; }
            public string? UserAgent_Text { get; set; }
        }
        #endregion

        #region RMetadataPackages
        /// <summary>
        /// Latest versions per package and provider, with the last search date and result.
        /// </summary>
        public class RMetadataPackages
        {
            public DateTime LastSearch_Date { get; set; }
            public required string LastSearchResult_Code { get; set; }
            public string? Latest_Stable_Version { get; set; }
            public required string Latest_Version { get; set; }
            public int PackageName_Id { get; set; }
            public int RMetadataProvider_Id { get; set; }
        }
        #endregion

        #region RMetadataPackageVersions
        /// <summary>
        /// Package info text per version and provider, held as a string.
        /// </summary>
        public class RMetadataPackageVersions
        {
            public required string Package_Version { get; set; }
            public string? PackageInfo_Configuration { get; set; }
            public int PackageName_Id { get; set; }
            public int RMetadataProvider_Id { get; set; }
        }
        #endregion

        #region RMetadataProviders
        /// <summary>
        /// Provider row whose configuration is a required string.
        /// </summary>
        public class RMetadataProviders
        {
            public required string PackageType_Name { get; set; }
            public required string RMetadataProvider_Configuration { get; set; }
            public int RMetadataProvider_Id { get; set; }
            public required string Url_Text { get; set; }
        }
        #endregion

        #region RMetadataProviders_Extended
        /// <summary>
        /// Provider row whose configuration is typed as Persisted&lt;RMetadataProviderConfig&gt;,
        /// with a result count and last search date.
        /// </summary>
        public class RMetadataProviders_Extended
        {
            public DateTime? LastSearch_Date { get; set; }
            public required string PackageType_Name { get; set; }
            public int Result_Count { get; set; }
            public required Persisted<Privobex.ProGet.RMetadata.RMetadataProviderConfig> RMetadataProvider_Configuration { get; set; }
            public int RMetadataProvider_Id { get; set; }
            public required string Url_Text { get; set; }
        }
        #endregion

        #region RoleTasks
        /// <summary>
        /// Links a role to a task.
        /// </summary>
        public class RoleTasks
        {
            public int Role_Id { get; set; }
            public int Task_Id { get; set; }
        }
        #endregion

        #region RoleTasks_Extended
        /// <summary>
        /// Role and task link with their names.
        /// </summary>
        public class RoleTasks_Extended
        {
            public string? Role_Description { get; set; }
            public int Role_Id { get; set; }
            public required string Role_Name { get; set; }
            public int Task_Id { get; set; }
            public required string Task_Name { get; set; }
        }
        #endregion

        #region Roles
        public class Roles
        {
            /// <summary>
            /// Non-nullable flag on each role; nothing in this class reads it.
            /// </summary>
            public YNIndicator FeedScopable_Indicator { get; set; }
            public string? Role_Description { get; set; }
            public int Role_Id { get; set; }
            public required string Role_Name { get; set; }
        }
        #endregion

        #region RpmPackages
        /// <summary>
        /// A package per feed and architecture with an optional latest version id.
        /// </summary>
        public class RpmPackages
        {
            public required string Architecture_Name { get; set; }
            public int Feed_Id { get; set; }
            public int? LatestPackageVersion_Id { get; set; }
            public required string Package_Name { get; set; }
            public int RpmPackage_Id { get; set; }
        }
        #endregion

        #region RpmPackageVersions
        /// <summary>
        /// A package version with file name, metadata and SHA-1 and SHA-256 bytes.
        /// </summary>
        public class RpmPackageVersions
        {
            public int Download_Count { get; set; }
            public string? FullVersion_Text { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public required string Local_FileName_Text { get; set; }
            public required byte[] Metadata_Bytes { get; set; }
            public long Package_Size { get; set; }
            public DateTime Published_Date { get; set; }
            public int RpmPackage_Id { get; set; }
            public int RpmPackageVersion_Id { get; set; }
            public required byte[] SHA1_Bytes { get; set; }
            public required byte[] SHA256_Bytes { get; set; }
            public string? Summary_Text { get; set; }
            public required string UniqueVersion_Text { get; set; }
        }
        #endregion

        #region RpmRepositoryData
        /// <summary>
        /// Generated repository data per feed and type, with sizes, hashes and revision number;
        /// DirtySince_Date is nullable.
        /// </summary>
        public class RpmRepositoryData
        {
            public long Data_Size { get; set; }
            public required string DataType_Name { get; set; }
            public DateTime? DirtySince_Date { get; set; }
            public int Feed_Id { get; set; }
            public DateTime Generated_Date { get; set; }
            public long Open_Data_Size { get; set; }
            public required byte[] Open_SHA256_Bytes { get; set; }
            public int Revision_Number { get; set; }
            public required byte[] SHA256_Bytes { get; set; }
        }
        #endregion

        #region RubyGemFeedPackages
        /// <summary>
        /// Project links per package name in a feed, all URLs optional.
        /// </summary>
        public class RubyGemFeedPackages
        {
            public string? BugTracker_Url { get; set; }
            public string? Documentation_Url { get; set; }
            public int Feed_Id { get; set; }
            public string? Homepage_Url { get; set; }
            public string? MailingList_Url { get; set; }
            public int PackageName_Id { get; set; }
            public string? Project_Url { get; set; }
            public string? SourceCode_Url { get; set; }
            public string? Wiki_Url { get; set; }
        }
        #endregion

        #region RubyGemFeedPackages_Extended
        /// <summary>
        /// Link row with package name and total download count added.
        /// </summary>
        public class RubyGemFeedPackages_Extended
        {
            public string? BugTracker_Url { get; set; }
            public string? Documentation_Url { get; set; }
            public int Feed_Id { get; set; }
            public string? Homepage_Url { get; set; }
            public string? MailingList_Url { get; set; }
            public required string Package_Name { get; set; }
            public string? Package_Name_Lower { get; set; }
            public int PackageName_Id { get; set; }
            public string? Project_Url { get; set; }
            public string? SourceCode_Url { get; set; }
            public long Total_Download_Count { get; set; }
            public string? Wiki_Url { get; set; }
        }
        #endregion

        #region RubyGems
        /// <summary>
        /// A gem row with its name, optional latest version and project links.
        /// </summary>
        public class RubyGems
        {
            public string? BugTracker_Url { get; set; }
            public string? Documentation_Url { get; set; }
            public int Feed_Id { get; set; }
            public int Gem_Id { get; set; }
            public required string Gem_Name { get; set; }
            public string? Homepage_Url { get; set; }
            public string? LatestVersion_Text { get; set; }
            public string? MailingList_Url { get; set; }
            public string? Project_Url { get; set; }
            public string? SourceCode_Url { get; set; }
            public string? Summary_Text { get; set; }
            public string? Wiki_Url { get; set; }
        }
        #endregion

        #region RubyGemVersions
        /// <summary>
        /// A gem version with required hash, metadata bytes and platform text.
        /// </summary>
        public class RubyGemVersions
        {
            public YNIndicator Active_Indicator { get; set; }
            public YNIndicator Cached_Indicator { get; set; }
            public int Download_Count { get; set; }
            public int Gem_Id { get; set; }
            public long Gem_Size { get; set; }
            public required byte[] GemHash_Bytes { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public required byte[] Metadata_Bytes { get; set; }
            public required string Platform_Text { get; set; }
            public DateTime Published_Date { get; set; }
            public required string Version_Text { get; set; }
        }
        #endregion

        #region ScheduledTasks
        /// <summary>
        /// A scheduled task with a required cron expression and optional feed and connector.
        /// </summary>
        public class ScheduledTasks
        {
            public YNIndicator Active_Indicator { get; set; }
            public int? Connector_Id { get; set; }
            public required string CronExpression_Text { get; set; }
            public int? Feed_Id { get; set; }
            public int ScheduledTask_Id { get; set; }
            public required string ScheduledTaskType_Code { get; set; }
        }
        #endregion

        #region ScheduledTasks_Extended
        /// <summary>
        /// Scheduled task row with feed and connector names and the last execution's id, codes and
        /// start date, all nullable.
        /// </summary>
        public class ScheduledTasks_Extended
        {
            public YNIndicator Active_Indicator { get; set; }
            public string? Connector_FeedType_Name { get; set; }
            public int? Connector_Id { get; set; }
            public string? Connector_Name { get; set; }
            public string? Connector_Url { get; set; }
            public required string CronExpression_Text { get; set; }
            public YNIndicator? Feed_Active_Indicator { get; set; }
            public int? Feed_Id { get; set; }
            public string? Feed_Name { get; set; }
            public string? FeedType_Name { get; set; }
            public int? LastExecution_Id { get; set; }
            public string? LastExecution_RunState_Code { get; set; }
            public DateTime? LastExecution_Start_Date { get; set; }
            public string? LastExecution_Status_Code { get; set; }
            public int ScheduledTask_Id { get; set; }
            public required string ScheduledTaskType_Code { get; set; }
        }
        #endregion

        #region ScopedExecutionLogEntries
        /// <summary>
        /// One log entry in an execution scope, with an int level and text held as bytes.
        /// </summary>
        public class ScopedExecutionLogEntries
        {
            public int Execution_Id { get; set; }
            public DateTime LogEntry_Date { get; set; }
            public int LogEntry_Level { get; set; }
            public int LogEntry_Sequence { get; set; }
            public required byte[] LogEntry_Text { get; set; }
            public int Scope_Sequence { get; set; }
        }
        #endregion

        #region ScopedExecutionLogs
        /// <summary>
        /// A log scope with optional parent scope, highest level and end date; the scope name is
        /// held as bytes.
        /// </summary>
        public class ScopedExecutionLogs
        {
            public DateTime? End_Date { get; set; }
            public int Execution_Id { get; set; }
            public int? HighestLogEntry_Level { get; set; }
            public int? Parent_Scope_Sequence { get; set; }
            public required byte[] Scope_Name { get; set; }
            public int Scope_Sequence { get; set; }
            public DateTime Start_Date { get; set; }
        }
        #endregion

        #region Tasks
        /// <summary>
        /// A task with its name and a feed flag.
        /// </summary>
        public class Tasks
        {
            public YNIndicator Feed_Scopeable_Indicator { get; set; }
            public int Task_Id { get; set; }
            public required string Task_Name { get; set; }
        }
        #endregion

        #region TemporaryFiles
        /// <summary>
        /// A stored temporary file whose content bytes may be null.
        /// </summary>
        public class TemporaryFiles
        {
            public byte[]? Content_Bytes { get; set; }
            public required string File_Name { get; set; }
            public required string ModifiedBy_User_Name { get; set; }
            public DateTime ModifiedOn_Date { get; set; }
        }
        #endregion

        #region UniversalFeedPackageVersions
        /// <summary>
        /// Universal-specific columns for a feed version: the virtual flag and optional constructed
        /// date.
        /// </summary>
        public class UniversalFeedPackageVersions
        {
            public DateTime? Constructed_Date { get; set; }
            public int Feed_Id { get; set; }
            public int PackageVersion_Id { get; set; }
            public YNIndicator Virtual_Indicator { get; set; }
        }
        #endregion

        #region UserConfiguration
        /// <summary>
        /// A key and value per user, all three text columns required.
        /// </summary>
        public class UserConfiguration
        {
            public required string Key_Name { get; set; }
            public required string User_Name { get; set; }
            public required string Value_Text { get; set; }
        }
        #endregion

        #region UserDirectories
        /// <summary>
        /// A user directory with its name, enabled flag and required configuration text.
        /// </summary>
        public class UserDirectories
        {
            public YNIndicator Enabled_Indicator { get; set; }
            public required string UserDirectory_Configuration { get; set; }
            public int UserDirectory_Id { get; set; }
            public required string UserDirectory_Name { get; set; }
        }
        #endregion

        #region UserGroups
        /// <summary>
        /// Links a user name to a group name.
        /// </summary>
        public class UserGroups
        {
            public required string Group_Name { get; set; }
            public required string User_Name { get; set; }
        }
        #endregion

        #region Users
        /// <summary>
        /// User row with a required display name; Password_Bytes and Salt_Bytes are both nullable,
        /// so a user row may carry no stored password bytes.
        /// </summary>
        public class Users
        {
            public required string Display_Name { get; set; }
            public string? Email_Address { get; set; }
            public byte[]? Password_Bytes { get; set; }
            public byte[]? Salt_Bytes { get; set; }
            public required string User_Name { get; set; }
        }
        #endregion

        #region Variables
        /// <summary>
        /// A variable with a type code, flags and its value as required bytes; Feed_Id is nullable.
        /// </summary>
        public class Variables
        {
            public YNIndicator EvaluateVariables_Indicator { get; set; }
            public int? Feed_Id { get; set; }
            public YNIndicator Sensitive_Indicator { get; set; }
            public required string ValueType_Code { get; set; }
            public int Variable_Id { get; set; }
            public required string Variable_Name { get; set; }
            public required byte[] Variable_Value { get; set; }
        }
        #endregion

        #region VsixPackages
        /// <summary>
        /// Package row with version numbers, display name, manifest and hash bytes, and optional
        /// paths and tags.
        /// </summary>
        public class VsixPackages
        {
            public string? Author_Text { get; set; }
            public int Build_Number { get; set; }
            public YNIndicator Cached_Indicator { get; set; }
            public string? Description_Text { get; set; }
            public required string DisplayName_Text { get; set; }
            public int Download_Count { get; set; }
            public int Feed_Id { get; set; }
            public string? Icon_Path { get; set; }
            public DateTime? LastDownloaded_Date { get; set; }
            public int Major_Number { get; set; }
            public required byte[] Manifest_Bytes { get; set; }
            public int Minor_Number { get; set; }
            public required string Package_Id { get; set; }
            public long Package_Size { get; set; }
            public required byte[] PackageHash_Bytes { get; set; }
            public string? PreviewImage_Path { get; set; }
            public DateTime Published_Date { get; set; }
            public int Revision_Number { get; set; }
            public string? Tags_Csv { get; set; }
        }
        #endregion

        #region Vulnerabilities
        /// <summary>
        /// Hidden from completion and marked Obsolete; a vulnerability record with optional
        /// package, feed and assessment details.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Vulnerabilities is uninclused.")]
        public class Vulnerabilities
        {
            public string? AssessedBy_User_Name { get; set; }
            public DateTime? Assessment_Date { get; set; }
            public int? AssessmentType_Id { get; set; }
            public string? Blob_Digest { get; set; }
            public required string Description_Text { get; set; }
            public string? External_Id { get; set; }
            public int? Feed_Id { get; set; }
            public string? FeedType_Name { get; set; }
            public string? Package_Name { get; set; }
            public string? Package_Versions { get; set; }
            public decimal? Score { get; set; }
            public required string Title_Text { get; set; }
            public int Vulnerability_Id { get; set; }
            public int? VulnerabilitySource_Id { get; set; }
        }
        #endregion

        #region VulnerabilityComments
        /// <summary>
        /// Hidden from completion and marked Obsolete; a comment on a vulnerability.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("VulnerabilityComments is uninclused.")]
        public class VulnerabilityComments
        {
            public required string Comment_Text { get; set; }
            public required string CommentedBy_User_Name { get; set; }
            public DateTime CommentedOn_Date { get; set; }
            public int Vulnerability_Id { get; set; }
            public int VulnerabilityComment_Id { get; set; }
        }
        #endregion

        #region VulnerabilitySources
        /// <summary>
        /// Hidden from completion and marked Obsolete; a named source with a required configuration
        /// text.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("VulnerabilitySources is uninclused.")]
        public class VulnerabilitySources
        {
            public required string Configuration_Xml { get; set; }
            public int VulnerabilitySource_Id { get; set; }
            public required string VulnerabilitySource_Name { get; set; }
        }
        #endregion

        #region Webhooks
        /// <summary>
        /// Webhook row with required content and header bytes, method, target URL and event type;
        /// Active_Indicator is nullable.
        /// </summary>
        public class Webhooks
        {
            public YNIndicator? Active_Indicator { get; set; }
            public string? Condition_Text { get; set; }
            public required byte[] Content_Bytes { get; set; }
            public required string EventType_Name { get; set; }
            public int? Feed_Id { get; set; }
            public required byte[] Headers_Bytes { get; set; }
            public required string Method_Name { get; set; }
            public required string Target_Url { get; set; }
            public int Webhook_Id { get; set; }
            public string? Webhook_Name { get; set; }
        }
        #endregion

        #region IPgvdAssessmentType
        /// <summary>
        /// The members shared by assessment rows and assessment types, so either can supply colour
        /// and severity.
        /// </summary>
        public interface IPgvdAssessmentType
        {
            /// <summary>
            /// Every member is read-only here; PgvdAssessments_Extended and PgvdAssessmentTypes
            /// satisfy it with their settable properties.
            /// </summary>
            int AssessmentType_Id { get; }
            string AssessmentType_Name { get; }
            /// <summary>
            /// Non-nullable in the interface, so passing it to GetColor never reaches the severity
            /// fallback.
            /// </summary>
            int Color_Value { get; }
            string? Description_Text { get; }
            /// <summary>
            /// Declared non-null here, while PgvdVulnerabilities_Extended, which does not implement
            /// the interface, keeps a nullable Severity_Code.
            /// </summary>
            string Severity_Code { get; }
        }
        #endregion
    }
}

/*
 * Builds one immutable view of a NuGet package version from any of three sources: a local feed
 * database row with its stored manifest, a JSON object from a remote V3 feed, or a record from a
 * remote V2 feed. Each constructor maps its source onto the same set of properties. Licence,
 * deprecation and dependency data are normalised along the way so callers can read every package
 * the same way. Two derived classes add source-specific data: catalog entries add a package size
 * and hash, and search results add a merged list of other versions with download counts. Identity
 * is the package id, compared without regard to case, plus the version.
 */
using System.Text.Json;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.NuGet.V2;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.NuGet.V3
{
    public partial class NuGetPackageV3 : IEquatable<NuGetPackageV3>
    {
        /// <summary>
        /// Set from the local feed or from the connector's feed; when it is null, GetPropertyAsync
        /// cannot look up release notes.
        /// </summary>
        private readonly NuGetFeed? feed;
        /// <summary>
        /// Only the database-row constructor sets this, so PUrl carries a row id only for locally
        /// stored packages.
        /// </summary>
        private readonly int? packageVersionId;

        /// <summary>
        /// Most metadata comes from parsing the stored manifest bytes, while publish, listing,
        /// download, hash and size values come straight from the row.
        /// </summary>
        public NuGetPackageV3(NuGetFeedPackageVersions_Extended data, NuGetFeed feed)
        {
            this.feed = feed;

            this.packageVersionId = data.PackageVersion_Id;
            this.Id = data.Package_Name;
            // The stored date is marked as UTC so later conversions do not treat it as local time.
            this.Published = Privobex.DateTimeExtensions.SetKind(data.Published_Date, DateTimeKind.Utc);
            this.PublishedBy = data.PublishedBy_User_Name;
            this.Listed = data.Listed_Indicator;
            this.Downloads = data.Download_Count;

            PackageDeprecationData? deprecation = null;
            // The row only stores a flag and free text, so a deprecated local package always gets
            // the single reason "Other".
            if (data.IsDeprecated)
            {
                deprecation = new()
                {
                    Reasons = ["Other"],
                    Message = data.DeprecationReason_Text
                };
            }
            this.Deprecation = deprecation;

            var metadata = new NuGetPackageMetadata(data.Manifest_Bytes);

            this.Version = PackageVersion<NuGetVersion>.Parse(metadata.Version);
            this.Authors = metadata.Authors;
            this.Owners = metadata.Owners;
            this.DependencyGroups = metadata.DependencyGroups;
            this.Description = metadata.Description;
            this.Icon = metadata.Icon;
            this.IconUrl = metadata.IconUrl;
            this.Language = metadata.Language;
            this.LicenseUrl = metadata.LicenseUrl;
            this.LicenseType = metadata.LicenseType;
            this.LicenseValue = metadata.License;
            this.MinClientVersion = metadata.MinClientVersion;
            this.ProjectUrl = metadata.ProjectUrl;
            this.RequireLicenseAcceptance = metadata.RequireLicenseAcceptance;
            this.Summary = metadata.Summary;
            this.Tags = metadata.Tags;
            this.Title = metadata.Title;

            // A row flagged as cached came from an upstream source, so it is reported as remote
            // even though it was loaded locally.
            this.Remote = data.Cached_Indicator;

            this.SHA1 = data.Hash_SHA1_Bytes;
            this.SHA512 = data.Hash_SHA512_Bytes;
            this.Size = data.Package_Size;

            this.LocalPackageInfo = data;
        }
        /// <summary>
        /// Reads a V3 JSON object whose "id" and "version" must be present, because GetProperty
        /// throws when either is missing. All other fields are optional, and empty strings become
        /// null. Icon and PublishedBy are never set by this path.
        /// </summary>
        public NuGetPackageV3(JsonElement obj, NuGetConnector connector, string contentUrl, byte[]? sha512Hash = null, string? registrationUrl = null)
        {
            this.feed = connector?.Feed;
            this.Id = obj.GetProperty("id").GetString()!;
            this.Version = PackageVersion<NuGetVersion>.Parse(obj.GetProperty("version").GetString()!);
            this.Published = obj.GetDateTimeOrNull("published");
            // A missing "listed" flag counts as listed, which keeps packages visible when a feed
            // omits the field.
            this.Listed = obj.GetBooleanOrNull("listed") ?? true;
            this.Authors = ReadStringArray(obj.GetPropertyOrDefault("authors"));
            this.Owners = ReadStringArray(obj.GetPropertyOrDefault("owners"));
            this.DependencyGroups = ReadObjectArray(obj.GetPropertyOrDefault("dependencyGroups"), ParseDependencyGroup)!;
            this.Deprecation = ParseDeprecation(obj.GetPropertyOrDefault("deprecation"));
            this.Description = obj.GetStringOrDefault("description").NullIf(string.Empty);
            this.IconUrl = obj.GetStringOrDefault("iconUrl").NullIf(string.Empty);
            this.Language = obj.GetStringOrDefault("language").NullIf(string.Empty);
            var licenseUrl = obj.GetStringOrDefault("licenseUrl").NullIf(string.Empty);
            // Licence URLs that point back to nuget.org package pages are dropped. A null URL also
            // fails this test because null compared with false is false, so LicenseUrl stays null
            // in both cases.
            if (licenseUrl?.StartsWith("https://www.nuget.org/packages/") == false)
                this.LicenseUrl = licenseUrl;
            var licenseExpression = obj.GetStringOrDefault("licenseExpression").NullIf(string.Empty);
            if (!string.IsNullOrEmpty(licenseExpression))
            {
                this.LicenseType = "expression";
                this.LicenseValue = licenseExpression;
            }
            this.MinClientVersion = obj.GetStringOrDefault("minClientVersion").NullIf(string.Empty);
            this.ProjectUrl = obj.GetStringOrDefault("projectUrl").NullIf(string.Empty);
            this.RequireLicenseAcceptance = obj.GetBooleanOrNull("requireLicenseAcceptance") ?? false;
            this.Summary = obj.GetStringOrDefault("summary").NullIf(string.Empty);
            this.Tags = ReadStringArray(obj.GetPropertyOrDefault("tags"));
            this.Title = obj.GetStringOrDefault("title").NullIf(string.Empty);
            this.Downloads = obj.GetInt64OrNull("totalDownloads");
            this.Remote = true;
            this.Connector = connector;
            this.RemoteContentUrl = contentUrl;
            this.SHA512 = sha512Hash;
            this.ExternalRegistrationUrl = registrationUrl;
            // The object's "@id" is kept as the address of its catalog entry.
            this.ExternalCatalogEntryUrl = obj.GetStringOrDefault("@id");
        }
        /// <summary>
        /// Maps a V2 feed record. Dependencies are regrouped by target framework, and tags are
        /// split from a single string.
        /// </summary>
        public NuGetPackageV3(ProGetFeedPackageV2 v2, NuGetConnector connector, string contentUrl)
        {
            this.feed = connector?.Feed;
            this.Id = v2.Id!;
            this.Authors = v2.Authors;
            this.DependencyGroups = ConvertDependencies(v2.Dependencies).ToList();
            this.Description = v2.Description;
            this.IconUrl = v2.IconUrl;
            this.Language = v2.Language;
            // Applies the same nuget.org package-page filter as the JSON constructor.
            if (v2.LicenseUrl?.StartsWith("https://www.nuget.org/packages/") == false)
                this.LicenseUrl = v2.LicenseUrl;
            this.LicenseValue = v2.License?.Value;
            this.Listed = v2.Listed;
            this.ProjectUrl = v2.ProjectUrl;
            this.Published = v2.Published;
            this.RequireLicenseAcceptance = v2.RequireLicenseAcceptance;
            this.Summary = v2.Summary;
            if (!string.IsNullOrWhiteSpace(v2.Tags))
                this.Tags = WhiteSpaceRegex().Split(v2.Tags!);
            this.Title = v2.Title;
            this.Version = v2.Version;
            this.Downloads = v2.DownloadCount;
            this.Remote = true;
            this.Connector = connector;
            this.RemoteContentUrl = contentUrl;
            if (!string.IsNullOrWhiteSpace(v2.PackageHash))
                this.SHA512 = Convert.FromBase64String(v2.PackageHash);
            this.SHA1 = v2.SHA1Hash;
            this.Size = v2.PackageSize;
        }

        public string? Id { get; }
        public IReadOnlyList<string>? Authors { get; }
        public IReadOnlyList<string>? Owners { get; }
        public IReadOnlyList<NuGetPackageDependencyGroup>? DependencyGroups { get; }
        public PackageDeprecationData? Deprecation { get; }
        public string? Description { get; }
        public string? Icon { get; }
        public string? IconUrl { get; }
        public string? Language { get; }
        public string? LicenseUrl { get; }
        public string? LicenseType { get; }
        public string? LicenseValue { get; }
        public bool Listed { get; }
        public string? MinClientVersion { get; }
        public string? ProjectUrl { get; }
        public DateTime? Published { get; }
        public string? PublishedBy { get; }
        public bool RequireLicenseAcceptance { get; }
        public string? Summary { get; }
        public IReadOnlyList<string>? Tags { get; }
        public string? Title { get; }
        public PackageVersion<NuGetVersion>? Version { get; }
        public long? Downloads { get; }
        public bool Remote { get; }
        public byte[]? SHA1 { get; }
        public NuGetConnector? Connector { get; }
        public string? RemoteContentUrl { get; }
        public string? ExternalRegistrationUrl { get; }
        public string? ExternalCatalogEntryUrl { get; }
        public byte[]? SHA512 { get; }
        /// <summary>
        /// The setter is protected so the derived classes can assign Size again after the base
        /// constructor runs.
        /// </summary>
        public long? Size { get; protected set; }

        public PackageLicenseDeclaration GetLicenseDeclaration()
        {
            if (string.Equals(this.LicenseType, "expression", StringComparison.OrdinalIgnoreCase))
                return new PackageLicenseDeclaration.Spdx([this.LicenseValue!]);
            if (string.Equals(this.LicenseType, "file", StringComparison.OrdinalIgnoreCase))
                return new PackageLicenseDeclaration.File(this.LicenseValue!);
            if (!string.IsNullOrEmpty(this.LicenseUrl) && this.LicenseUrl != "https://aka.ms/deprecateLicenseUrl")
                return new PackageLicenseDeclaration.Url(this.LicenseUrl);
            return new PackageLicenseDeclaration.None();
        }
        /// <summary>
        /// Builds a NuGet package identifier from the id and the normalised version string. It
        /// assumes both Id and Version are set.
        /// </summary>
        public PackageVersionId? PUrl => new(new PackageNameId(FeedType.NuGet, this.Id!), this.Version!.ToNormalizedUniqueString(), null, this.packageVersionId);
        public IFeedPackageVersionTable? LocalPackageInfo { get; }

        /// <summary>
        /// Ids match without regard to case, so "Newtonsoft.Json" and "newtonsoft.json" at the same
        /// version are equal.
        /// </summary>
        public bool Equals(NuGetPackageV3? other) => string.Equals(this.Id, other?.Id, StringComparison.OrdinalIgnoreCase) && this.Version == other.Version;
        public override bool Equals(object? obj) => this.Equals(obj as NuGetPackageV3);
        /// <summary>
        /// Only the id is hashed, with the same case-insensitive comparer as Equals, so equal
        /// objects always share a hash and all versions of one package land in the same bucket.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Id!);
        public override string ToString() => $"{this.Id} {this.Version}";

        /// <summary>
        /// Accepts the loose shapes V3 feeds use. A missing or null value gives an empty array, an
        /// array gives one string per element, and any single scalar is wrapped. For example,
        /// "tags": "a b" becomes the one-element array ["a b"], not two tags.
        /// </summary>
        protected static string[] ReadStringArray(JsonElement token) => token.ValueKind switch
        {
            JsonValueKind.Undefined or JsonValueKind.Null => [],
            JsonValueKind.Array => CreateStringArray(token),
            _ => [token.ToString()]
        };
        /// <summary>
        /// A single object is treated as a one-element array. Any non-object, non-array value is
        /// ignored and gives an empty array.
        /// </summary>
        protected static T[]? ReadObjectArray<T>(JsonElement token, Func<JsonElement, T> parseObject) => token.ValueKind switch
        {
            JsonValueKind.Undefined or JsonValueKind.Null => [],
            JsonValueKind.Array => CreateArray(token, parseObject),
            JsonValueKind.Object => [parseObject(token)],
            _ => []
        };
        private static string[] CreateStringArray(JsonElement token)
        {
            var values = new string[token.GetArrayLength()];
            for (int i = 0; i < values.Length; i++)
                values[i] = token[i].ToString() ?? string.Empty;
            return values;
        }
        private static T[] CreateArray<T>(JsonElement token, Func<JsonElement, T> parseObject)
        {
            var values = new T[token.GetArrayLength()];
            for (int i = 0; i < values.Length; i++)
                values[i] = parseObject(token[i]);
            return values;
        }
        /// <summary>
        /// Release notes are not held in this object, so they are fetched from the feed on demand;
        /// without a feed the lookup falls through to the switch and returns null. Other names are
        /// matched without regard to case, and unknown names also give null.
        /// </summary>
        public async Task<object?> GetPropertyAsync(string name)
        {
            if (string.Equals(name, "ReleaseNotes", StringComparison.OrdinalIgnoreCase) && this.feed != null)
            {
                var extended = (await this.feed.GetExtendedPackageInfoAsync(this.Id!, this.Version!).ConfigureAwait(false));
                return extended?.ReleaseNotes;
            }
            return name?.ToLowerInvariant() switch
            {
                "id" => this.Id,
                "authors" => string.Join(", ", this.Authors!),
                "owners" => string.Join(", ", this.Owners ?? Array.Empty<string>()),
                "description" => this.Description!,
                "icon" => this.Icon!,
                "iconurl" => this.IconUrl!,
                "language" => this.Language!,
                "licenseurl" => this.LicenseUrl!,
                "licensetype" => this.LicenseType!,
                "licensevalue" => this.LicenseValue!,
                "listed" => this.Listed,
                "minclientversion" => this.MinClientVersion!,
                "projecturl" => this.ProjectUrl!,
                "published" => this.Published!,
                "requirelicenseacceptance" => this.RequireLicenseAcceptance,
                "summary" => this.Summary!,
                "tags" => string.Join(" ", this.Tags ?? Array.Empty<string>()),
                "title" => this.Title!,
                "version" => this.Version!.ToString(),
                "downloads" => this.Downloads!,
                "remote" => this.Remote,
                _ => null
            };
        }

        /// <summary>
        /// JSON null entries in a dependency group array produce null instead of throwing.
        /// </summary>
        private static NuGetPackageDependencyGroup? ParseDependencyGroup(JsonElement groupObj)
        {
            if (groupObj.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                return null;

            string? tfEmptyNull = null;
            if (groupObj.TryGetProperty("targetFramework", out var targetFramework))
                tfEmptyNull = targetFramework.ToString().NullIf(string.Empty);
            return new(
                tfEmptyNull!,
                ReadObjectArray(groupObj.GetPropertyOrDefault("dependencies"), ParseDependency)?.Where(d => d is not null).ToArray()
            );
        }
        /// <summary>
        /// Returns null for anything that is not an object or has a blank id. A missing or empty
        /// "range" is passed on as null to the version range.
        /// </summary>
        private static NuGetPackageDependencyV3? ParseDependency(JsonElement dependencyObj)
        {
            if (dependencyObj.ValueKind != JsonValueKind.Object)
                return null;

            var id = dependencyObj.GetStringOrDefault("id");
            if (string.IsNullOrWhiteSpace(id))
                return null;

            var range = dependencyObj.GetStringOrDefault("range").NullIf(string.Empty);
            string? reg = dependencyObj.GetStringOrDefault("registration").NullIf(string.Empty);
            return new NuGetPackageDependencyV3(id, new NuGetDependencyVersionRange(range), reg);
        }
        /// <summary>
        /// Returns null unless at least one reason is given, so a deprecation object holding only a
        /// message is ignored.
        /// </summary>
        private static PackageDeprecationData? ParseDeprecation(JsonElement obj)
        {
            if (obj.ValueKind != JsonValueKind.Object)
                return null;

            var reasons = ReadStringArray(obj.GetPropertyOrDefault("reasons"));
            var msg = obj.GetStringOrDefault("message").NullIf(string.Empty);
            // The alternate package uses the same shape as a dependency, so ParseDependency
            // supplies both its id and its version range.
            var alt = ParseDependency(obj.GetPropertyOrDefault("alternatePackage"));
            if (reasons.Length == 0)
                return null;

            return new()
            {
                Reasons = reasons,
                Message = msg,
                AlternateName = alt?.Id,
                AlternateVersions = alt?.Range?.ToString("N")
            };
        }

        /// <summary>
        /// V2 records list dependencies flat, each with its own framework. They are grouped here,
        /// with a null framework merged into the empty-string group. The grouping ignores case, so
        /// "net45" and "NET45" form one group keyed by whichever spelling appears first. Groups
        /// come out in order of first appearance.
        /// </summary>
        private static IEnumerable<NuGetPackageDependencyGroup> ConvertDependencies(IEnumerable<NuGetPackageDependency> v2Dependencies)
        {
            var depsByTargetFramework = v2Dependencies.GroupBy(d => d.TargetFramework ?? string.Empty, StringComparer.OrdinalIgnoreCase);
            foreach (var group in depsByTargetFramework)
            {
                var deps = new List<NuGetPackageDependencyV3>();
                foreach (var d in group)
                {
                    // V2 dependencies carry no registration URL, so null is passed.
                    deps.Add(new NuGetPackageDependencyV3(d.PackageId!, d.VersionRange!, null));
                }
                yield return new NuGetPackageDependencyGroup(group.Key, deps);
            }
        }

        /// <summary>
        /// Compiled at build time by the regex source generator; it matches any run of whitespace
        /// and is used to split V2 tag strings.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("\\s+")]
        private static partial System.Text.RegularExpressions.Regex WhiteSpaceRegex();
    }
    /// <summary>
    /// A catalog entry always exposes a non-null Size, read from the row, the "packageSize" JSON
    /// field or the V2 record.
    /// </summary>
    public sealed class NuGetPackageV3CatalogEntry : NuGetPackageV3
    {
        public NuGetPackageV3CatalogEntry(NuGetFeedPackageVersions_Extended data, NuGetFeed feed) : base(data, feed)
        {
            base.Size = data.Package_Size;
        }
        /// <summary>
        /// The hash is read before the base constructor runs and passed in as its SHA-512 argument.
        /// </summary>
        public NuGetPackageV3CatalogEntry(JsonElement obj, NuGetConnector connector, string contentUrl) : base(obj, connector, contentUrl, ReadHash(obj))
        {
            // Unlike the base class, a catalog entry requires "packageSize"; GetProperty throws
            // when it is missing.
            base.Size = obj.GetProperty("packageSize").GetInt64();
        }
        public NuGetPackageV3CatalogEntry(ProGetFeedPackageV2 v2, NuGetConnector connector, string contentUrl) : base(v2, connector, contentUrl)
        {
            base.Size = v2.PackageSize;
        }

        /// <summary>
        /// Hides the nullable base property, turning a missing size into 0.
        /// </summary>
        public new long Size => base.Size.GetValueOrDefault();

        private static byte[]? ReadHash(JsonElement obj)
        {
            // Returns null instead of throwing when "packageHash" is missing, is not a string, or
            // is not valid Base64.
            if (obj.TryGetProperty("packageHash", out var hashObj) && hashObj.ValueKind == JsonValueKind.String && hashObj.TryGetBytesFromBase64(out var hashBytes))
                return hashBytes;
            return null;
        }
    }
    /// <summary>
    /// Adds the list of versions that a search result reports for a package.
    /// </summary>
    public sealed class NuGetPackageV3SearchResult : NuGetPackageV3, IEquatable<NuGetPackageV3SearchResult>
    {
        public NuGetPackageV3SearchResult(NuGetFeedPackageVersions_Extended data, IReadOnlyList<NuGetOtherVersion> versions, NuGetFeed feed)
            : base(data, feed)
        {
            this.Versions = versions;
        }
        public NuGetPackageV3SearchResult(JsonElement obj, NuGetConnector connector, string contentUrl) : base(obj, connector, contentUrl)
        {
            this.Versions = ReadObjectArray(obj.GetPropertyOrDefault("versions"), ParseOtherVersion)!;
        }
        public NuGetPackageV3SearchResult(ProGetFeedPackageV2 v2, NuGetConnector connector, string contentUrl) : base(v2, connector, contentUrl)
        {
            // A V2 record describes a single version, so the list holds just that version with its
            // own download count.
            this.Versions = [new NuGetOtherVersion(v2.Version, v2.VersionDownloadCount)];
        }

        public IReadOnlyList<NuGetOtherVersion> Versions { get; private set; }

        /// <summary>
        /// Non-object entries give null. A missing "version" throws, while missing "downloads"
        /// counts as 0.
        /// </summary>
        private static NuGetOtherVersion? ParseOtherVersion(JsonElement obj)
        {
            if (obj.ValueKind != JsonValueKind.Object)
                return null;

            var versionStr = obj.GetProperty("version").GetString()!;
            var downloads = obj.GetInt64OrNull("downloads");
            return new NuGetOtherVersion(PackageVersion<NuGetVersion>.Parse(versionStr), downloads ?? 0);
        }

        /// <summary>
        /// Delegates to the base id-and-version comparison. Equals(object) only matches other
        /// search results, because the cast yields null for a plain NuGetPackageV3.
        /// </summary>
        public bool Equals(NuGetPackageV3SearchResult? other) => base.Equals(other);
        public override bool Equals(object? obj) => this.Equals(obj as NuGetPackageV3SearchResult);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Merges more versions into the list, summing downloads for equal versions and sorting
        /// newest first. For example, existing [2.0 (5), 1.0 (10)] merged with [1.0 (3), 3.0 (1)]
        /// gives [3.0 (1), 2.0 (5), 1.0 (13)].
        /// </summary>
        internal void MungeVersions(IEnumerable<NuGetOtherVersion> otherVersions)
        {
            List<NuGetOtherVersion> versions = new List<NuGetOtherVersion>();
            versions.AddRange(from v in this.Versions.Concat(otherVersions)
                              group v.Downloads by v.Version into grp
                              select new NuGetOtherVersion(grp.Key, grp.Sum()) into v1
                              orderby v1.Version descending
                              select v1);
            // The property is replaced with a new array instead of changing the old list in place,
            // so references taken before the merge do not change.
            this.Versions = [.. versions];
        }
    }
}

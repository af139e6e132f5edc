/*
 * Serves an HTTP API under /api/packages that reads the first path segment as a feed name and the
 * second as an operation, then dispatches to the matching branch in ProcessRequestAsync. Each
 * branch checks the API key's permission for that feed and the allowed HTTP methods before doing
 * any work. Read operations stream JSON through Utf8JsonWriter using the static helpers below,
 * which share the cached property names in Properties. Operations that act on one package version
 * build its identifier through GetPUrl, and write operations delegate to the feed or the database.
 */
using System.Buffers;
using System.Collections.Specialized;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Bom;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Packages;

/// <summary>
/// Generalized API that can provide and modify package info for any feed type/feed.
/// </summary>
[CanonicalRegexUrl]
internal sealed partial class CommonPackagesApiHandler : ProGetApiKeySecuredHandler, IPageFreeRegexHandler, IHttpAsyncHandler
{
    public static readonly Limiter DeleteLimiter = new(10);//this keeps the free edition "somewhat" limited as to not negate the value of a support contract

    private const string RootUrl = "/api/packages";

    /// <summary>
    /// The regex match is not used; a fresh handler is built for every matching request, so the
    /// class keeps no per-request state between calls.
    /// </summary>
    static IHttpAsyncHandler IPageFreeRegexHandler.Create(Match match) => new CommonPackagesApiHandler();

    /// <summary>
    /// Matching is case-insensitive, but ProcessRequestAsync only uses RootUrl's length to strip
    /// the prefix, so a path such as /API/Packages/x is still sliced correctly.
    /// </summary>
    [GeneratedRegex(@"^/api/packages(/.*)?", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    public static partial Regex UrlRegex();

    protected override async Task ProcessRequestAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        // For /api/packages/myfeed/latest the slice gives "/myfeed/latest", trimming gives
        // "myfeed/latest", and splitting gives ["myfeed", "latest"].
        var relativeUrl = context.Request.Url.AbsolutePath[RootUrl.Length..].TrimStart('/');
        var parts = relativeUrl.Split('/');

        if (parts.Length == 0)
            throw new HttpException(400, "Invalid API endpoint.");

        // A feed that exists but is not an IPackageFeed gets the same 404 as a missing one, and
        // the feed is disposed when the request ends.
        using var feed = (Feed.GetFeedOrNull(parts[0]) as IPackageFeed) ?? throw new HttpException(404, $"Feed {parts[0]} not found.");

        static void ThrowIfFalse(bool hasPermission)
        {
            if (!hasPermission)
                throw new HttpException(403, "The specified API key does not have the proper permissions to perform this action.");
        }

        // The view check runs before the queryable-feed check, so a key without view rights gets
        // 403 and does not learn whether the feed supports this API.
        ThrowIfFalse(apiContext.CanViewFeed(feed.FeedId));

        if (feed is not IPackageQueryableFeed queryFeed)
            throw new HttpException(400, $"Feed {feed.FeedName} does not support the packages API.");

        // With only the feed segment, the response is a single object describing the feed rather
        // than an operation result.
        if (parts.Length == 1)
        {
            StandardApiHandler.EnsureMethod(context, "GET", "HEAD");

            context.Response.ContentType = "application/json";

            // Disposing the writer at the end of the scope flushes the buffered JSON to the
            // response stream; returning early without that disposal would send nothing.
            await using var writer = new Utf8JsonWriter(output, default);

            WriteFeedProperties(writer, feed, queryFeed);
            return;
        }


        var method = parts[1];

        if (method == "latest")
        {
            StandardApiHandler.EnsureMethod(context, "GET", "HEAD");

            context.Response.ContentType = "application/json";

            // Empty query values become null, so "?group=" is passed on the same way as an omitted
            // group.
            var group = context.Request.QueryString["group"].NullIf(string.Empty);
            var name = context.Request.QueryString["name"].NullIf(string.Empty);
            // A missing or unparsable stableOnly leaves the flag false, so all versions are
            // included unless the caller sends "true".
            bool.TryParse(context.Request.QueryString["stableOnly"], out var stableOnly);

            await using var writer = new Utf8JsonWriter(output, default);

            writer.WriteStartArray();

            // Each result yields one object that holds the latest package's properties plus a
            // "versions" array of version strings.
            await foreach (var package in queryFeed.GetLatestPackagesAsync(group, name, stableOnly, context.CancellationToken))
            {
                writer.WriteStartObject();
                WritePackageProperties(writer, package.Package);
                writer.WritePropertyName(Properties.Versions);

                writer.WriteStartArray();
                foreach (var v in package.Versions)
                    writer.WriteStringValue(v);
                writer.WriteEndArray();

                writer.WriteEndObject();
            }

            writer.WriteEndArray();

            return;
        }

        if (method == "versions")
        {
            StandardApiHandler.EnsureMethod(context, "GET", "HEAD");

            context.Response.ContentType = "application/json";

            var group = context.Request.QueryString["group"].NullIf(string.Empty);
            var name = context.Request.QueryString["name"].NullIf(string.Empty);
            var version = context.Request.QueryString["version"].NullIf(string.Empty);

            await using var writer = new Utf8JsonWriter(output, default);

            writer.WriteStartArray();

            // Unlike latest, every matching package version becomes its own flat object with no
            // nested versions array.
            await foreach (var package in queryFeed.GetPackageVersionsAsync(group, name, version, context.CancellationToken))
            {
                writer.WriteStartObject();
                WritePackageProperties(writer, package);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();

            return;
        }

        if (method == "metadata")
        {
            StandardApiHandler.EnsureMethod(context, "GET", "HEAD");

            context.Response.ContentType = "application/json";

            var group = context.Request.QueryString["group"].NullIf(string.Empty);
            // Name and version are required here because metadata describes one exact version,
            // while group stays optional.
            var name = context.Request.QueryString["name"];
            if (string.IsNullOrEmpty(name))
                throw new HttpException(400, "Missing required query argument: name");
            var version = context.Request.QueryString["version"];
            if (string.IsNullOrEmpty(version))
                throw new HttpException(400, "Missing required query argument: version");

            // One name and version can return several entries, one per artifact; the writer uses
            // this to pick the single or multi-artifact layout.
            var metadataList = await feed.GetPackagesAsync(new PackageNameId(feed.FeedType, name, group), version, true).ToListAsync();
            if (metadataList.Count == 0)
                throw new HttpException(404, "Package not found.");

            await using var writer = new Utf8JsonWriter(output, default);

            await WritePackageMetadataAsync(writer, metadataList, feed, context.CancellationToken);

            return;
        }

        if (method == "download")
        {
            // The download permission is checked before the HTTP method, so a key without that
            // right gets 403 even when the method is also wrong.
            ThrowIfFalse(apiContext.CanDownloadPackage(feed.FeedId));

            StandardApiHandler.EnsureMethod(context, "GET", "HEAD");

            var purl = GetPUrl(queryFeed, context.Request.QueryString);

            using var package = await queryFeed.OpenPackageAsync(purl, context.CancellationToken) ?? throw new HttpException(404, $"Package {purl} not found.");

            // The length and content type come from the opened package before any bytes are
            // copied, because headers must be set before the body starts.
            context.Response.AppendHeader("Content-Length", package.Length.ToString());
            context.Response.ContentType = package.ContentType.CoalesceString("application/octet-stream");

            if (!string.IsNullOrEmpty(package.FileName))
                context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"{package.FileName}\"");

            await package.Stream.CopyToAsync(output, context.CancellationToken);

            return;
        }
        
        if (method == "upload")
        {
            ThrowIfFalse(apiContext.CanAddPackage(feed.FeedId));

            PackageInstallMetadata? installMetadata = null;
            // Every segment after "upload" is unescaped and rejoined, so
            // /upload/com/example/lib/1.0/lib-1.0.jar gives "com/example/lib/1.0/lib-1.0.jar";
            // with no segments the path is null and no install metadata comes from it.
            var artifactPath = string.Join('/', parts.Skip(2).Select(Uri.UnescapeDataString)).NullIf(string.Empty);
            if (artifactPath is not null)
            {
                // For Maven feeds the path must resolve to a package identifier or the upload is
                // rejected with 400; other feed types keep the path only as the file name.
                if (feed.FeedType == FeedType.Maven2)
                {
                    ParsedMavenPath mavenPath = new(artifactPath);
                    if (mavenPath.TryGetPUrl(out var pUrl))
                        installMetadata = new() { PUrl = pUrl };
                    else
                        throw new HttpException(400, "An invalid artifactPath was specified");
                }
                else
                {
                    installMetadata = new() { FileName = artifactPath };
                }
            }

            //optional debian metadata from request
            var distribution = context.Request["distribution"].NullIf(string.Empty);
            var component = context.Request["component"].NullIf(string.Empty);
            // Giving either value is enough to create install metadata; the with expression keeps
            // any PUrl or FileName already set and leaves the missing Debian field null.
            if (distribution is not null || component is not null)
                installMetadata = (installMetadata ?? new()) with { DebianComponent = component, DebianDistribution = distribution };

            // The method is checked only after path and Debian metadata are parsed, but still
            // before the request body is read.
            StandardApiHandler.EnsureMethod(context, "PUT", "POST");

            // A key that cannot overwrite gets CreateOnly, which makes an existing version raise
            // PackageAlreadyExistsException; that is turned into the 403 below.
            var options = InstallPackageOptions.Default;
            if (!apiContext.CanOverwritePackage(feed.FeedId))
                options |= InstallPackageOptions.CreateOnly;

            try
            {
                // The body is read bufferless, so the package is streamed to the feed rather than
                // loaded into memory first.
                await queryFeed.AddPackageAsync(context.Request.GetBufferlessInputStream(), options, installMetadata, context.CancellationToken);
            }
            catch (PackageAlreadyExistsException ex)
            {
                throw new HttpException(403, $"The package {ex.PackageId} {ex.PackageVersion} already exists and the specified API key does not have overwrite permission.");
            }
            catch (Exception ex) when (ex is InvalidPackageException or InvalidDataException)
            {
                throw new HttpException(400, "Invalid package: " + ex.Message, ex);
            }

            return;
        }

        if (method == "delete")
        {
            ThrowIfFalse(apiContext.CanDeletePackage(feed.FeedId));

            StandardApiHandler.EnsureMethod(context, "POST", "DELETE");

            // The limiter is consulted only for the free or invalid license state, and it runs
            // before the package identifier is parsed.
            if (LicensingInformation.IsFreeEditionOrInvalid)
                DeleteLimiter.Check();

            var pUrl = GetPUrl(queryFeed, context.Request.QueryString);

            await queryFeed.DeletePackageAsync(pUrl, context.CancellationToken);

            return;
        }

        if (method == "status")
        {
            ThrowIfFalse(apiContext.CanUnlistPackage(feed.FeedId));

            StandardApiHandler.EnsureMethod(context, "POST", "PUT");

            var pUrl = GetPUrl(queryFeed, context.Request.QueryString);

            // A JSON body of null deserializes to null and is rejected with 400; malformed JSON
            // throws from the deserializer itself.
            var status = JsonSerializer.Deserialize(context.Request.InputStream, PackagesApiJsonContext.Default.PackageStatus) ?? throw new HttpException(400, "Expected PackageStatus object.");

            // The lookup and the update run inside one transaction that is committed only after
            // both succeed.
            using var db = new DB.Context();
            db.BeginTransaction();

            // The second argument is passed as null and the qualifier is cast to string, so the
            // lookup matches the exact qualifier from the parsed identifier.
            var packageVersion = await db.FeedPackageVersions_GetPackageVersionAsync(feed.FeedId, null, pUrl.Name.Type, pUrl.Name.Group, pUrl.Name.Name, pUrl.Version, (string?)pUrl.Qualifier) ?? throw new HttpException(400, $"{pUrl} not found in {feed.FeedName} feed.");

            // Each nullable field in the status body is passed as null when it is absent, so only
            // the fields the caller sent are meant to change.
            await db.FeedPackageVersions_CreateOrUpdatePackageVersionAsync(
                feedId: feed.FeedId,
                packageVersionId: packageVersion.PackageVersion_Id,
                listed: status.Listed.HasValue ? (YNIndicator?)status.Listed.Value : null,
                allow: status.Allow.HasValue ? (YNIndicator?)status.Allow.Value : null,
                Deprecated: status.Deprecated.HasValue ? (YNIndicator?)status.Deprecated.Value : null,
                DeprecationReason: status.DeprecationReason,
                force_Indicator: (!status.Allow.HasValue && status.AllowSpecified) ? YNIndicator.Yes : YNIndicator.No //we want to force an update of allow back to null if it's explicitly specified as null
                );

            await db.CommitTransactionAsync();

            return;
        }
        
        if (method == "audit")
        {
            // No audit-specific permission is checked here; only the feed view check made earlier
            // applies.
            StandardApiHandler.EnsureMethod(context, "POST");

            // The limit check runs before the package is looked up or analyzed, so a refused
            // request does no analysis work.
            ScaApiHandler.ValidateLimit();

            var pUrl = GetPUrl(queryFeed, context.Request.QueryString);

            var package = await feed.GetPackageAsync(pUrl, true) ?? throw new HttpException(404, $"{pUrl} not found in {feed.FeedName} feed.");

            var report = await PackageAnalyzer.AnalyzePackageAsync(feed, package, context.CancellationToken);

            context.Response.ContentType = "application/json";

            await using var writer = new Utf8JsonWriter(output, default);

            writer.WriteStartObject();

            // A null report still produces a valid object, containing only a statusText that says
            // the package was not analyzed.
            if (report is not null)
            {
                writer.WriteString("resultCode", report.ResultCode);
                writer.WriteString("analysisDate", report.AnalysisDate);
                if (report.ResultDetails is not null)
                    writer.WriteString("detail", report.ResultDetails);

                writer.WriteString("statusText", PackageAnalysisResults.GetName(report.ResultCode));
            }
            else
            {
                writer.WriteString("statusText", "Package has not been analyzed.");
            }

            writer.WriteEndObject();

            return;
        }

        throw new HttpException(404, "Invalid API endpoint.");
    }

    /// <summary>
    /// Builds the canonical identifier of one package version from either a "purl" query value or
    /// separate group, name, version and qualifier values.
    /// </summary>
    private static PackageVersionId GetPUrl(IPackageQueryableFeed queryFeed, NameValueCollection queryString)
    {
        PUrl pUrl;

        var purlString = queryString["purl"];
        // A non-empty purl takes precedence and the separate arguments are then ignored, even if
        // they are present.
        if (!string.IsNullOrEmpty(purlString))
        {
            if (!PUrl.TryParse(purlString, out pUrl))
                throw new HttpException(400, "Invalid purl specified.");
        }
        else
        {
            var group = queryString["group"].NullIf(string.Empty);
            // Name is checked before version, so a request missing both reports the missing name.
            var name = queryString["name"].NullIf(string.Empty)
                ?? throw new HttpException(400, "Missing \"name\" or \"purl\" argument.");
            var version = queryString["version"].NullIf(string.Empty)
                ?? throw new HttpException(400, "Missing \"version\" or \"purl\" argument.");
            var qualifier = queryString["qualifier"].NullIf(string.Empty);

            // The package type comes from the feed, so ?name=foo&version=1.0 is resolved against
            // this feed's own package type.
            pUrl = new PUrl(FeedTypes.ToPUrlPackageType(queryFeed.FeedType), name, version, group, qualifier);
        }

        // The feed canonicalizes the identifier, so different spellings of the same package
        // resolve to one version id.
        return queryFeed.GetCanonicalPackageVersionId((PackageVersionId)pUrl);
    }
    /// <summary>
    /// Writes the properties of one package version into an object the caller has already opened;
    /// optional fields are left out instead of written as null.
    /// </summary>
    private static void WritePackageProperties(Utf8JsonWriter writer, IFeedQueryPackage package)
    {
        var pUrl = package.PUrl;

        writer.WriteString(Properties.Purl, pUrl.ToString());

        if (pUrl.Name.Group is not null)
            writer.WriteString(Properties.Group, pUrl.Name.Group);
        writer.WriteString(Properties.Name, pUrl.Name.Name);
        writer.WriteString(Properties.Version, pUrl.Version);
        if (!pUrl.Qualifier.IsEmpty)
            writer.WriteString(Properties.Qualifier, (string)pUrl.Qualifier);

        writer.WriteNumber(Properties.TotalDownloads, package.TotalDownloads);
        writer.WriteNumber(Properties.Downloads, package.Downloads);

        writer.WriteString(Properties.Published, package.Published);
        if (!string.IsNullOrWhiteSpace(package.PublishedBy))
            writer.WriteString(Properties.PublishedBy, package.PublishedBy);

        writer.WriteNumber(Properties.Size, package.Size);
        // Listed is written only when it is false, so clients must treat a missing "listed" as
        // listed.
        if (!package.Listed)
            writer.WriteBoolean(Properties.Listed, package.Listed);

        if (package.MD5 is not null)
            WriteHex(writer, Properties.MD5, package.MD5);

        if (package.SHA1 is not null)
            WriteHex(writer, Properties.SHA1, package.SHA1);

        if (package.SHA256 is not null)
            WriteHex(writer, Properties.SHA256, package.SHA256);

        if (package.SHA512 is not null)
            WriteHex(writer, Properties.SHA512, package.SHA512);

        // allowDownload appears only when an explicit value is set; a missing value means no
        // override is recorded.
        if (package.Allow.HasValue)
            writer.WriteBoolean(Properties.AllowDownload, package.Allow.GetValueOrDefault());

        // The deprecated flag and its reason are written only for deprecated packages.
        if (package.Deprecated)
        {
            writer.WriteBoolean(Properties.Deprecated, true);
            if (package.DeprecationReason is not null)
                writer.WriteString(Properties.DeprecationReason, package.DeprecationReason);
        }
    }
    /// <summary>
    /// Writes a nested "status" object for a package that has local package info, and writes
    /// nothing at all when that info is null.
    /// </summary>
    internal static void WritePackageStatus(Utf8JsonWriter writer, IPackageMetadata metadata)
    {
        var pkg = metadata.LocalPackageInfo;
        if (pkg is null)
        {
            return;
        }

        writer.WriteStartObject("status");
        // A null deprecated indicator is converted from its default value, so the status object
        // always contains a deprecated field.
        writer.WriteBoolean(Properties.Deprecated, (bool)pkg.Deprecated_Indicator.GetValueOrDefault());
        writer.WriteBoolean(Properties.Listed, (bool)(pkg.Listed_Indicator));
        // allowDownload is left out when no allow indicator is stored, matching the optional
        // handling in WritePackageProperties.
        if (pkg.Allow_Indicator != null)
        {
            writer.WriteBoolean(Properties.AllowDownload, (bool)pkg.Allow_Indicator.GetValueOrDefault());
        }

        writer.WriteEndObject();
    }
    /// <summary>
    /// Writes the whole metadata response for one version, using the single-artifact layout when
    /// there is one entry and an "artifacts" array otherwise. Analysis reports and licenses are
    /// collected from every artifact, while vulnerabilities are looked up only for the chosen
    /// top-level package.
    /// </summary>
    private static async Task WritePackageMetadataAsync(Utf8JsonWriter writer, List<IPackageMetadata> metadata, IPackageFeed feed, CancellationToken cancellationToken)
    {
        // The earliest-published entry supplies the top-level name, version and publish data; the
        // caller has already ensured that the list is not empty.
        var package = metadata.MinBy(p => p.Published);

        writer.WriteStartObject();

        writer.WriteString(Properties.Name, package!.Name);
        writer.WriteString(Properties.Version, package.Version.OriginalString);

        if (package.Published != null)
            writer.WriteString(Properties.Published, package.Published.GetValueOrDefault());
        if (package.PublishedBy != null)
            writer.WriteString(Properties.PublishedBy, package.PublishedBy);

        // The set merges licenses that several artifacts share, so each license definition is
        // listed once.
        var licenses = new HashSet<LicenseMan.LicenseDefinition>();
        var analReports = new List<PackageAnalysisReport>();

        if (metadata.Count == 1)
        {
            if (package.Size != null)
                writer.WriteNumber(Properties.Size, package.Size.GetValueOrDefault());
            if (package.Downloads != null)
                writer.WriteNumber(Properties.Downloads, package.Downloads.GetValueOrDefault());

            writer.WriteString("state", package.PackageState.ToString());

            WritePackageStatus(writer, package);

            // The report may be null for an unanalyzed package; nulls are filtered out before the
            // compliance report is chosen.
            analReports.Add(await PackageAnalyzer.AnalyzePackageAsync(feed, package, cancellationToken));

            var foundLicenses = await LicenseMan.FindLicensesAsync(package, feed.GetFileWithinPackageAsync, cancellationToken).ToListAsync(cancellationToken);
            licenses.UnionWith(foundLicenses.Select(p => p.Definition));
        }
        else
        {
            // In the multi-artifact layout the top-level state is taken from the chosen package,
            // and each artifact also writes its own state.
            writer.WriteString("state", package.PackageState.ToString());

            writer.WriteStartArray("artifacts");
            foreach (var p in metadata)
            {
                writer.WriteStartObject();

                writer.WriteString("qualifier", p.PUrl.Qualifier.ToString());
                if (p.FileName != null)
                    writer.WriteString(Properties.Name, p.FileName);

                if (p.Downloads != null)
                    writer.WriteNumber(Properties.Downloads, p.Downloads.GetValueOrDefault());
                if (p.Published != null)
                    writer.WriteString(Properties.Published, p.Published.GetValueOrDefault());
                if (p.PublishedBy != null)
                    writer.WriteString(Properties.PublishedBy, p.PublishedBy);

                writer.WriteString("state", p.PackageState.ToString());

                WritePackageStatus(writer, p);

                analReports.Add(await PackageAnalyzer.AnalyzePackageAsync(feed, p, cancellationToken));

                var foundLicenses = await LicenseMan.FindLicensesAsync(p, feed.GetFileWithinPackageAsync, cancellationToken).ToListAsync(cancellationToken);
                licenses.UnionWith(foundLicenses.Select(l => l.Definition));

                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

        // The list is built once, up front, before the "vulnerabilities" array is written.
        var vulnerabilities = VulnerabilityMan.EnumerateVulnerabilitiesForPackageVersion(package.PUrl).ToList();

        writer.WriteStartArray("vulnerabilities");
        foreach (var v in vulnerabilities)
        {
            writer.WriteStartObject();

            writer.WriteString(Properties.Id, v.PgvdId);
            writer.WriteString("summary", v.Summary);
            // Only the first CVSS score is written; a vulnerability with no scores gets no "score"
            // field.
            if (v.CvssScores.FirstOrDefault() != null)
                writer.WriteNumber("score", v.CvssScores[0].BaseScore);

            writer.WriteStartArray("assessments");

            // Only vulnerabilities of this type have assessments read from the database; other
            // types get an empty assessments array.
            if (v is ProGetVulnerability pv)
                foreach (var a in DB.PgvdAssessments_GetAssessments(pv.VulnerabilityId))
                {
                    writer.WriteStartObject();

                    writer.WriteString("type", a.AssessmentType_Name);
                    writer.WriteString("severity", a.Severity_Code);
                    writer.WriteString("date", a.Assessment_Date);
                    writer.WriteString("by", a.AssessedBy_User_Name);

                    writer.WriteEndObject();
                }

            writer.WriteEndArray();

            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteStartArray("licenses");
        foreach (var license in licenses)
        {
            writer.WriteStartObject();

            writer.WriteString("code", license.Code);
            writer.WriteString("title", license.Title);

            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        var bestAnalReport = analReports
            .Where(r => r is not null)
            .OrderBy(r => r.Result) //orders Fail before Warning before Pass so that we get the worst case scenario
            .FirstOrDefault();
        if (bestAnalReport != null)
        {
            writer.WriteStartObject("complianceReport");
            writer.WriteString("analysisDate", bestAnalReport.AnalysisDate);
            writer.WriteString("analysisResult", bestAnalReport.Result.ToString());
            writer.WriteStartArray("issues");
            // ResultDetails is split on semicolons, so "A;B" gives ["A", "B"], and null details
            // give an empty issues array.
            foreach (var r in bestAnalReport.ResultDetails?.Split(';') ?? [])
            {
                writer.WriteStringValue(r);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        writer.WriteEndObject();
    }
    /// <summary>
    /// Writes a standalone object with the feed's id, name, feed type name and package type.
    /// </summary>
    private static void WriteFeedProperties(Utf8JsonWriter writer, IPackageFeed feed, IPackageQueryableFeed queryFeed)
    {
        writer.WriteStartObject();

        writer.WriteNumber(Properties.Id, feed.FeedId);
        writer.WriteString(Properties.Name, feed.FeedName);
        writer.WriteString(Properties.FeedType, feed.Data.FeedType_Name);
        writer.WriteString(Properties.PackageType, FeedTypes.ToPUrlPackageType(queryFeed.FeedType));

        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes a hash as a lowercase hex string straight into the writer as UTF-8 bytes, without
    /// creating an intermediate string.
    /// </summary>
    private static void WriteHex(Utf8JsonWriter writer, JsonEncodedText propertyName, ReadOnlySpan<byte> data)
    {

        // Maps a 4-bit value to its ASCII hex digit; for example, 12 gives 'a' + 2, which is 'c'.
        static byte getHexChar(int nibble)
        {
            return nibble switch
            {
                >= 0 and <= 9 => (byte)('0' + nibble),
                >= 10 and <= 15 => (byte)('a' + (nibble - 10)),
                _ => 0
            };
        }

        // Each input byte needs two output characters; the pool may return a larger array, which
        // is why only the first data.Length * 2 bytes are written below.
        var buffer = ArrayPool<byte>.Shared.Rent(data.Length * 2);

        for (var i = 0; i < data.Length; i++)
        {
            var bufferP = i * 2;
            // For byte 0xAF the high nibble 10 becomes 'a' and the low nibble 15 becomes 'f',
            // giving "af".
            buffer[bufferP] = getHexChar(data[i] >> 4);
            buffer[bufferP + 1] = getHexChar(data[i] & 0x0F);
        }

        writer.WriteString(propertyName, buffer.AsSpan(0, data.Length * 2));
        ArrayPool<byte>.Shared.Return(buffer);
    }

    /// <summary>
    /// Pre-encoded JSON property names that are shared by all the writers, so each name is encoded
    /// once instead of on every write.
    /// </summary>
    private static class Properties
    {
        public static readonly JsonEncodedText Id = JsonEncodedText.Encode("id");

        public static readonly JsonEncodedText Purl = JsonEncodedText.Encode("purl");
        public static readonly JsonEncodedText Group = JsonEncodedText.Encode("group");
        public static readonly JsonEncodedText Name = JsonEncodedText.Encode("name");
        public static readonly JsonEncodedText Version = JsonEncodedText.Encode("version");
        public static readonly JsonEncodedText Qualifier = JsonEncodedText.Encode("qualifier");

        public static readonly JsonEncodedText TotalDownloads = JsonEncodedText.Encode("totalDownloads");
        public static readonly JsonEncodedText Downloads = JsonEncodedText.Encode("downloads");
        public static readonly JsonEncodedText Published = JsonEncodedText.Encode("published");
        public static readonly JsonEncodedText PublishedBy = JsonEncodedText.Encode("publishedBy");
        public static readonly JsonEncodedText Size = JsonEncodedText.Encode("size");
        public static readonly JsonEncodedText Listed = JsonEncodedText.Encode("listed");

        public static readonly JsonEncodedText MD5 = JsonEncodedText.Encode("md5");
        public static readonly JsonEncodedText SHA1 = JsonEncodedText.Encode("sha1");
        public static readonly JsonEncodedText SHA256 = JsonEncodedText.Encode("sha256");
        public static readonly JsonEncodedText SHA512 = JsonEncodedText.Encode("sha512");

        //latest-specific
        public static readonly JsonEncodedText Versions = JsonEncodedText.Encode("versions");

        public static readonly JsonEncodedText AllowDownload = JsonEncodedText.Encode("allowDownload");
        public static readonly JsonEncodedText FeedType = JsonEncodedText.Encode("feedType");
        public static readonly JsonEncodedText PackageType = JsonEncodedText.Encode("packageType");
        public static readonly JsonEncodedText Deprecated = JsonEncodedText.Encode("deprecated");
        public static readonly JsonEncodedText DeprecationReason = JsonEncodedText.Encode("deprecationReason");

        public static readonly JsonEncodedText Reasons = JsonEncodedText.Encode("reasons");
        public static readonly JsonEncodedText Message = JsonEncodedText.Encode("message");
        public static readonly JsonEncodedText AlternateName = JsonEncodedText.Encode("alternateName");
        public static readonly JsonEncodedText AlternateVersions = JsonEncodedText.Encode("alternateVersions");
    }
}

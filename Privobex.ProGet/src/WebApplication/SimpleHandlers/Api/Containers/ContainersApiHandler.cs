/*
 * Serves the container API for Docker feeds. A request names a feed in the query string, and the
 * handler checks that the API key can view that feed and that it is a Docker feed. It then
 * dispatches on the path segment captured by UrlRegex to one of five endpoints: add, delete or
 * list tags, delete an image, or audit an image. Each endpoint checks its own permission before
 * its helper reads further query arguments, checks them against the database, and then changes the
 * feed or writes a response. Bad input, missing data or a refused permission is reported by
 * throwing HttpException with a status code.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Policies;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Sca;
using Privobex.Security.Scoring;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using static System.Net.Mime.MediaTypeNames.Application;

#nullable enable

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Containers;

[CanonicalRegexUrl]
internal sealed partial class ContainersApiHandler : ProGetApiKeySecuredHandler, IPageFreeRegexHandler
{
    /// <summary>
    /// Regex match for the request URL; group 1 holds the endpoint path after "/api/containers/",
    /// and ProcessRequestAsync switches on that path.
    /// </summary>
    private readonly Match match;

    public ContainersApiHandler(Match m)
    {
        this.match = m;
    }

    public static IHttpAsyncHandler Create(Match match) => new ContainersApiHandler(match);

    /// <summary>
    /// Checks run in a fixed order: feed argument present, feed exists, view permission, Docker
    /// feed type, then endpoint. A key without view permission therefore gets 403 before it can
    /// learn the feed's type.
    /// </summary>
    protected override async Task ProcessRequestAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        var feedName = context.Request.QueryString["feed"];
        if (string.IsNullOrEmpty(feedName))
            throw new HttpException(400, "Missing query string argument: feed");

        // The using disposes the feed only after the awaited endpoint helper has finished with it.
        using var feed = Feed.GetFeedOrNull(feedName) ?? throw new HttpException(400, "Feed not found.");

        ThrowIfFalse(apiContext.CanViewFeed(feed.FeedId));

        if (feed is not DockerFeed dockerFeed)
            throw new HttpException(400, "This API is only available on Docker feeds.");

        // If the URL is only "/api/containers", group 1 did not match, its span is empty, and the
        // default case returns 404. The URL regex ignores case, but these comparisons do not, so
        // "Tags/Add" matches the URL yet reaches the 404 case.
        switch (match.Groups[1].ValueSpan)
        {
            case "tags/add":
                StandardApiHandler.EnsureMethod(context, "POST");
                ThrowIfFalse(apiContext.CanAddPackage(feed.FeedId));
                // Overwrite permission is passed in rather than checked here because it matters
                // only when the tag already points at a different image.
                await AddTagAsync(context, dockerFeed, apiContext.CanOverwritePackage(feed.FeedId));
                break;
            case "tags/delete":
                StandardApiHandler.EnsureMethod(context, "POST", "DELETE");
                ThrowIfFalse(apiContext.CanDeletePackage(feed.FeedId));
                await DeleteTagAsync(context, dockerFeed);
                break;
            case "tags/list":
                StandardApiHandler.EnsureMethod(context, "GET");
                ThrowIfFalse(apiContext.CanViewFeed(feed.FeedId)); // no need to check download permission
                await ListTagsAsync(context, dockerFeed);
                break;
            case "images/delete":
                StandardApiHandler.EnsureMethod(context, "POST", "DELETE");
                ThrowIfFalse(apiContext.CanDeletePackage(feed.FeedId));
                await DeleteImageAsync(context, dockerFeed);
                break;
            case "images/audit":
                StandardApiHandler.EnsureMethod(context, "GET", "HEAD");
                ThrowIfFalse(apiContext.CanDownloadPackage(feed.FeedId));
                await AnalyzeImageAsync(context, output, dockerFeed);
                break;
            default:
                throw new HttpException(404, "API endpoint not found.");
        }
    }

    /// <summary>
    /// Anchored at both ends, and group 1 captures everything after "/api/containers/". For
    /// example, "/api/containers/tags/add" gives "tags/add". ExplicitCapture leaves only that named
    /// group capturing, and Singleline lets "." span newlines.
    /// </summary>
    [GeneratedRegex(@"\A/api/containers(/(?<1>.+))?\z", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    public static partial System.Text.RegularExpressions.Regex UrlRegex();

    /// <summary>
    /// Outcomes: the tag is missing → 201 "Created"; the tag has the target's digest → "Exists"
    /// with no write; a different digest and no overwrite permission → 403; permission but force
    /// not true → 409; otherwise → "Updated".
    /// </summary>
    private static async Task AddTagAsync(AhHttpContext context, DockerFeed feed, bool canOverwrite)
    {
        var repository = context.Request.QueryString["repo"];
        if (string.IsNullOrWhiteSpace(repository))
            throw new HttpException(400, "Missing query string argument: repo");

        var targetImage = context.Request.QueryString["target"];
        if (string.IsNullOrWhiteSpace(targetImage))
            throw new HttpException(400, "Missing query string argument: target");

        var tagName = context.Request.QueryString["tag"];
        if (string.IsNullOrWhiteSpace(tagName))
            throw new HttpException(400, "Missing query string argument: tag");

        // The target must already exist in this repository; it is looked up by the raw "target"
        // string.
        var target = DB.DockerImages_GetImage(feed.FeedId, repository, targetImage)
            ?? throw new HttpException(400, "Target image not found.");

        // Force stays false when the argument is absent or is not "true" or "false" in any letter
        // case.
        bool.TryParse(context.Request.QueryString["force"], out var force);

        var existingTag = DB.DockerImages_GetTag(feed.FeedId, repository, tagName);
        string status;
        if (existingTag == null)
        {
            context.Response.StatusCode = (int)HttpStatusCode.Created;
            status = "Created";
        }
        else if (DockerDigest.Parse(existingTag.Image_Digest, null) == target.ImageDigest)
        {
            // Tag exists and matches target, so the request is redundant
            status = "Exists";
        }
        else if (!canOverwrite)
        {
            throw new HttpException(403, "Tag already exists with a different target and you do not have permission to overwrite.");
        }
        else if (!force)
        {
            throw new HttpException(409, "Tag already exists with a different target and force was not specified.");
        }
        else
        {
            // Tag exists but refers to a different image, so we need to overwrite it
            status = "Updated";
        }

        // A redundant request leaves the stored tag untouched.
        if (status != "Exists")
            await feed.SetTagAsync(target.DockerImage_Id, tagName, null, force);

        // Only an Accept header exactly equal to "application/json" gets the JSON body. A header
        // listing several types gets the plain status word instead. A status code set above, such
        // as 201, has already been applied.
        if (context.Request.Headers["Accept"] == "application/json")
        {
            context.Response.ContentType = Json;
            // The writer flushes into the response stream when it is disposed at the end of this
            // block.
            using var jsonWriter = new Utf8JsonWriter(context.Response.OutputStream);
            jsonWriter.WriteStartObject();
            jsonWriter.WriteString("status", status);
            jsonWriter.WriteString("digest", target.Image_Digest);
            jsonWriter.WriteEndObject();
        }
        else
        {
            context.Response.Write(status);
        }
    }

    /// <summary>
    /// Requires repo and tag. A tag that is not found yields 404 before the feed is asked to delete
    /// anything.
    /// </summary>
    private static async Task DeleteTagAsync(AhHttpContext context, DockerFeed feed)
    {
        var repository = context.Request.QueryString["repo"];
        if (string.IsNullOrWhiteSpace(repository))
            throw new HttpException(400, "Missing query string argument: repo");

        var tagName = context.Request.QueryString["tag"];
        if (string.IsNullOrWhiteSpace(tagName))
            throw new HttpException(400, "Missing query string argument: tag");

        if (DB.DockerImages_GetTag(feed.FeedId, repository, tagName) == null)
            throw new HttpException(404, $"Tag {repository}:{tagName} not found.");

        await feed.DeleteTagAsync(repository, tagName);
    }

    /// <summary>
    /// Not async; it returns the feed's task directly. The digest is parsed first so that a
    /// malformed value gets 400 before the database lookup. The lookup uses the raw string, and the
    /// deletion uses the parsed digest.
    /// </summary>
    private static Task DeleteImageAsync(AhHttpContext context, DockerFeed feed)
    {
        var repository = context.Request.QueryString["repo"];
        if (string.IsNullOrWhiteSpace(repository))
            throw new HttpException(400, "Missing query string argument: repo");

        var digestValue = context.Request.QueryString["digest"];
        if (string.IsNullOrWhiteSpace(digestValue))
            throw new HttpException(400, "Missing query string argument: digest");

        if (!DockerDigest.TryParse(digestValue, out var digest))
            throw new HttpException(400, "Invalid digest.");

        if (DB.DockerImages_GetImage(feed.FeedId, repository, digestValue) == null)
            throw new HttpException(404, $"Image {digestValue} not found in {repository}.");

        return feed.DeleteImageAsync(repository, digest);
    }

    /// <summary>
    /// Resolves the argument to an image and optionally narrows a multi-architecture manifest to
    /// one sub-image. It collects that image's packages and maps each vulnerability to the packages
    /// it affects, then writes a single AuditContainerInfo JSON document.
    /// </summary>
    private static async Task AnalyzeImageAsync(AhHttpContext context, Stream output, DockerFeed feed)
    {
        var tagOrDigest = context.Request.QueryString["tagOrDigest"];
        if (string.IsNullOrWhiteSpace(tagOrDigest))
            throw new HttpException(400, "Missing query string argument: tagOrDigest");

        Data.Tables.DockerImages_Extended image;
        if (DockerDigest.TryParse(tagOrDigest, out var imageDigest))
        {
            // imageDigest variable is set via TryParse above
            image = DB.DockerImages_GetImageFromDigest(feed.FeedId, imageDigest.ToString()).FirstOrDefault()
                ?? throw new HttpException(400, "Digest not found.");
        }
        else
        {
            // The argument is split at the first colon only. "app:1.0" gives repository "app" and
            // tag "1.0", while "app" alone has one part and gets 400.
            var parts = tagOrDigest.Split(':', 2);
            if (parts.Length != 2)
                throw new HttpException(400, "Expected tag or digest.");

            image = await feed.GetImageAsync(parts[0], (DockerImageReference)parts[1], false, false)
                ?? throw new HttpException(400, "Tag not found.");

            imageDigest = image.ImageDigest;
        }

        var imageId = image.DockerImage_Id;
        // Tags are read for the requested image before any narrowing, so the reported tags belong
        // to it and not to a chosen sub-image.
        var repositoryTags = DB.DockerImages_GetTagsForImage(imageId);

        ContainerManifest[]? containerManifests = null;

        // With an "arch" argument, the first non-attestation sub-image whose architecture matches
        // (ignoring case) replaces the image, so the repository, digest and date reported are the
        // sub-image's. Without "arch", the non-attestation sub-images are reported as ManifestList
        // instead.
        if (image.Manifest != null && image.Manifest.IsFatManifest)
        {
            var arch = context.Request.QueryString["arch"];
            if (!string.IsNullOrEmpty(arch))
            {
                var subimage = image.Manifest.SubImages
                    .FirstOrDefault(img => !img.IsAttestationImage && arch.Equals(img.Architecture, StringComparison.OrdinalIgnoreCase))
                    ?? throw new HttpException(404, "Subimage for architecture " + arch + " not found in image.");

                // The chosen sub-image must itself be stored in this feed; matching the
                // architecture is not enough.
                var subimagePgdi = DB.DockerImages_GetImageFromDigest(feed.FeedId, subimage.Digest.ToString())
                    .FirstOrDefault();
                if (subimagePgdi == null)
                    throw new HttpException(404, $"Subimage {subimage.Digest} not found.");

                image = subimagePgdi;
                imageId = subimagePgdi.DockerImage_Id;
            }
            else
            {
                containerManifests = image.Manifest.SubImages
                    .Where(img => !img.IsAttestationImage)
                    .Select(img => new ContainerManifest(img.Digest.ToString(), img.Architecture))
                    .ToArray();
                // When only one real sub-image exists, its packages are analyzed. The reported
                // digest and date still come from the manifest list.
                if (containerManifests.Length == 1)
                {
                    // single sub-image; e.g. Cannonical images contain an image for a single architecture but also contain an attestation image (that should not be included in the list)
                    var pgdi = DB.DockerImages_GetImageFromDigest(feed.FeedId, containerManifests.Single().Digest);
                    // If that sub-image is not stored in the feed, the list's own id is kept.
                    imageId = pgdi.FirstOrDefault()?.DockerImage_Id ?? imageId;
                }
            }
        }

        // Packages are de-duplicated by version id, turned into purls and sorted by name. The
        // order of this list defines the indices stored in each vulnerability's AffectedPackages.
        var packageVersionIds = DB.Context.Default.DockerImages_GetImagePackages(imageId)
            .DistinctBy(i => i.PackageVersion_Id)
            .Select(i => i.GetPUrl())
            .OrderBy(p => p.Name.Name)
            .ToList();

        var vulnerabilitiesPerPackage = VulnerabilityMan.GetVulnerabilitiesForImage(packageVersionIds);

        // Maps each vulnerability to the indices of the packages it affects. With packages [a, b,
        // c] and one vulnerability affecting a and c, its entry is [0, 2].
        var uniqueVulnerabilities = new Dictionary<ProGetVulnerability, List<int>>();
        var i = 0;
        // One risk profile is fetched and shared by every vulnerability's PVRS category below.
        var riskProfile = PolicyMan.GetRiskProfile(null, null);

        foreach (var packageVersionId in packageVersionIds)
        {
            if (vulnerabilitiesPerPackage.TryGetValue(packageVersionId, out var packageVulnerabilities))
            {
                foreach (var vulnerability in packageVulnerabilities)
                {
                    if (!uniqueVulnerabilities.TryGetValue(vulnerability, out var list))
                    {
                        list = [];
                        uniqueVulnerabilities[vulnerability] = list;
                    }
                    list.Add(i);
                }
            }
            // The index advances for every package, including those with no vulnerabilities, so
            // indices stay aligned with the Packages array.
            i++;
        }

        context.Response.ContentType = Json;
        // Written with the source-generated ScaApiJsonContext. Each vulnerability's PVRS category
        // is built from its first CVSS score, the shared risk profile, its CWEs and its category-5
        // indicator. A vulnerability with no CVSS score leaves Cvss and NumericCvss null.
        await JsonSerializer.SerializeAsync(output, new AuditContainerInfo
        {
            Repository = image.Repository_Name,
            Digest = image.Image_Digest,
            Created = image.Published_Date,
            Packages = packageVersionIds.Select(p => p.ToString()).ToArray(),
            Tags = [.. repositoryTags.Select(t => t.Tag_Name)],
            ManifestList = containerManifests,
            Vulnerabilities = uniqueVulnerabilities.Select(r => (vuln: r.Key, result: r)).Select(a => (a, pvrs: new PvrsCategory(a.vuln.CvssScores.FirstOrDefault(),
                riskProfile,
                a.vuln.Cwes,
                a.vuln.Category5Indicator)))
            .Select(a => (a, advisory: a.a.vuln.GetAssessment(null, null)))
            .Select(r => new AuditVulnerabilityInfo
            {
                Id = r.a.a.vuln.PgvdId,
                AffectedPackages = r.a.a.result.Value,
                Summary = r.a.a.result.Key.Summary,
                Published = r.a.a.vuln.Published,
                Details = r.a.a.vuln.Details,
                Cve = r.a.a.vuln.CveId,
                Cvss = r.a.pvrs.CvssScore?.ToString(),
                NumericCvss = r.a.pvrs.CvssScore?.BaseScore,
                Severity = r.a.a.vuln.GlobalSeverityCode,
                Pvrs = r.a.pvrs.Category,
                Assessment = r.a.a.vuln.GlobalAssessmentType
            }).ToArray()
        }, ScaApiJsonContext.Default.AuditContainerInfo, context.CancellationToken);
    }

    /// <summary>
    /// Writes a JSON array with one object per tag in the repository, using the pre-encoded
    /// property names. If the repository has no tags, "[]" is written.
    /// </summary>
    private static async Task ListTagsAsync(AhHttpContext context, DockerFeed feed)
    {
        var repository = context.Request.QueryString["repo"];
        if (string.IsNullOrWhiteSpace(repository))
            throw new HttpException(400, "Missing query string argument: repo");

        var tags = DB.DockerImages_GetTags(feed.FeedId, repository);

        context.Response.ContentType = Json;
        using var jsonWriter = new Utf8JsonWriter(context.Response.OutputStream);

        jsonWriter.WriteStartArray();
        foreach (var tag in tags)
        {
            jsonWriter.WriteStartObject();
            jsonWriter.WriteString(Properties.Repository, tag.Repository_Name);
            jsonWriter.WriteString(Properties.Digest, tag.Image_Digest);
            jsonWriter.WriteString(Properties.Tag, tag.Tag_Name);
            jsonWriter.WriteString(Properties.Published, tag.Published_Date);
            jsonWriter.WriteString(Properties.PublishedBy, tag.CreatedBy_User_Name);
            jsonWriter.WriteNumber(Properties.TotalDownloads, tag.Download_Count);
            // A null image size is written as 0.
            jsonWriter.WriteNumber(Properties.DownloadSize, tag.DockerImage_Size.GetValueOrDefault(0));
            jsonWriter.WriteEndObject();
        }
        jsonWriter.WriteEndArray();
    }

    /// <summary>
    /// Each permission failure maps to the same 403 message.
    /// </summary>
    private static void ThrowIfFalse(bool hasPermission)
    {
        if (!hasPermission)
            throw new HttpException(403, "The specified API key does not have the proper permissions to perform this action.");
    }

    /// <summary>
    /// Property names are encoded once and reused for every row, so the writer does not re-encode
    /// them for each tag.
    /// </summary>
    private static class Properties
    {
        public static readonly JsonEncodedText Repository = JsonEncodedText.Encode("repository");
        public static readonly JsonEncodedText Digest = JsonEncodedText.Encode("digest");
        public static readonly JsonEncodedText Tag = JsonEncodedText.Encode("tag");
        public static readonly JsonEncodedText Published = JsonEncodedText.Encode("published");
        public static readonly JsonEncodedText PublishedBy = JsonEncodedText.Encode("publishedBy");
        public static readonly JsonEncodedText TotalDownloads = JsonEncodedText.Encode("totalDownloads");
        public static readonly JsonEncodedText DownloadSize = JsonEncodedText.Encode("downloadSize");
    }
}

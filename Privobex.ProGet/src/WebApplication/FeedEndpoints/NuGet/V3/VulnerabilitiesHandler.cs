/*
 * Serves a feed's NuGet V3 vulnerability resource in two forms: a small index, and a "base" JSON
 * object that maps lowercased package names to arrays of url, severity and version-range entries.
 * CreateIndex builds the base object from vulnerability data, stored assessments and the feed's
 * policy, and Brotli-compresses it. The compressed bytes live in a static MemoryCache keyed by
 * feed id for one hour, and a per-feed lock guards the check-and-rebuild. Each response then sends
 * those bytes unchanged, re-encodes them as gzip, or decompresses them, depending on
 * Accept-Encoding.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.Caching;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Policies;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security.Scoring;
using Privobex.Web;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet.V3;

internal sealed partial class VulnerabilitiesHandler : NuGetV3Resource
{
    private const string RelativeId = "vulnerabilities";
    /// <summary>
    /// Static, so every handler instance shares it; keys are the feed id as a string and values are
    /// FeedVulnerabilityIndex entries.
    /// </summary>
    private static readonly MemoryCache cache = new("NuGetVulnIndex");

    /// <summary>
    /// One lock per feed id, added on first request and never removed, so different feeds can
    /// rebuild in parallel while concurrent requests for one feed build its index once.
    /// </summary>
    private static readonly ConcurrentDictionary<int, System.Threading.Lock> cacheLocks = [];

    public VulnerabilitiesHandler() : base(RelativeId, "The endpoint for discovering information about vulnerabilities (based on assessment types) of packages in this feed.", "VulnerabilityInfo/6.7.0")
    {
    }

    public override async Task ProcessRequestAsync(NuGetFeed feed, AhHttpContext context, WebApiContext apiContext, string relativeUrl)
    {
        // Only an empty path or index.json gets the index; any other path, including the dated one
        // written below, gets the base data without the path being parsed.
        if (string.IsNullOrWhiteSpace(relativeUrl) || relativeUrl.Equals("index.json", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.ContentType = "application/json";

            context.Response.AddCacheResponseHeaders(HttpCacheability.Public, 120);
            context.Response.Cache.AppendCacheExtension("max-age=120, must-revalidate");
            // The R format gives an RFC 1123 date; with no policy update recorded, the current
            // time is used.
            context.Response.AppendHeader("last-modified", $"{feed.Data.LastPolicyUpdate_Date ?? DateTime.UtcNow:R}");

            await using var writer = new Utf8JsonWriter(context.Response.OutputStream);

            writer.WriteStartArray();

            // Without vulnerability scanning the index is an empty array, while base requests get
            // a 404.
            if (feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning))
            {
                writer.WriteStartObject();
                writer.WriteString("@name", "base");
                // The path embeds the policy update time, so it changes whenever the policy
                // changes.
                writer.WriteString("@id", $"{feed.ProGetBaseUrl}v3/vulnerabilities/{feed.Data.LastPolicyUpdate_Date ?? DateTime.UtcNow:yyyy.MM.dd.HH.mm.ss}/vulnerability.base.json");
                writer.WriteString("@updated", feed.Data.LastPolicyUpdate_Date ?? DateTime.UtcNow);
                writer.WriteString("comment", $"The base data for vulnerabilities, updated nightly or upon policy change.");
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }
        else
        {
            if (!feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning)) throw new HttpException(404, "Feed " + feed.FeedName + " does not support vulnerability scanning");

            context.Response.AddCacheResponseHeaders(HttpCacheability.Public, 120);
            context.Response.Cache.AppendCacheExtension("max-age=120, must-revalidate");
            context.Response.AppendHeader("last-modified", $"{feed.Data.LastPolicyUpdate_Date ?? DateTime.UtcNow:R}");
            context.Response.ContentType = "application/json";

            var cacheLock = cacheLocks.GetOrAdd(feed.FeedId, _ => new());
            FeedVulnerabilityIndex? index;
            using (cacheLock.EnterScope())
            {
                index = (FeedVulnerabilityIndex?)cache.Get(feed.FeedId.ToString());
                // Rebuilds when the entry has expired or was evicted, or when it was built before
                // the latest policy update; with no update date, MinValue never triggers a
                // rebuild.
                if (index == null || index.Updated < (feed.Data.LastPolicyUpdate_Date ?? DateTime.MinValue))
                {
                    index = CreateIndex(feed);
                    cache.Set(feed.FeedId.ToString(), index, DateTimeOffset.Now.AddHours(1));
                }
            }

            var acceptEncoding = context.Request.Headers["Accept-Encoding"] ?? string.Empty;
            // The cached bytes are already Brotli, so they are written as is with their exact
            // length.
            if (acceptEncoding.Contains("br", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.AppendHeader("Content-Encoding", "br");
                context.Response.AppendHeader("Content-Length", index.Index.Length.ToString());

                await context.Response.OutputStream.WriteAsync(index.Index.AsMemory());
                return;
            }
            else
            {
                // Other clients need the cached bytes decompressed on the fly.
                using var broccoliStream = new BrotliStream(new MemoryStream(index.Index), CompressionMode.Decompress);

                if (acceptEncoding.Contains("gzip", StringComparison.OrdinalIgnoreCase))
                {
                    // Disposing the gzip stream at the end of this scope, after the copy, writes
                    // its final block.
                    using var gzipStream = new GZipStream(context.Response.OutputStream, CompressionLevel.Fastest);
                    context.Response.AppendHeader("Content-Encoding", "gzip");

                    await broccoliStream.CopyToAsync(gzipStream);
                    return;
                }
                else
                {
                    // With no supported encoding the decompressed JSON is sent as is.
                    await broccoliStream.CopyToAsync(context.Response.OutputStream);
                }
            }
        }
    }

    /// <summary>
    /// Writes the whole JSON object through a Brotli stream into memory and stamps the result with
    /// its UTC build time, which the staleness check compares against the policy update date.
    /// </summary>
    private static FeedVulnerabilityIndex CreateIndex(Feed feed)
    {
        using var stream = new MemoryStream();
        // leaveOpen is true so the memory stream can still be read after the Brotli stream is
        // disposed.
        using var brotli = new BrotliStream(stream, CompressionLevel.Fastest, true);

        using (var writer = new Utf8JsonWriter(brotli))
        {
            writer.WriteStartObject();

            // Each vulnerability becomes one entry per affected package; only NuGet packages are
            // kept, grouped by lowercased name, and a group survives only if some entry has an
            // assessment whose severity is not "N".
            var packageVulnerabilities = EnumeratePackageVulnerabilities()
                .SelectMany(v => v.Packages.Select(p => new { Package = p, Vulnerability = v, v.Assessment }))
                .Where(p => p.Package.NameId.FeedType == FeedType.NuGet)
                .GroupBy(p => p.Package.NameId.Name.ToLowerInvariant())
                .Where(p => p.Any(pv => pv.Assessment != null && pv.Assessment.EmittedSeverity != "N"));

            foreach (var vulns in packageVulnerabilities)
            {
                writer.WritePropertyName(vulns.Key);
                writer.WriteStartArray();

                foreach (var v in vulns)
                {
                    // Maps severity codes to numbers from 3 down to 0; entries with no assessment
                    // or any other code are skipped.
                    var level = v.Assessment?.EmittedSeverity switch { "C" => 3, "H" => 2, "M" => 1, "L" => 0, _ => (int?)null };
                    if (level == null)
                        continue;

                    foreach (var version in v.Package.AffectedVersions.GetAllVersionStrings())
                    {
                        // "*" becomes an open range from the lowest version, a bare version such
                        // as 1.2.3 becomes the exact range [1.2.3], and anything starting with a
                        // bracket or parenthesis passes through.
                        var vs = version switch
                        {
                            "*" => "[0.0.0-0,)",
                            _ when !version.StartsWith('[') && !version.StartsWith('(') => '[' + version + ']',
                            _ => version
                        };

                        var url = Privobex.SDK.BaseUrl.TrimEnd('/') + VulnerabilityDetailsPage.BuildUrl(v.Vulnerability.PgvdId, feed.FeedId, v.Package.NameId.Name, null, null);

                        writer.WriteStartObject();
                        writer.WriteString("url", url);
                        writer.WriteNumber("severity", level.Value);
                        writer.WriteString("versions", vs);
                        writer.WriteEndObject();
                    }
                }

                writer.WriteEndArray();
                // Pushes each package's JSON into the Brotli stream instead of keeping the whole
                // object in the writer's buffer.
                writer.Flush();
            }

            writer.WriteEndObject();
        }

        // The brotli stream is disposed before ToArray so that its final block is written; it
        // leaves the memory stream open.
        brotli.Dispose();
        stream.Position = 0;
        return new FeedVulnerabilityIndex(stream.ToArray(), DateTime.UtcNow);

        // Yields each relevant vulnerability with its chosen assessment, or null when no
        // assessment applies.
        IEnumerable<FeedPgvdVulnerability> EnumeratePackageVulnerabilities()
        {
            // Uses the last policy in the order GetFeedPolicies returns; with no policy nothing is
            // yielded and the index is an empty object.
            var feedPolicies = PolicyMan.GetFeedPolicies(feed.FeedId).Reverse().ToList();
            var feedPolicy = feedPolicies.FirstOrDefault();
            if (feedPolicy == null) yield break;

            var profile = PolicyMan.GetRiskProfile(feed.FeedId);
            var vulnAssessmentRanges = PgvdVulnerabilities_GetAllVulnerabilities().ToDictionary(v => v.PgvdId_Text, v => v);

            var assessments = PgvdAssessments_GetAssessments().ToLookup(v => v.PgvdId_Text);

            var assessmentTypes = PgvdAssessmentTypes_GetPgvdAssessmentTypes(IncludeInactive_Indicator: false);
            foreach (var (vuln, packages) in VulnerabilityMan.EnumerateLilDbVulnerabilities())
            {
                // Skips withdrawn vulnerabilities and those where no package URL parses to a type
                // mapping to this feed's type.
                if (vuln.Withdrawn != null || !packages.Select(n => PUrlRegex().Match(n.PNameUrl)).Any(n => n.Success && FeedTypes.ToFeedType(FeedTypes.FromPUrlPackageType(n.Groups[1].Value)) == feed.FeedType))
                {
                    continue;
                }

                // Stored assessments apply only when not tied to a project and either global or
                // for this feed's policy; null Policy_Id sorts lowest, so a policy-specific
                // assessment wins over a global one.
                var policyResult = assessments[vuln.PgvdId]
                                            .Where(a => a.Project_Id is null && (a.Policy_Id is null || a.Policy_Id == feedPolicy.Id))
                                            .OrderByDescending(a => a.Policy_Id)
                                            .FirstOrDefault();

                if (policyResult != null)
                {
                    yield return new FeedPgvdVulnerability(vuln, packages, new ProGetAssessment(policyResult));
                    continue;
                }

                // Without a stored assessment, the first CVSS score, the feed's risk profile and
                // the CWEs give a category.
                var pgvdVuln = new PgvdVulnerability(vuln, packages);
                var score = pgvdVuln.CvssScores.FirstOrDefault();
                var evaluation = new PvrsCategory(score, profile, pgvdVuln.Cwes, pgvdVuln.Category5Indicator);

                PgvdAssessmentTypes? pv = null;
                // The first assessment type in returned order wins if its PVRS range contains the
                // category or, when a score exists, its CVSS range contains the base score.
                foreach (var type in assessmentTypes)
                {
                    if (type.PvrsAssessmentRange?.Contains(evaluation.Category) == true)
                    {
                        pv = type;
                        break;
                    }
                    else if (score is not null && type.CvssAssessmentRange?.Contains(score.BaseScore) == true)
                    {
                        pv = type;
                        break;
                    }
                }
                // A null assessment here means the entry is dropped later when severities are
                // mapped.
                yield return new FeedPgvdVulnerability(vuln, packages, pv == null ? null : new PgvdAssessment(pv));
            }
        }
    }

    /// <summary>
    /// Holds the Brotli-compressed JSON and the UTC time it was built.
    /// </summary>
    private record FeedVulnerabilityIndex(byte[] Index, DateTime Updated);

    /// <summary>
    /// Extends PgvdVulnerability with the assessment chosen for this feed.
    /// </summary>
    private class FeedPgvdVulnerability : PgvdVulnerability
    {
        public FeedPgvdVulnerability(LilDbVulnerability vuln, IEnumerable<LilDbVulnerabilityPackage> names, PgvdAssessment? assessment) : base(vuln, names) => this.Assessment = assessment;
        public PgvdAssessment? Assessment { get; }
    }

    /// <summary>
    /// Matches purl strings of the form pkg:type/name with optional ?qualifiers; only group 1, the
    /// type, is read.
    /// </summary>
    [GeneratedRegex(@"^pkg:(?<1>[^/]+)/(?<2>[^?]+)(\?(?<3>.+))?$", RegexOptions.ExplicitCapture | RegexOptions.Singleline)]
    private static partial Regex PUrlRegex();
}

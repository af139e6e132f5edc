/*
 * Serves npm audit requests for URLs under "-/npm/v1/security". TryProcessRequestAsync first
 * rejects requests when the feed has audits turned off. It then forwards the request to a
 * configured proxy, builds a bulk advisory response locally, or refuses the legacy quick-audit
 * format. HandleBulkAdvisory reads the client's map of package names to installed versions into
 * NpmPackageInfo objects. It then writes, per package, an array of advisories taken from
 * VulnerabilityMan and filtered by this feed's assessments. A gzip-encoded request body makes the
 * response gzip-encoded as well.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed class NpmAuditHandler : NpmFeedHandlerBase
{
    private const string BulkAuditUrl = "-/npm/v1/security/audits/bulk";
    private const string BulkAdvisoryUrl = "-/npm/v1/security/advisories/bulk";
    private const string QuickAuditUrl1 = "-/npm/v1/security/audits";
    private const string QuickAuditUrl2 = "-/npm/v1/security/audits/quick";

    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        // Returning false leaves the request unclaimed for other handlers. Any path under this
        // prefix that matches none of the branches below still returns true with nothing written.
        if (!relativeUrl.StartsWith("-/npm/v1/security"))
            return false;

        if (feed.FeedConfig.DisableAuditRequests)
        {
            throw new NpmException(
                HttpStatusCode.NotImplemented,
                "ENOAUDIT",
                "npm Audit has been disabled on this feed. To enable npm audit support on your npm feed, navigate to Manage Feed and enable npm audit in the npm audit settings."
            );
        }

        // A configured proxy takes priority over every local branch, so while it is set, bulk and
        // quick requests are forwarded unchanged.
        if (!string.IsNullOrEmpty(feed.FeedConfig.AuditRequestProxyUrl))
        {
            NpmConnector conn;
            if (feed.FeedConfig.AuditRequestProxyUrl.StartsWith("connector://"))
            {
                var connName = feed.FeedConfig.AuditRequestProxyUrl["connector://".Length..];
                conn = feed.Connectors.FirstOrDefault(c => c.ConnectorName == connName);
                if (conn is null)
                    throw new HttpException(500, "AuditRequestProxyUrl contains an invalid npm connector name: " + connName);
            }
            else
            {
                conn = new NpmConnector(feed.FeedConfig.AuditRequestProxyUrl);
            }

            await conn.ProxyRequestAsync(context, relativeUrl);
        }
        else if (relativeUrl == BulkAuditUrl || relativeUrl == BulkAdvisoryUrl)
        {
            HandleBulkAdvisory(context, feed);
        }
        else if (relativeUrl == QuickAuditUrl1 || relativeUrl == QuickAuditUrl2)
        {
            throw new NpmException(
                HttpStatusCode.NotImplemented,
                "ENOAUDIT",
                "Only the newer bulk audit endpoint is supported; the legacy (quick audit) format is not supported. "
            );
        }

        return true;
    }

    //https://github.com/npm/registry/blob/master/docs/security/audits-bulk.md
    private static void HandleBulkAdvisory(AhHttpContext context, NpmFeed feed)
    {
        // If FeedConfig is null, the null-conditional yields null, and "?? false" turns that into
        // a rejection.
        if (!(feed.FeedConfig?.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning) ?? false))
        {
            throw new NpmException(
                HttpStatusCode.NotImplemented,
                "ENOAUDIT",
                "Vulnerability blocking has not been enabled in your npm feed. To enable vulnerability blocking on your npm feed, navigate to Manage Feed and enable vulnerability display and blocking in your feed features. See our Vulnerability Scanning & Blocking documentation (https://docs.example/docs/proget-sca-vulnerabilities) for more information."
            );
        }

        var packages = new List<NpmPackageInfo>();

        // The request body is a JSON object whose property names are package names and whose
        // values are arrays of version strings. For example, {"a":["1.0.0","1.2.0"]} yields one
        // NpmPackageInfo holding two versions. A value that is not an array makes EnumerateArray
        // throw.
        if (context.Request.Headers["content-encoding"] == "gzip")
        {
            using var gzip = new GZipStream(context.Request.InputStream, CompressionMode.Decompress);
            using var doc = JsonDocument.Parse(gzip);
            foreach (var prop in doc.RootElement.EnumerateObject())
                packages.Add(new NpmPackageInfo(prop.Name, [.. prop.Value.EnumerateArray().Select(p => p.ToString())]));
        }
        else
        {
            using var doc = JsonDocument.Parse(context.Request.InputStream);
            foreach (var prop in doc.RootElement.EnumerateObject())
                packages.Add(new NpmPackageInfo(prop.Name, [.. prop.Value.EnumerateArray().Select(p => p.ToString())]));
        }

        context.Response.ContentType = "application/json; charset=utf-8";
        // The response is compressed only when the request body was, keyed off the request's
        // content-encoding header rather than the client's accepted encodings.
        if (context.Request.Headers["content-encoding"] == "gzip")
        {
            context.Response.AppendHeader("Content-Encoding", "gzip");
            // Disposing the GZipStream at the end of this block flushes the compressed trailer.
            // The Utf8JsonWriter inside WriteOutput is disposed first, so its buffered JSON
            // reaches the gzip stream before that happens.
            using var gzip = new GZipStream(context.Response.OutputStream, CompressionMode.Compress);
            WriteOutput(gzip);
        }
        else
        {
            WriteOutput(context.Response.OutputStream);
        }


        // Writes one property per requested package, in request order, each holding an array of
        // advisory objects. A package with no matching vulnerabilities gets an empty array.
        void WriteOutput(Stream stream)
        {
            using var writer = new Utf8JsonWriter(stream);
            writer.WriteStartObject();
            foreach (var package in packages)
            {
                writer.WritePropertyName(package.PackageId.ToString());
                if (!feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning))
                {
                    writer.WriteStartArray();
                    writer.WriteEndArray();
                }
                else
                {
                    var packageNameId = new PackageNameId(
                        FeedType.Npm,
                        package.PackageId.Name,
                        package.PackageId.Scope
                    );
                    // A vulnerability is kept when any of its affected packages has a version
                    // range containing at least one of the versions the client reported for this
                    // name.
                    var vulns = VulnerabilityMan.EnumerateVulnerabilitiesForPackageName(packageNameId)
                        .Where(vul => vul.Packages.Any(p => package.Versions.Any(v => p.AffectedVersions.IsVersionAffected(v))))
                        .ToList();

                    writer.WriteStartArray();
                    // Under the free or invalid licence, a single placeholder advisory replaces
                    // the real list whenever at least one vulnerability matched. It is scored
                    // 10.0, marked critical for every version ("*"), and points to the
                    // free-edition details page.
                    if (LicensingInformation.IsFreeEditionOrInvalid && vulns.Count > 0)
                    {
                        writer.WriteStartObject();

                        writer.WritePropertyName("cvss");
                        writer.WriteStartObject();
                        writer.WriteNumber("score", 10.0m);
                        writer.WriteEndObject();

                        writer.WritePropertyName("cwe");
                        writer.WriteStartArray();
                        writer.WriteEndArray();

                        writer.WriteString("id", "1000");
                        writer.WriteString("severity", "critical");
                        writer.WriteString("title", "You're using a vulnerable npm Package, but ProGet Free edition limits vulnerability information displayed in npm audit.");
                        writer.WriteString("url", SDK.BaseUrl.TrimEnd('/') + VulnerabilityDetailsFreePage.BuildUrl());
                        writer.WriteString("vulnerable_versions", "*");

                        writer.WriteEndObject();
                    }
                    else
                    {
                        foreach (var vul in vulns)
                        {
                            // The assessment is looked up for this feed specifically, so the same
                            // vulnerability can be reported differently on different feeds.
                            var assessment = vul.GetAssessment(new FeedId(feed.FeedId, feed.FeedName));

                            // Advisories assessed "N" are left out entirely. An unassessed
                            // vulnerability has a null assessment, which is not equal to "N", so
                            // it is included with a null severity.
                            if (assessment?.EmittedSeverity != "N")
                            {
                                // The single-letter assessment severity is mapped to npm's words,
                                // so "H" becomes "high". Any other value, or no assessment, gives
                                // null, which is written as JSON null.
                                var severity = assessment?.EmittedSeverity switch
                                {
                                    "C" => "critical",
                                    "H" => "high",
                                    "M" => "moderate",
                                    "L" => "low",
                                    _ => null
                                };

                                writer.WriteStartObject();

                                // The cvss object is written only when at least one score exists,
                                // and only the first score is used.
                                if (vul.CvssScores.FirstOrDefault() is { } cvss)
                                {
                                    writer.WritePropertyName("cvss");
                                    writer.WriteStartObject();
                                    writer.WriteNumber("score", vul.CvssScores[0].BaseScore);
                                    writer.WriteString("vectorString", vul.CvssScores[0].ToString());
                                    writer.WriteEndObject();
                                }

                                writer.WritePropertyName("cwe");
                                writer.WriteStartArray();
                                foreach (var cwe in vul.Cwes)
                                    writer.WriteStringValue(cwe);
                                writer.WriteEndArray();

                                if (context.Request.UserAgent?.StartsWith("pnpm") == true || context.Request.UserAgent?.StartsWith("undici") == true)
                                {
                                    //pnpm/undici needs ids to be unique (this is a bug with pnpm; see https://github.com/pnpm/pnpm/issues/10023)
                                    writer.WriteNumber("id", $"{vul.PgvdId}:{assessment?.Name ?? "Unassessed"}".GetHashCode());
                                }
                                else
                                {
                                    // The id joins the vulnerability id and the assessment name,
                                    // or "Unassessed", so one vulnerability under different
                                    // assessments yields different ids.
                                    writer.WriteString("id", $"{vul.PgvdId}:{assessment?.Name ?? "Unassessed"}");
                                }

                                writer.WriteString("severity", severity);
                                writer.WriteString("title", $"[{assessment?.Name ?? "Unassessed"}] {vul.PgvdId}{(string.IsNullOrWhiteSpace(vul.Summary) ? string.Empty : ": " + vul.Summary)}");
                                writer.WriteString("url", $"{SDK.BaseUrl.AsSpan().TrimEnd('/')}{VulnerabilityDetailsPage.BuildUrl(vul.PgvdId)}");
                                // The "D" range text is rewritten into npm range syntax. For
                                // example, "≥ 1.0.0 & < 1.2.3, ≥ 2.0.0 & < 2.0.5" becomes ">=1.0.0
                                // <1.2.3 || >=2.0.0 <2.0.5". If no affected package matches this
                                // name exactly, the value is null and written as JSON null.
                                writer.WriteString(
                                    "vulnerable_versions",
                                    vul.Packages.FirstOrDefault(p => p.NameId == packageNameId)
                                    ?.AffectedVersions.ToString("D")
                                    .Replace("≥ ", ">=")
                                    .Replace("< ", "<")
                                    .Replace(" & ", " ")
                                    .Replace(", ", " || ")
                                );

                                writer.WriteEndObject();
                            }
                        }
                    }

                    writer.WriteEndArray();
                }
            }

            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// Both the name and every version are parsed in the constructor, while the request body is
    /// being read. A malformed name or version therefore throws before any response output is
    /// written.
    /// </summary>
    private sealed class NpmPackageInfo(string name, string[] versions)
    {
        public NpmPackageId PackageId { get; } = NpmPackageId.Parse(name);
        public PackageVersion<SemanticVersion2>[] Versions { get; } = [.. versions.Select(v => PackageVersion<SemanticVersion2>.Parse(v, null))];
    }
}

/*
 * Answers npm audit requests for a feed. Anything under the npm security path is either forwarded
 * to a configured proxy target or, for the bulk audit and advisory paths, answered locally.
 * Locally, the request body is read as a JSON object mapping package names to arrays of version
 * strings, and each entry becomes an NpmPackageInfo. writeOutput then writes one key per package,
 * whose value is an array of advisories whose affected ranges match at least one requested
 * version. The whole body is parsed before any output is written, and the response is
 * gzip-compressed only when the request body arrived gzip-encoded.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

/// <summary>
/// Feed handler that allows npm to communicate with ProGet's bulk vulnerability reporting
/// endpoint</summary>
internal sealed class NpmAuditHandler : NpmFeedHandlerBase
{
    /// <summary>
    /// Relative URLs that npm calls for audits. The two bulk forms share one handler and the two
    /// quick forms are rejected.
    /// </summary>
    private const string BulkAuditUrl = "-/npm/v1/security/audits/bulk";
    private const string BulkAdvisoryUrl = "-/npm/v1/security/advisories/bulk";
    private const string QuickAuditUrl1 = "-/npm/v1/security/audits";
    private const string QuickAuditUrl2 = "-/npm/v1/security/audits/quick";

    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        // Returning false lets other npm handlers try the URL. Every other URL under this prefix
        // is treated as belonging to this handler.
        if (!relativeUrl.StartsWith("-/npm/v1/security"))
            return false;
        // This check runs before proxying, so a proxy URL has no effect while audit requests are
        // disabled.
        if (feed.FeedConfig.DisableAuditRequests)
            throw new NpmException(HttpStatusCode.NotImplemented, "ENOAUDIT", "npm Audit has been disabled on this feed. " +
                "To enable npm audit support on your npm feed, navigate to Manage Feed and enable npm audit in the npm audit settings.");

        if (!string.IsNullOrEmpty(feed.FeedConfig.AuditRequestProxyUrl))
        {
            NpmConnector connector;
            if (string.IsNullOrEmpty(feed.FeedConfig.AuditRequestProxyUrl))
                throw new NpmException(HttpStatusCode.NotImplemented, "ENOAUDIT", "ProGet does not support the NPM audit endpoint.");
            if (feed.FeedConfig.AuditRequestProxyUrl.StartsWith("connector://"))
            {
                string connName = feed.FeedConfig.AuditRequestProxyUrl["connector://".Length..];
                connector = feed.Connectors.FirstOrDefault(c => c.ConnectorName == connName)
                    ?? throw new HttpException(500, "AuditRequestProxyUrl contains an invalid npm connector name: " + connName);
            }
            else
            {
                connector = new NpmConnector(feed.FeedConfig.AuditRequestProxyUrl);
            }
            // The connector writes the proxied response, and the method then reports the request
            // as handled.
            await connector.ProxyRequestAsync(context, relativeUrl);
        }
        else
        {
            // Matching is exact. URLs under the prefix that match no case fall through and are
            // still reported as handled, without a body being written here.
            switch (relativeUrl)
            {
                case BulkAuditUrl:
                case BulkAdvisoryUrl:
                    HandleBulkAdvisory(context, feed);
                    return true;
                case QuickAuditUrl1:
                case QuickAuditUrl2:
                    throw new NpmException(HttpStatusCode.NotImplemented, "ENOAUDIT", "Only the newer bulk audit endpoint is supported; "
                        + "the legacy (quick audit) format is not supported. ");
            }
        }
        return true;
    }

    private static void HandleBulkAdvisory(AhHttpContext context, NpmFeed feed)
    {
        // A null FeedConfig counts as disabled here.
        if (!(feed.FeedConfig?.VulnerabilitiesEnabled ?? false))
            throw new NpmException(HttpStatusCode.NotImplemented, "ENOAUDIT", "Vulnerability blocking has not been enabled in your npm feed. To enable vulnerability blocking on your npm feed, navigate to Manage Feed and enable vulnerability display and blocking in your feed features. See our Vulnerability Scanning & Blocking documentation (https://docs.example/docs/proget-sca-vulnerabilities) for more information.");

        // Filled from the request body below before writeOutput reads it, since the local function
        // captures this list.
        List<NpmPackageInfo> packages = [];

        // Writes a single JSON object whose property names come from the parsed package ids, not
        // the raw request names.
        void writeOutput(Stream stream)
        {
            using (Utf8JsonWriter writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                foreach (var package in packages)
                {
                    writer.WritePropertyName(package.PackageId.ToString());
                    if (!feed.FeedConfig.VulnerabilitiesEnabled)
                    {
                        writer.WriteStartArray();
                        writer.WriteEndArray();
                        continue;
                    }

                    PackageNameId pgid = new PackageNameId(FeedType.Npm, package.PackageId.Name, package.PackageId.Scope);
                    // A vulnerability is kept when its affected range includes any requested
                    // version. For example, versions [1.0.0, 2.0.0] against a range below 1.5.0
                    // keep it because 1.0.0 matches.
                    var vuls = VulnerabilityMan.GetVulnerabilitiesForPackageName(pgid).Where(vul => package.Versions.Any(ver => vul.AffectedVersions.IsVersionAffected(ver))).ToList();

                    writer.WriteStartArray();
                    // On the free edition or with an invalid license, a package with any matching
                    // vulnerability gets one fixed placeholder advisory (score 10, critical,
                    // vulnerable_versions *) instead of its real advisories.
                    if (LicensingInformation.IsFreeEditionOrInvalid && vuls.Count > 0)
                    {
                        writer.WriteStartObject();
                        writer.WritePropertyName("cvss");
                        writer.WriteStartObject();
                        writer.WriteNumber("score", 10);
                        writer.WriteEndObject();
                        writer.WritePropertyName("cwe");
                        writer.WriteStartArray();
                        writer.WriteEndArray();
                        writer.WriteString("id", "1000");
                        writer.WriteString("severity", "critical");
                        writer.WriteString("title", "You're using a vulnerable npm Package, but ProGet Free edition limits vulnerability information displayed in npm audit.");
                        writer.WriteString("url", Privobex.SDK.BaseUrl.TrimEnd('/') + VulnerabilityDetailsFreePage.BuildUrl());
                        writer.WriteString("vulnerable_versions", "*");
                        writer.WriteEndObject();
                        writer.WriteEndArray();
                        continue;
                    }

                    foreach (VulnerabilityMan.PackageVulnerability vul in vuls)
                    {
                        // Advisories whose severity maps to null are left out of the array
                        // entirely.
                        string? severity = MapSeverity(vul.VulnerabilityInfo);
                        if (severity == null)
                            continue;

                        writer.WriteStartObject();
                        // The cvss object is written only when a numeric score exists.
                        if (vul.VulnerabilityInfo.Score is decimal score)
                        {
                            writer.WritePropertyName("cvss");
                            writer.WriteStartObject();
                            writer.WriteNumber("score", score);
                            writer.WriteString("vectorString", vul.VulnerabilityInfo.CVSSScore_Text);
                            writer.WriteEndObject();
                        }
                        writer.WritePropertyName("cwe");
                        writer.WriteStartArray();
                        writer.WriteEndArray();
                        // The id joins the database id, the assessment type id and the assessment
                        // name, falling back to Unassessed when the name is null.
                        writer.WriteString("id", $"{vul.VulnerabilityInfo.Pgvd_Id}:{vul.VulnerabilityInfo.AssessmentType_Id}:{vul.VulnerabilityInfo.AssessmentType_Name ?? "Unassessed"}");
                        writer.WriteString("severity", severity);
                        // The title starts with the assessment name in brackets. It appends a
                        // colon and the summary only when the summary is not blank.
                        writer.WriteString("title", $"[{vul.VulnerabilityInfo.AssessmentType_Name ?? "Unassessed"}] {vul.VulnerabilityInfo.PgvdId_Text}{(string.IsNullOrWhiteSpace(vul.VulnerabilityInfo.Summary_Text) ? string.Empty : ": " + vul.VulnerabilityInfo.Summary_Text)}");
                        writer.WriteString("url", $"{Privobex.SDK.BaseUrl.TrimEnd('/')}{VulnerabilityDetailsPage.BuildUrl(vul.Id)}");
                        // Rewrites the range text into npm range syntax by plain string
                        // replacement. For a formatted range like "≥ 1.0.0 & < 1.2.3, ≥ 2.0.0 & <
                        // 2.1.0", this yields ">=1.0.0 <1.2.3 || >=2.0.0 <2.1.0".
                        string vulnerableVersions = vul.AffectedVersions.ToString("D").Replace("≥ ", ">=").Replace("< ", "<").Replace(" & ", " ").Replace(", ", " || ");
                        writer.WriteString("vulnerable_versions", vulnerableVersions);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();
            }
        }

        // Only a content-encoding value of gzip selects decompression; any other value is parsed
        // as plain JSON.
        if (context.Request.Headers["content-encoding"] == "gzip")
        {
            using (GZipStream stream = new GZipStream(context.Request.InputStream, CompressionMode.Decompress))
            using (var doc = JsonDocument.Parse(stream))
            {
                foreach (JsonProperty property in doc.RootElement.EnumerateObject())
                {
                    // Entries are parsed here, before any output, so a name or version that Parse
                    // rejects surfaces before the response is written.
                    packages.Add(new NpmPackageInfo(property.Name, property.Value.EnumerateArray().Select(p => p.ToString()).ToArray()));
                }
            }
        }
        else
        {
            using (var doc = JsonDocument.Parse(context.Request.InputStream))
            {
                foreach (JsonProperty property in doc.RootElement.EnumerateObject())
                {
                    packages.Add(new NpmPackageInfo(property.Name, property.Value.EnumerateArray().Select(p => p.ToString()).ToArray()));
                }
            }
        }

        context.Response.ContentType = "application/json; charset=utf-8";

        // The response is compressed only when the request was, mirroring the request's encoding.
        if (context.Request.Headers["content-encoding"] == "gzip")
        {
            context.Response.AppendHeader("Content-Encoding", "gzip");
            // Disposing the GZipStream writes the gzip trailer. With leaveOpen false, it also
            // disposes the response output stream.
            using (var stream = new GZipStream(context.Response.OutputStream, CompressionMode.Compress, false))
            {
                writeOutput(stream);
            }
        }
        else
        {
            writeOutput(context.Response.OutputStream);
        }
    }

    /// <summary>
    /// One request entry: the parsed package id and every listed version parsed as a semantic
    /// version.
    /// </summary>
    private sealed class NpmPackageInfo
    {
        public NpmPackageInfo(string name, string[] versions)
        {
            this.PackageId = NpmPackageId.Parse(name);
            this.Versions = versions.Select(v => PackageVersion<SemanticVersion2>.Parse(v)).ToArray();
        }
        public NpmPackageId PackageId { get; }
        public PackageVersion<SemanticVersion2>[] Versions { get; }
    }

    /// <summary>
    /// Severity_Code wins when set; otherwise ScoreSeverity_Text is used; otherwise withdrawn
    /// entries give null and the rest default to low. Null means the advisory is omitted. For
    /// example, code N returns null even if a score text exists, and an unrecognized code or text
    /// becomes low.
    /// </summary>
    private static string? MapSeverity(PgvdVulnerabilities_Extended vuln)
    {
        if (vuln.Severity_Code != null)
        {
            return vuln.Severity_Code switch
            {
                "E" => "critical",
                "W" => "high",
                "N" => null, // exclude these
                "C" => "low",
                _ => "low"
            };
        }
        if (!string.IsNullOrWhiteSpace(vuln.ScoreSeverity_Text))
        {
            return vuln.ScoreSeverity_Text switch
            {
                "Low" => "low",
                "Medium" => "moderate",
                "High" => "high",
                "Critical" => "critical",
                _ => "low"
            };
        }
        if (vuln.Withdrawn_Date != null)
            return null;
        return "low";
    }
}

/*
 * Answers Composer's security-advisories request by listing the known vulnerabilities for each
 * requested vendor/package name. The package names come from the "packages[]" query value, or,
 * when that gives none, from every form field whose key begins with "packages[". The response
 * object has one key per requested package. Each key holds an array of advisory objects, or an
 * empty array when vulnerabilities are turned off for the feed. A local mapSeverity function turns
 * stored severity data into Composer's severity words. Any other URL returns false without writing
 * anything.
 */
using System.Text.Json;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Composer;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Composer;

internal sealed class ComposerSecurityHandler : EndpointSubhandler<ComposerFeed>
{
    //https://getcomposer.org/doc/11-repositories.md#security-advisories

    private const string SecurityAPIUrl = "security-advisories";

    public override Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ComposerFeed feed, string relativeUrl)
    {
        // The checks run in a fixed order: Severity_Code first, then ScoreSeverity_Text, then the
        // withdrawn date, and "low" last. For example, a null code with the score text "Medium"
        // gives "moderate". A withdrawn entry only yields null when both severity fields are
        // empty, and null is written as a JSON null.
        string mapSeverity(PgvdVulnerabilities_Extended vuln)
        {
            //these are composer statuses, use db severity where available, else score assigned by assessment, else default low
            //try to determine based on ProGet Severity or ScoreSeverity, if that fails, return low
            if (vuln.Severity_Code != null)
            {
                return vuln.Severity_Code switch
                {
                    "E" => "critical",
                    "W" => "high",
                    "N" => null,
                    "C" => "low",
                    _ => "low"
                };
            }
            else if (!string.IsNullOrWhiteSpace(vuln.ScoreSeverity_Text))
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
            else if (vuln.Withdrawn_Date != null)
            {
                return null;
            }
            else { return "low"; }
        }

        // One trailing slash is tolerated, but the comparison is exact ordinal and case-sensitive,
        // unlike the other Composer endpoints.
        if (relativeUrl.TrimEnd('/').Equals(SecurityAPIUrl))
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedAccess, feed.FeedId);

            context.Response.ContentType = "application/json";

            // A query such as "packages[]=a/b,c/d" yields two names. Blank pieces are dropped and
            // whitespace is trimmed.
            var requestedPackages = context.Request.QueryString["packages[]"]?.Split(",", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            if (requestedPackages == null || requestedPackages.Length == 0)
            {
                //try reading form values instead (server code likes to encode as form date instead of QS)
                List<string> tempAdvisories = [];
                // Each matching form value is taken whole and is not split on commas, unlike the
                // query-string value above.
                foreach (var k in context.Request.Form.AllKeys.Where(k => k.StartsWith("packages[", StringComparison.OrdinalIgnoreCase)))
                {
                    tempAdvisories.Add(context.Request.Form[k]);
                }
                requestedPackages = tempAdvisories.ToArray();
            }

            using var json = new Utf8JsonWriter(context.Response.OutputStream);
            json.WriteStartObject();
            json.WritePropertyName("advisories");
            var proGetUrl = new Uri(feed.ProGetBaseUrl);
            // Only the scheme, host and port are kept, always with an explicit port such as
            // ":443", so any path in the feed's base URL is left out of the vulnerability links.
            var baseUrl = $"{proGetUrl.Scheme}://{proGetUrl.Host}:{proGetUrl.Port}";

            json.WriteStartObject();
            foreach (var reqPackage in requestedPackages ?? [])
            {
                json.WritePropertyName(reqPackage);
                json.WriteStartArray();

                // A feed with no config counts as enabled. When the feed turns vulnerabilities
                // off, the package key is still written but its array stays empty.
                if (feed.FeedConfig?.VulnerabilitiesEnabled ?? true)
                {
                    // The name is split at the first slash only: "vendor/pkg" gives group "vendor"
                    // and name "pkg", passed as name then group.
                    var splitIdx = reqPackage.Split("/", 2);
                    var vulns = VulnerabilityMan.GetVulnerabilitiesForPackageName(new PackageNameId(FeedType.Composer, splitIdx[1], splitIdx[0]));

                    foreach (var vuln in vulns)
                    {
                        json.WriteStartObject();
                        // The same identifier fills advisoryId, remoteId and both source entries,
                        // so every advisory is keyed by that one value.
                        json.WriteString("advisoryId", vuln.PgvdId);
                        json.WriteString("packageName", reqPackage);
                        json.WriteString("remoteId", vuln.PgvdId);
                        json.WriteString("title", $"[{vuln.VulnerabilityInfo.AssessmentType_Name ?? "Unassessed"}] {vuln.VulnerabilityInfo.PgvdId_Text}{(string.IsNullOrWhiteSpace(vuln.VulnerabilityInfo.Summary_Text) ? string.Empty : ": " + vuln.VulnerabilityInfo.Summary_Text)}"); //cant be null
                        var vulnLink = new UriBuilder(baseUrl + VulnerabilityDetailsPage.BuildUrl(vuln.Id));
                        json.WriteString("link", vulnLink.ToString());
                        json.WriteString("cve", vuln.VulnerabilityInfo.CveId_Text);
                        json.WriteString("affectedVersions", vuln.AffectedVersions.ToString("C"));
                        json.WriteString("source", "ProGet");
                        json.WriteString("reportedAt", vuln.VulnerabilityInfo.Modified_Date);
                        // Here the full feed base URL is used, path included, unlike the link
                        // above.
                        json.WriteString("composerRepository", feed.ProGetBaseUrl);
                        json.WriteString("severity", mapSeverity(vuln.VulnerabilityInfo));

                        json.WritePropertyName("sources");
                        json.WriteStartArray();
                        json.WriteStartObject();
                        json.WriteString("name", "ProGet");
                        json.WriteString("remoteId", vuln.PgvdId);
                        json.WriteEndObject();
                        json.WriteStartObject();
                        json.WriteString("name", "PrivobexSecurityLabs");
                        json.WriteString("remoteId", vuln.PgvdId);
                        json.WriteEndObject();
                        json.WriteEndArray();

                        json.WriteEndObject();
                    }
                }

                json.WriteEndArray();
            }
            json.WriteEndObject();
            json.WriteEndObject();
            // The work is all synchronous, so a finished task is returned. True tells the feed
            // handler that this subhandler produced the response.
            return Task.FromResult(true);
        }
        else
            return Task.FromResult(false);
    }
}

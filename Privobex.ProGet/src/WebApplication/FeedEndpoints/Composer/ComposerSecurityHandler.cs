/*
 * Answers Composer's security-advisories request for a feed, reporting for each requested package
 * name the vulnerabilities known for it and their severity. The package names come from the
 * packages[] query value, or from packages[...] form fields when the query yields none. For each
 * name the vulnerability store is queried, and each entry's feed-specific assessment decides the
 * reported severity. Entries whose severity code is not one of four known codes are left out. The
 * response is streamed as one JSON object keyed by package name, and any other URL returns false.
 */
using System.Text.Json;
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
    private const string SecurityAPIUrl = "security-advisories";

    public override Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ComposerFeed feed, string relativeUrl)
    {
        // Only a trailing slash is trimmed, and the comparison is ordinal, so the path must match
        // in case.
        if (relativeUrl.TrimEnd('/').Equals(SecurityAPIUrl))
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.ViewFeed, feed.FeedId);

            context.Response.ContentType = "application/json";

            // A single packages[] query value may list several names separated by commas; empty
            // entries are dropped and whitespace is trimmed.
            var packages = context.Request.QueryString["packages[]"]?.Split(",", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (packages == null || packages.Length == 0)
            {
                var packageList = new List<string>();

                // Composer sometimes sends the package names in the body as a form instead of the query string
                foreach (var k in context.Request.Form.AllKeys.Where(k => k.StartsWith("packages[", StringComparison.OrdinalIgnoreCase)))
                {
                    // Each matching form field contributes its whole value as one name, with no
                    // comma splitting.
                    packageList.Add(context.Request.Form[k]!);
                }

                packages = packageList.ToArray();
            }

            using (var writer = new Utf8JsonWriter(context.Response.OutputStream))
            {
                writer.WriteStartObject();

                writer.WritePropertyName("advisories");
                var feedUri = new Uri(feed.ProGetBaseUrl);
                // Only scheme, host and port are kept, and the port is always written; for an
                // https feed on the default port this ends in :443, and the feed's path is dropped
                // before the details page path is appended.
                var baseUri = $"{feedUri.Scheme}://{feedUri.Host}:{feedUri.Port}";

                writer.WriteStartObject();
                foreach (var package in packages ?? Array.Empty<string>())
                {
                    // Every requested name gets an array, which stays empty when scanning is off
                    // or no advisory qualifies.
                    writer.WritePropertyName(package);
                    writer.WriteStartArray();

                    // A feed with no configuration is treated as having vulnerability scanning
                    // enabled.
                    if (feed.FeedConfig?.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning) ?? true)
                    {
                        // Names are split at the first slash only; the vendor part is passed as
                        // the group and the remainder as the package name.
                        var split = package.Split("/", 2);

                        var results = VulnerabilityMan.EnumerateVulnerabilitiesForPackageName(new PackageNameId(FeedType.Composer, split[1], split[0]));

                        foreach (var vuln in results)
                        {
                            var assessment = vuln.GetAssessment(new FeedId(feed.FeedId, feed.FeedName));
                            // Single-letter severity codes map to the words written below. Any
                            // other code, including null, yields null, and that advisory is
                            // skipped entirely.
                            var sev = assessment.EmittedSeverity switch
                            {
                                "C" => "Critical",
                                "H" => "High",
                                "M" => "Medium",
                                "L" => "Low",
                                _ => null
                            };

                            if (sev is null)
                                continue;

                            writer.WriteStartObject();

                            // advisoryId, packageName, remoteId, title, cve, affectedVersions, description, link, source, severity, reportedAt

                            writer.WriteString("advisoryId", vuln.PgvdId);
                            // packageName echoes the requested string as sent, not a normalized
                            // name.
                            writer.WriteString("packageName", package);
                            writer.WriteString("remoteId", vuln.PgvdId);
                            // The title reads "[assessment name] id: summary". "Unassessed" stands
                            // in when there is no name, and the colon part is dropped when the
                            // summary is blank, giving "[Unassessed] id".
                            writer.WriteString("title", $"[{assessment?.Name ?? "Unassessed"}] {vuln.PgvdId}{(string.IsNullOrWhiteSpace(vuln.Summary) ? string.Empty : ": " + vuln.Summary)}");

                            var linkUri = new UriBuilder(baseUri + VulnerabilityDetailsPage.BuildUrl(vuln.PgvdId));
                            writer.WriteString("link", linkUri.ToString());

                            writer.WriteString("cve", vuln.CveId);
                            // Affected versions come from the vulnerability's first package entry,
                            // formatted with the "C" format string.
                            writer.WriteString("affectedVersions", vuln.Packages.FirstOrDefault().AffectedVersions.ToString("C"));
                            writer.WriteString("source", "ProGet");
                            writer.WriteString("reportedAt", vuln.Modified);
                            writer.WriteString("composerRepository", feed.ProGetBaseUrl);
                            writer.WriteString("severity", sev);

                            // Two source entries are written, and both carry the same
                            // vulnerability id as their remoteId.
                            writer.WritePropertyName("sources");
                            writer.WriteStartArray();

                            writer.WriteStartObject();
                            writer.WriteString("name", "ProGet");
                            writer.WriteString("remoteId", vuln.PgvdId);
                            writer.WriteEndObject();

                            writer.WriteStartObject();
                            writer.WriteString("name", "PrivobexSecurityLabs");
                            writer.WriteString("remoteId", vuln.PgvdId);
                            writer.WriteEndObject();

                            writer.WriteEndArray();

                            writer.WriteEndObject();
                        }

                    }

                    writer.WriteEndArray();
                }
                writer.WriteEndObject();

                writer.WriteEndObject();
            }

            return Task.FromResult(true);
        }

        return Task.FromResult(false);
    }
}

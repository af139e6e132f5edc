/*
 * Serves a Terraform module registry on top of a feed. Each request is first authenticated, either
 * from a bearer key or from an encrypted ticket in the query string. Its relative URL is then
 * matched against two patterns: one lists a module's versions as JSON, the other resolves a single
 * version. The download step replies with a header pointing at content.zip and carries a ticket,
 * so the follow-up request can authenticate without the header. Content is sent as the raw
 * package, or as a zip rebuilt from the package's "package/" folder. A nested handler answers
 * service discovery by mapping modules.v1 to /terraform.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Terraform;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Terraform;

internal sealed partial class TerraformFeedHandler : CanonicalFeedHandler<TerraformFeed>
{
    public static readonly TerraformFeedHandler Instance = new();
    public override string FeedUrlPattern => "/terraform/";
    protected override string FeedNameSeparator => "__";

    /// <summary>
    /// A bearer header takes precedence over a ticket. A ticket that fails to decrypt or has
    /// expired is ignored, and the request continues without a key.
    /// </summary>
    protected override WebApiContext CreateWebApiContext(AhHttpContext context, TerraformFeed feed, string relativeUrl)
    {
        var auth = context.Request.Headers["Authorization"];
        if (auth != null && auth.StartsWith("Bearer "))
            return WebApiContext.CreateFromKey(context, auth["Bearer ".Length..], true);

        if (!string.IsNullOrEmpty(context.Request.QueryString["ticket"]))
        {
            try
            {
                var ticket = AhAuthentication.Decrypt(context.Request.QueryString["ticket"]!);
                if (!ticket.Expired)
                    return WebApiContext.CreateFromKey(context, ticket.Name, true);
            }
            catch
            {
            }
        }

        return WebApiContext.CreateWithoutKey(context);
    }

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, TerraformFeed feed, string relativeUrl)
    {
        context.Request.EnsureMethod("GET", "HEAD");
        // Download rights on this feed are required for every endpoint below, including the
        // version listing.
        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedAccess_Download, feed.FeedId);

        // Example: "ns1/mod/prov/versions" gives ns=ns1, nm=mod, pv=prov and produces
        // {"modules":[{"versions":[{"version":"..."}]}]}.
        if (TryGetValues(ListModuleVersionsRegex(), relativeUrl, out var listGroups))
        {
            var moduleVersions = feed.GetModuleVersionsAsync(listGroups["ns"], listGroups["nm"], listGroups["pv"], context.CancellationToken);

            using var writer = new Utf8JsonWriter(context.Response.OutputStream);
            writer.WriteStartObject();

            writer.WriteStartArray("modules");
            writer.WriteStartObject();

            writer.WriteStartArray("versions");
            // Versions are written as the feed yields them, so the response is produced while the
            // feed is still being read.
            await foreach (var module in moduleVersions)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("version");
                writer.WriteStringValue(module.Version.OriginalString);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();

            writer.WriteEndObject();
            writer.WriteEndArray();

            writer.WriteEndObject();
        }
        else if (TryGetValues(DownloadModuleVersionRegex(), relativeUrl, out var downloadGroups))
        {
            var module = await feed.GetModuleAsync(downloadGroups["ns"], downloadGroups["nm"], downloadGroups["pv"], downloadGroups["ver"], context.CancellationToken) ?? throw new HttpException(404, "Module not found");
            // The "download" command sends no body; it only tells the client where the content
            // lives.
            if (downloadGroups["cmd"] == "download")
            {
                var auth = context.Request.Headers["Authorization"];
                string? queryString;
                if (auth != null && auth.StartsWith("Bearer "))
                    queryString = "?ticket=" + AhAuthentication.Encrypt(new AhAuthenticationTicket(auth["Bearer ".Length..], true, 5));
                else
                    queryString = null;

                context.Response.StatusCode = 204;
                context.Response.AddHeader("X-Terraform-Get", "./content.zip" + queryString);
                return;
            }

            var sourceStream = await feed.DownloadPackageAsync(module, apiContext, OpenPackageOptions.Default, context.CancellationToken) ?? throw new HttpException(404, "Module content not found");

            // content.upack returns the stored package unchanged, and its length is reported only
            // when the stream can seek.
            if (downloadGroups["cmd"] == "content.upack")
            {
                await context.Response.TransmitStreamAsync(sourceStream, module.FileName, "application/zip", sourceStream.CanSeek ? sourceStream.Length : null);
                return;
            }

            using var sourceZip = new ZipArchive(sourceStream, ZipArchiveMode.Read);
            using var tempStream = TemporaryStream.Create(sourceStream.CanSeek ? sourceStream.Length : null);
            // leaveOpen is true so that disposing the archive writes its central directory while
            // tempStream stays usable for sending.
            using (var targetZip = new ZipArchive(tempStream, ZipArchiveMode.Create, true))
            {
                foreach (var entry in sourceZip.Entries)
                {
                    var normalizedEntryName = entry.FullName.Replace('\\', '/');

                    const string entryPrefix = "package/";
                    // Only entries inside "package/" are kept, with that prefix removed; for
                    // example "package\main.tf" becomes "main.tf". The bare folder entry and
                    // anything outside the folder are dropped.
                    if ((normalizedEntryName.Length <= entryPrefix.Length) || !normalizedEntryName.StartsWith(entryPrefix, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var newEntry = targetZip.CreateEntry(normalizedEntryName[entryPrefix.Length..]);
                    newEntry.LastWriteTime = entry.LastWriteTime;

                    using var input = entry.Open();
                    using var output = newEntry.Open();
                    input.CopyTo(output);
                }
            }

            // Writing the archive left the position at the end, so it is rewound before
            // transmitting.
            tempStream.Position = 0;
            await context.Response.TransmitStreamAsync(tempStream, $"{module.Name}-{module.Version}.zip", "application/zip", tempStream.Length);
        }
        else
        {
            throw new HttpException(404, "Endpoint not found.");
        }
    }

    private static bool TryGetValues(Regex regex, string relativeUrl, [MaybeNullWhen(false)] out IReadOnlyDictionary<string, string> groups)
    {
        var match = regex.Match(relativeUrl);

        // The dictionary is keyed by group name and also contains the whole-match group "0".
        groups = match.Success
            ? match.Groups.Keys.ToDictionary(k => k, k => match.Groups[k].Value)
            : null;

        return groups != null;
    }

    [GeneratedRegex(@"^(?<ns>[^/]+)/(?<nm>[^/]+)/(?<pv>[^/]+)/versions$", RegexOptions.IgnoreCase)]
    private static partial Regex ListModuleVersionsRegex();

    /// <summary>
    /// cmd selects one of the three actions handled in ProcessRequestAsync.
    /// </summary>
    [GeneratedRegex(@"^(?<ns>[^/]+)/(?<nm>[^/]+)/(?<pv>[^/]+)/(?<ver>[^/]+)/(?<cmd>(download|content.zip|content.upack))", RegexOptions.IgnoreCase)]
    private static partial Regex DownloadModuleVersionRegex();

    [AuthenticationNotRequired]
    [CanonicalUrl("/.well-known/terraform.json")]
    public sealed class TerraformServiceDiscoveryHandler : SimpleHandler
    {
        protected override void ProcessRequest(AhHttpContext context)
        {
            context.Response.ContentType = "application/json";
            context.Response.Write("{\"modules.v1\":\"/terraform\"}");
        }
    }
}

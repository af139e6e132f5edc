/*
 * Serves the Terraform module registry protocol for a feed: version listings, download redirects
 * and module archives. CreateWebApiContext picks the caller's identity from a Bearer header or a
 * ticket query parameter. ProcessRequestAsync checks read access, matches the relative URL against
 * the two generated regexes and dispatches on the result. A download answers with an
 * X-Terraform-Get pointer whose ticket authenticates the follow-up archive fetch, and the nested
 * handler serves the discovery document.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.IO;
using Privobex.IO.Compression.Zip;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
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
    /// Identity is taken in a fixed order: a Bearer header wins, then a ticket query string, then
    /// an anonymous context. The ticket branch serves archive URLs built by the download command,
    /// which arrive with no header.
    /// </summary>
    protected override WebApiContext CreateWebApiContext(AhHttpContext context, TerraformFeed feed, string relativeUrl)
    {
        string authHeader = context.Request.Headers["Authorization"];
        if (authHeader != null && authHeader.StartsWith("Bearer "))
            return WebApiContext.CreateFromKey(context, authHeader["Bearer ".Length..], true);

        if (!string.IsNullOrEmpty(context.Request.QueryString["ticket"]))
        {
            try
            {
                // A ticket that fails to decrypt or has expired is ignored, so the request falls
                // through to the anonymous context instead of failing.
                var ticket = AhAuthentication.Decrypt(context.Request.QueryString["ticket"]);
                if (!ticket.Expired)
                    return WebApiContext.CreateFromKey(context, ticket.Name, true);
            }
            catch { }
        }

        return WebApiContext.CreateWithoutKey(context);
    }

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, TerraformFeed feed, string relativeUrl)
    {
        // Only reads are served, and the ReadPackage check runs before any URL matching or module
        // lookup.
        context.Request.EnsureMethod("GET", "HEAD");
        apiContext.ValidatePrivileges(ProGetSecuredTask.ReadPackage, feed.FeedId);

        if (TryMatchGroups(ListModuleVersionsRegex, out var groups))
        {
            var moduleVersions = feed.GetModuleVersionsAsync(groups["ns"], groups["nm"], groups["pv"], context.CancellationToken);
            await OutputJsonAsync(moduleVersions);
        }
        else if (TryMatchGroups(DownloadModuleVersionRegex, out var download))
        {
            var module = await feed.GetModuleAsync(download["ns"], download["nm"], download["pv"], download["ver"], context.CancellationToken)
                ?? throw new HttpException(404, "Module not found");

            // The download command returns no body, only status 204 and an X-Terraform-Get header
            // pointing at the sibling content.zip URL. A Bearer key, if sent, is wrapped in an
            // encrypted ticket and appended as a query string, so the relative fetch authenticates
            // through CreateWebApiContext.
            if (download["cmd"] == "download")
            {
                string authIndicator;
                string authHeader = context.Request.Headers["Authorization"];
                if (authHeader != null && authHeader.StartsWith("Bearer "))
                {
                    var ticket = new AhAuthenticationTicket(authHeader["Bearer ".Length..], true, 5);
                    authIndicator = "?ticket=" + AhAuthentication.Encrypt(ticket);
                }
                else
                {
                    authIndicator = null;
                }

                context.Response.StatusCode = 204;
                context.Response.AddHeader("X-Terraform-Get", $"./content.zip{authIndicator}");
                return;
            }

            var content = await feed.DownloadPackageAsync(module, apiContext, default, null, context.CancellationToken)
                ?? throw new HttpException(404, "Module content not found");

            // content.upack streams the stored package unchanged; any other matched command, such
            // as content.zip, rebuilds the archive.
            if (download["cmd"] == "content.upack")
            {
                await context.Response.TransmitStreamAsync(content, module.FileName, "application/zip", content.CanSeek ? content.Length : null);
            }
            else
            {
                using var sourceZip = new ZipArchive(content, ZipArchiveMode.Read);
                // The source length, when known, is used as the size hint, since the output is never
                // larger than the source apart from overhead.
                using var tempStream = TemporaryStream.Create(content.CanSeek ? content.Length : 0);
                // leaveOpen is true so that disposing this archive writes its central directory
                // while tempStream stays usable for the rewind below.
                using (var targetZip = new ZipArchive(tempStream, ZipArchiveMode.Create, true))
                {
                    foreach (var entry in sourceZip.Entries)
                    {
                        // Only entries under package/ are kept, with backslashes normalized and
                        // the prefix removed, so package\modules\a.tf becomes modules/a.tf. The
                        // bare package/ entry and anything outside it are dropped, and the prefix
                        // test ignores case.
                        var fileName = entry.FullName.Replace('\\', '/');
                        if (fileName.Length <= "package/".Length || !fileName.StartsWith("package/", StringComparison.OrdinalIgnoreCase))
                            continue;

                        var targetEntry = targetZip.CreateEntry(fileName["package/".Length..]);
                        targetEntry.LastWriteTime = entry.LastWriteTime;
                        using var sourceStream = entry.Open();
                        using var targetStream = targetEntry.Open();
                        sourceStream.CopyTo(targetStream);
                    }
                }

                // Rewound so that transmission starts at the first byte of the finished archive.
                tempStream.Position = 0;
                await context.Response.TransmitStreamAsync(tempStream, $"{module.Name}-{module.Version}.zip", "application/zip", tempStream.Length);
            }
        }
        else
        {
            throw new HttpException(404, "Endpoint not found.");
        }

        // Turns a successful match into a map from group name to captured value; on failure groups
        // is null and false is returned.
        bool TryMatchGroups(Func<Regex> regex, [MaybeNullWhen(false)] out IReadOnlyDictionary<string, string> groups)
        {
            var match = regex().Match(relativeUrl);
            groups = match.Success ? match.Groups.Keys.ToDictionary(k => k, k => match.Groups[k].Value) : null;
            return groups != null;
        }

        // Writes the shape {"modules":[{"versions":[{"version":"1.2.0"}, ...]}]}, streaming
        // versions as they arrive, so an empty sequence yields an empty versions array. Disposing
        // the writer flushes it to the output stream.
        async Task OutputJsonAsync(IAsyncEnumerable<ITerraformModule> moduleVersions)
        {
            using var writer = new Utf8JsonWriter(context.Response.OutputStream);
            writer.WriteStartObject();
            writer.WriteStartArray("modules");
            writer.WriteStartObject();
            writer.WriteStartArray("versions");
            await foreach (var moduleVersion in moduleVersions)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("version");
                writer.WriteStringValue(moduleVersion.Version.OriginalString);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
    }

    [GeneratedRegex("^(?<ns>[^/]+)/(?<nm>[^/]+)/(?<pv>[^/]+)/versions$", RegexOptions.IgnoreCase)]
    private static partial Regex ListModuleVersionsRegex();
    /// <summary>
    /// Unlike the listing pattern this one has no end anchor, so text after the command segment is
    /// still accepted.
    /// </summary>
    [GeneratedRegex("^(?<ns>[^/]+)/(?<nm>[^/]+)/(?<pv>[^/]+)/(?<ver>[^/]+)/(?<cmd>(download|content.zip|content.upack))", RegexOptions.IgnoreCase)]
    private static partial Regex DownloadModuleVersionRegex();

    [AuthenticationNotRequired]
    [CanonicalUrl("/.well-known/terraform.json")]
    public sealed class TerraformServiceDiscoveryHandler : SimpleHandler
    {
        /// <summary>
        /// Answers without authentication, telling clients that the modules API is rooted at
        /// /terraform.
        /// </summary>
        protected override void ProcessRequest(AhHttpContext context)
        {
            context.Response.ContentType = "application/json";
            context.Response.Write("{\"modules.v1\":\"/terraform\"}");
        }
    }
}

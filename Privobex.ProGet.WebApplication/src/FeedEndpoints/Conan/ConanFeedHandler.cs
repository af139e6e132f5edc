/*
 * Serves the Conan client's HTTP API for one feed. A few fixed paths (ping, credential check,
 * login, recipe search) are answered directly. Every path under v2/conans/<four segments>/ is
 * split by ParseUrl into recipe revision, package id, package revision, file name and a search
 * flag, then dispatched to a JSON writer or to a file download or upload depending on which parts
 * are present. WriteBearerToken returns either the raw API key (user name "api") or the Basic
 * credentials protected with EncryptionKey and Base64-encoded, and CreateWebApiContext accepts
 * either form as a Bearer token on later requests. Every request first needs the package-select
 * privilege, and downloads and uploads check their own privilege on top of it.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Conan;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Security;
namespace Privobex.ProGet.WebApplication.FeedEndpoints.Conan;

internal sealed partial class ConanFeedHandler : FeedHandler<ConanFeed>
{
    public static readonly ConanFeedHandler Instance = new();

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ConanFeed feed, string relativeUrl)
    {
        // Checked before the switch, so even ping and authenticate require the feed's
        // package-select privilege.
        apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_SelectPackages, feed.FeedId);
        switch (relativeUrl)
        {
            case "v1/ping":
                // The ping response is only this capabilities header, with no body.
                context.Response.AppendHeader("X-Conan-Server-Capabilities", "complex_search,revisions");
                break;

            // Reaching this case means the privilege check above passed, so an empty success
            // response is the whole answer.
            case "v2/users/check_credentials":
                break;

            case "v2/users/authenticate":
                WriteBearerToken(context);
                break;

            case "v2/conans/search":
                await WriteSearchResultsAsync(context, feed);
                break;

            default:
                // Example: for "v2/conans/name/1.0/user/channel/revisions/abc/files", group 1 is
                // "name/1.0/user/channel" and the text after the match ("revisions/abc/files")
                // goes to ParseUrl.
                var m = RootUrlRegex().Match(relativeUrl);
                if (m.Success)
                {
                    var id = ConanPackageId.ParseFromUrl(m.Groups[1].ValueSpan);
                    var args = ParseUrl(relativeUrl[m.Length..]);

                    // Case order matters because later cases assume the earlier ones have failed;
                    // for instance, the file case only sees args whose Recipe is a real revision.
                    switch (args)
                    {
                        // "revisions" yields all-null args and lists recipe revisions;
                        // ".../packages/<id>/revisions" yields a package with no package revision
                        // and no file and lists that package's revisions.
                        case { Recipe: null }:
                        case { Package: not null, PackageRev: null, File: null }:
                            await WriteRevisionsAsync(context, feed, id, args.Recipe, args.Package);
                            break;

                        // NullIf turns a recipe "latest" into null so the callee fetches the
                        // latest recipe revision; a package "latest" keeps the real recipe
                        // revision and package id.
                        case var _ when args is { Recipe: "latest" } or { PackageRev: "latest" }:
                            await WriteLatestRevisionAsync(context, feed, id, args.Recipe.NullIf("latest"), args.Package);
                            break;

                        case var _ when args.File is not null:
                            // Only GET, HEAD and PUT are dispatched for a file path.
                            switch (context.Request.HttpMethod)
                            {
                                case "GET" or "HEAD":
                                    await DownloadFileAsync(context, apiContext, feed, id, args.Recipe, args.File, args.Package, args.PackageRev);
                                    break;

                                case "PUT":
                                    await UploadFileAsync(context, apiContext, feed, id, args.Recipe, args.File, args.Package, args.PackageRev);
                                    break;
                            }
                            break;

                        case var _ when args.Search:
                            await WriteRevisionSearchListAsync(context, feed, id, args.Recipe);
                            break;

                        // What remains here is the "files" listing, either for a recipe revision
                        // or for a package revision.
                        default:
                            await WriteFileListAsync(context, feed, id, args.Recipe, args.Package, args.PackageRev);
                            break;
                    }
                }
                else
                {
                    throw new HttpException(404, "No API implemented at this URL.");
                }
                break;
        }
    }

    /// <summary>
    /// A base context that already carries key data wins; otherwise a Bearer token is tried first
    /// as a plain API key, then as a protected token issued by WriteBearerToken.
    /// </summary>
    protected override WebApiContext CreateWebApiContext(AhHttpContext context, ConanFeed feed, string relativeUrl)
    {
        var apiContext = base.CreateWebApiContext(context, feed, relativeUrl);
        if (apiContext.KeyData is not null)
            return apiContext;

        var auth = context.Request.Headers["Authorization"];
        if (auth is not null && auth.StartsWith("Bearer "))
        {
            var key = auth["Bearer ".Length..];

            if (WebApiContext.TryCreateFromKey(context, key, useOld: false, out apiContext))
                return apiContext;

            // The token is Base64 of EncryptionKey-protected "user:password" bytes, so this undoes
            // WriteBearerToken. Any exception here (bad Base64, unprotect failure, no colon so
            // parts[1] is out of range) is swallowed, and control falls to the keyless fallback.
            try
            {
                string?[] parts = PrivobexLib.UTF8Encoding.GetString(EncryptionKey.Unprotect(Convert.FromBase64String(key))).Split(':', 2);
                apiContext = WebApiContext.TryCreateForPseudoKey(context, parts[0], parts[1], useOld: false);
                if (apiContext is not null)
                    return apiContext;
            }
            catch
            {
            }
        }

        // If neither attempt produced a context, a keyless one is returned.
        return apiContext ?? WebApiContext.CreateWithoutKey(context);
    }

    private static void WriteBearerToken(AhHttpContext context)
    {
        // for login requests, actual authentication will be handled by the security http module, we only need to write back the API key that the client can use
        // to authenticate for future requests

        var auth = context.Request.Headers["Authorization"];
        // The Basic scheme is matched case-insensitively, while CreateWebApiContext matches
        // "Bearer " case-sensitively.
        if (string.IsNullOrWhiteSpace(auth) || !auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            throw new HttpException(400, "Basic Authorization header expected.");

        var credBytes = Convert.FromBase64String(auth["Basic ".Length..].Trim());

        var parts = PrivobexLib.UTF8Encoding.GetString(credBytes).Split(':', 2);
        // With user name "api", in any case, the password is an API key and is returned verbatim,
        // so later Bearer requests succeed via TryCreateFromKey. Any other user gets the raw
        // credential bytes protected and Base64-encoded, which CreateWebApiContext decodes back
        // into a pseudo key.
        if (parts[0].Equals("api", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.Write(parts[1]);
        }
        else
        {
            context.Response.Write(Convert.ToBase64String(EncryptionKey.Protect(credBytes)));
        }
    }

    private static async Task WriteLatestRevisionAsync(AhHttpContext context, ConanFeed feed, ConanPackageId id, string? recipeRevision, string? packageId)
    {
        context.Request.EnsureMethod("GET", "HEAD");

        ConanRevision? rev;
        // A null recipe revision asks for the newest recipe revision of id; otherwise the newest
        // package revision inside that recipe revision, which needs packageId.
        if (recipeRevision == null)
        {
            rev = await feed.GetLatestRecipeRevisionAsync(id, context.CancellationToken);
        }
        else
        {
            ArgumentNullException.ThrowIfNull(packageId);
            rev = await feed.GetLatestPackageRevisionAsync(id, recipeRevision, packageId, context.CancellationToken);
        }

        // The 404 is raised before the output stream is opened, so no partial JSON is sent.
        if (rev == null)
            throw new HttpException(404, "Package not found.");

        using var output = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(output);
        context.Response.ContentType = "application/json";

        writer.WriteStartObject();
        writer.WriteString("revision", rev.Revision);
        // Millisecond precision; the "+0000" offset is literal text, not derived from the value.
        writer.WriteString("time", rev.Time.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'+0000'"));
        writer.WriteEndObject();
    }
    private static async Task WriteRevisionsAsync(AhHttpContext context, ConanFeed feed, ConanPackageId id, string? recipeRevision, string? packageId)
    {
        context.Request.EnsureMethod("GET", "HEAD");

        // For package revisions this becomes "<ref>#<recipe revision>:<package id>"; for example,
        // recipe revision "abc" and package "def" give "<ref>#abc:def".
        var reference = id.ToString("F");

        List<ConanRevision> revisions;
        if (recipeRevision == null)
        {
            revisions = await feed.ListRecipeRevisionsAsync(id, context.CancellationToken).ToListAsync();
        }
        else
        {
            ArgumentNullException.ThrowIfNull(packageId);
            revisions = await feed.ListPackageRevisionsAsync(id, recipeRevision, packageId, context.CancellationToken).ToListAsync();
            reference = $"{reference}#{recipeRevision}:{packageId}";
        }

        if (revisions.Count == 0)
            throw new HttpException(404, "Package not found.");

        using var output = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(output);
        context.Response.ContentType = "application/json";

        writer.WriteStartObject();
        writer.WriteString("reference", reference);
        writer.WriteStartArray("revisions");
        // Each ConanRevision is deconstructed into its revision string and time.
        foreach (var (rev, time) in revisions)
        {
            writer.WriteStartObject();
            writer.WriteString("revision", rev);
            writer.WriteString("time", time.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'+0000'"));
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }
    private static async Task WriteRevisionSearchListAsync(AhHttpContext context, ConanFeed feed, ConanPackageId id, string? recipeRevision)
    {
        context.Request.EnsureMethod("GET", "HEAD");

        using var output = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(output);
        context.Response.ContentType = "application/json";

        writer.WriteStartObject();
        // Pairs are streamed as they are enumerated; an empty sequence writes "{}" instead of a
        // 404.
        await foreach (var (key, value) in feed.GetRecipeSearchAsync(id, recipeRevision, context.CancellationToken))
        {
            writer.WritePropertyName(key);
            value.WriteTo(writer);
        }
        writer.WriteEndObject();
    }
    private static async Task WriteFileListAsync(AhHttpContext context, ConanFeed feed, ConanPackageId id, string? recipeRevision, string? packageId, string? packageRevision)
    {
        context.Request.EnsureMethod("GET", "HEAD");

        // A package listing needs its package revision; routing only reaches here with a package
        // after ParseUrl has read that revision.
        var files = packageId == null
            ? await feed.ListRecipeFilesAsync(id, recipeRevision, context.CancellationToken).ToListAsync()
            : await feed.ListPackageFilesAsync(id, recipeRevision, packageId, packageRevision ?? throw new ArgumentNullException(nameof(packageRevision)), context.CancellationToken).ToListAsync();

        if (files.Count == 0)
            throw new HttpException(404, "Package not found.");

        using var output = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(output);
        context.Response.ContentType = "application/json";

        // Output shape is {"files": {"<name>": {}, ...}}, with each file name as a key to an empty
        // object.
        writer.WriteStartObject();
        writer.WriteStartObject("files");
        foreach (var file in files)
        {
            writer.WriteStartObject(file);
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    private static async Task DownloadFileAsync(AhHttpContext context, WebApiContext apiContext, ConanFeed feed, ConanPackageId id, string? recipeRevision, string file, string? packageId, string? packageRevision)
    {
        apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_DownloadPackages, feed.FeedId);

        // The package form of the URL is used only when both package id and package revision are
        // known; otherwise the file is addressed under the recipe revision.
        var pUrl = packageId == null || packageRevision == null
            ? ConanFeed.CreatePUrl(id, recipeRevision, file)
            : ConanFeed.CreatePUrl(id, recipeRevision, packageId, packageRevision, file);
        var pm = await feed.GetPackageAsync(pUrl, downloadStats: true, context.CancellationToken) ?? throw new HttpException(404, "Package not found.");
        // Hex digest headers are sent only for the hashes the package record holds.
        if (pm.MD5 is not null)
            context.Response.AppendHeader("X-Checksum-Md5", AH.FormatHex(pm.MD5));
        if (pm.SHA1 is not null)
            context.Response.AppendHeader("X-Checksum-Sha1", AH.FormatHex(pm.SHA1));
        if (pm.SHA256 is not null)
            context.Response.AppendHeader("X-Checksum-Sha256", AH.FormatHex(pm.SHA256));
        if (pm.SHA512 is not null)
            context.Response.AppendHeader("X-Checksum-Sha512", AH.FormatHex(pm.SHA512));
        if (pm.Published is not null)
        {
            // The published time and the SHA1 hex serve as cache validators; when EnableCaching
            // returns true, the method returns before opening storage.
            if (context.EnableCaching(pm.Published.Value, pm.SHA1 is not null ? pm.SHA1.FormatHex() : null))
                return;
        }

        var package = pm.FileName;
        // A record that exists but has no stored content gets its own 404 message.
        using var stream = await feed.DownloadPackageAsync(pm, apiContext, context: new() { PUrl = pm.PUrl! }, cancellationToken: context.CancellationToken) ?? throw new HttpException(404, "File not found in storage.");
        // The MIME type is chosen from the file name.
        await context.Response.TransmitStreamAsync(stream, pm.FileName, MimeMapping.GetMimeMapping(package), pm.Size);
    }
    private static async Task UploadFileAsync(AhHttpContext context, WebApiContext apiContext, ConanFeed feed, ConanPackageId id, string? recipeRevision, string file, string? packageId, string? packageRevision)
    {
        apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_AddPackages, feed.FeedId);

        var pUrl = packageId == null || packageRevision == null
            ? ConanFeed.CreatePUrl(id, recipeRevision, file)
            : ConanFeed.CreatePUrl(id, recipeRevision, packageId, packageRevision, file);

        // The request body is streamed unbuffered into the feed, and NoOverwrite applies unless
        // the caller may overwrite packages in this feed.
        await feed.AddPackageAsync(context.Request.GetBufferlessInputStream(), apiContext.CanOverwritePackage(feed.FeedId) ? InstallPackageOptions.None : InstallPackageOptions.NoOverwrite, new PackageInstallContext { PUrl = pUrl }, null, true);
        // 201 is set only after AddPackageAsync completes without throwing.
        context.Response.StatusCode = 201;
    }

    private static async Task WriteSearchResultsAsync(AhHttpContext context, ConanFeed feed)
    {
        context.Response.ContentType = "application/json";

        using var output = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(output);

        writer.WriteStartObject();
        writer.WriteStartArray("results");
        // The "q" query value is passed through as is, even when absent; this endpoint does no
        // method check.
        await foreach (var id in feed.SearchRecipesAsync(context.Request.QueryString["q"], context.CancellationToken))
        {
            writer.WriteStringValue(id.ToString("F"));
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Parses the path after the recipe reference. Example:
    /// "revisions/abc/packages/def/revisions/123/files/conan_package.tgz" gives Recipe "abc",
    /// Package "def", PackageRev "123" and that file name.
    /// </summary>
    private static UrlArgs ParseUrl(string url)
    {
        if (url == "revisions")
            return new();

        if (url == "latest")
            return new(Recipe: "latest");

        if (!url.StartsWith("revisions/"))
            throw new HttpException(404, "unknown endpoint");

        url = url["revisions/".Length..];
        Match m;

        // GET <url>/v2/conans/<recipe_id>/revisions/<recipe_revision>/{endpoint}
        m = RevisionsRegex().Match(url);
        if (!m.Success)
            throw new HttpException("unknown endpoint");

        // RevisionsRegex consumes the trailing slash, so url now begins at the next segment, and a
        // bare "revisions/abc" was already rejected above.
        var recipeRevision = m.Groups[1].Value;
        url = url[m.Length..];

        string? packageId = null, packageRevision = null;
        // The packages segment is optional; without it the remaining endpoint applies to the
        // recipe revision.
        m = PackagesRegex().Match(url);
        if (m.Success)
        {
            packageId = m.Groups[1].Value;
            url = url[m.Length..];

            // GET <url>/v2/conans/<recipe_id>/revisions/<recipe_revision>/packages/<package_id>/revisions
            // GET <url>/v2/conans/<recipe_id>/revisions/<recipe_revision>/packages/<package_id>/latest
            if (url == "revisions")
                return new(recipeRevision, packageId);

            if (url == "latest")
                return new(recipeRevision, packageId, PackageRev: "latest");

            // After a package id, only "revisions", "latest" or "revisions/<rev>/..." are
            // accepted.
            if (!url.StartsWith("revisions/"))
                throw new HttpException(400, "expected revision after package id");

            url = url["revisions/".Length..];

            // GET <url>/v2/conans/<recipe_id>/revisions/<recipe_revision>/packages/<package_id>/revisions/<package_revision>/{endpoint}
            m = RevisionsRegex().Match(url);
            if (!m.Success)
                throw new HttpException(400, "expected revision after package id");

            packageRevision = m.Groups[1].Value;
            url = url[m.Length..];
        }

        // GET <url>/v2/conans/<recipe_id>/revisions/<recipe_revision>[/packages/<package_id>/revisions/<package_revision>]/files
        if (url == "files")
            return new(recipeRevision, packageId, packageRevision);

        // GET <url>/v2/conans/<recipe_id>/revisions/<recipe_revision>[/packages/<package_id>/revisions/<package_revision>]/search
        if (url == "search")
            return new(recipeRevision, packageId, packageRevision, Search: true);

        // GET <url>/v2/conans/<recipe_id>/revisions/<recipe_revision>[/packages/<package_id>/revisions/<package_revision>]/files/<file>
        // PUT <url>/v2/conans/<recipe_id>/revisions/<recipe_revision>[/packages/<package_id>/revisions/<package_revision>]/files/<file>
        if (!url.StartsWith("files/"))
            throw new HttpException(400, "expected files after revision");

        url = url["files/".Length..];

        // The file name must be a single non-empty path segment.
        if (string.IsNullOrEmpty(url) || url.Contains('/'))
            throw new HttpException("expected file after files");

        return new(recipeRevision, packageId, packageRevision, url);
    }

    /// <summary>
    /// Revisions are lowercase hex followed by a slash; the group named "1" is explicit, so
    /// ExplicitCapture still captures it.
    /// </summary>
    [GeneratedRegex("^(?<1>[0-9a-f]+)/", RegexOptions.ExplicitCapture)]
    private static partial Regex RevisionsRegex();

    [GeneratedRegex("^packages/(?<1>[0-9a-f]+)/", RegexOptions.ExplicitCapture)]
    private static partial Regex PackagesRegex();

    /// <summary>
    /// Four slash-free segments form the recipe reference handed to ConanPackageId.ParseFromUrl.
    /// </summary>
    [GeneratedRegex("^v2/conans/(?<1>[^/]+/[^/]+/[^/]+/[^/]+)/", RegexOptions.ExplicitCapture)]
    private static partial Regex RootUrlRegex();

    /// <summary>
    /// Recipe or PackageRev may hold "latest" as a request for the newest revision, and a null
    /// Recipe means listing recipe revisions.
    /// </summary>
    private sealed record UrlArgs(string? Recipe = null, string? Package = null, string? PackageRev = null, string? File = null, bool Search = false);
}

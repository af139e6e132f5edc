/*
 * Serves the Conan client HTTP API for one feed. ProcessRequestAsync checks feed access, answers
 * ping, credential and search URLs directly, and sends package-reference URLs through RootUrlRegex
 * and ParseUrl into a UrlArgs record. A pattern switch on that record then picks a revision
 * listing, latest-revision lookup, file list, package search, or a file download, upload or
 * delete. WriteBearerToken turns Basic credentials into a token that CreateWebApiContext later
 * resolves back into an identity. JSON replies are written with Utf8JsonWriter to a compressed
 * output stream, and only after any 404 check, so a missing item never leaves a partial body.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Conan;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Security;
using Microsoft.Extensions.Primitives;
using ConanFeed = Privobex.ProGet.Feeds.Conan.ConanFeed;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Conan;

internal sealed partial class ConanFeedHandler : FeedHandler<ConanFeed>
{
    /// <summary>
    /// The handler keeps no instance state and every helper is static, so one shared instance
    /// serves all requests.
    /// </summary>
    public static readonly ConanFeedHandler Instance = new();

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ConanFeed feed, string relativeUrl)
    {
        // This runs before any routing, so every endpoint below, including ping, requires feed-use
        // rights.
        apiContext.ValidatePrivileges(ProGetSecuredTasks.UseFeeds, feed.FeedId);

        if (relativeUrl == "v1/ping")
        {
            // Ping has an empty body; the header alone advertises the features the client may use.
            context.Response.AppendHeader("X-Conan-Server-Capabilities", "complex_search,revisions");
            return;
        }
        else if (relativeUrl == "v2/users/check_credentials")
        {
            // Reaching this point means the privilege check above returned, which is all the
            // client needs to confirm its credentials.
            return;
        }
        else if (relativeUrl == "v2/users/authenticate")
        {
            WriteBearerToken(context);
            return;
        }
        else if (relativeUrl == "v2/conans/search")
        {
            await WriteSearchResultsAsync(context, feed);
            return;
        }
        else if (RootUrlRegex().Match(relativeUrl) is { Success: true } rootMatch)
        {
            // The id comes from the four path segments RootUrlRegex captured, e.g.
            // "zlib/1.2.12/_/_". Everything after the match, including its trailing slash, is left
            // for ParseUrl.
            var id = ConanPackageId.ParseFromUrl(rootMatch.Groups[1].ValueSpan);
            // For "v2/conans/zlib/1.2.12/_/_/latest", the remainder is "latest". ParseUrl returns
            // UrlArgs with Recipe "latest", so the second case below is chosen.
            if (ParseUrl(relativeUrl[rootMatch.Length..]) is { } args)
            {
                switch (args)
                {
                    // Cases are tried in order. Recipe is null only for a bare "revisions" URL,
                    // which lists recipe revisions. A package id with no package revision and no
                    // file comes from ".../packages/{pid}/revisions" and lists package revisions.
                    case { Recipe: null } or { Package: not null, PackageRev: null, File: null }:
                        await WriteRevisionsAsync(context, feed, id, args.Recipe, args.Package);
                        break;
                    // This must come before the file-list case. A Recipe of "latest" has no file
                    // and no search flag, so it would otherwise be taken as a file-list request.
                    // WriteLatestRevisionAsync does a recipe-level lookup when it receives no
                    // recipe revision.
                    case { Recipe: "latest" } or { PackageRev: "latest" }:
                        await WriteLatestRevisionAsync(context, feed, id, AH.NullIf(args.Recipe, "latest"), args.Package);
                        break;
                    // A recipe revision with no file and no search flag lists files, except a
                    // DELETE naming a package revision, which goes on to the branch below. If a package
                    // id is present, ParseUrl has already required a package revision, so
                    // WriteFileListAsync can rely on one.
                    case { Recipe: not null, File: null, Search: false } when context.Request.HttpMethod != "DELETE" || args.PackageRev is null:
                        await WriteFileListAsync(context, feed, id, args.Recipe, args.Package, args.PackageRev);
                        break;
                    // This comes from ".../revisions/{rrev}/search". Any package segments ParseUrl
                    // kept are not passed on.
                    case { Recipe: not null, File: null, Search: true }:
                        await WriteRevisionSearchListAsync(context, feed, id, args.Recipe);
                        break;
                    // File URLs and package-revision DELETEs reach this branch. DELETE is accepted only when no file is
                    // named, which removes a whole package revision. Any other method falls
                    // through and the request ends with no body.
                    default:
                        switch (context.Request.HttpMethod)
                        {
                            case "GET" or "HEAD":
                                await DownloadFileAsync(context, apiContext, feed, id, args.Recipe, args.File, args.Package, args.PackageRev);
                                break;
                            case "PUT":
                                await UploadFileAsync(context, apiContext, feed, id, args.Recipe, args.File, args.Package, args.PackageRev);
                                break;
                            case "DELETE" when args.File is null && args.Recipe != null && args.Package != null && args.PackageRev != null:
                                await DeletePackageRevisionAsync(context, apiContext, feed, id, args.Recipe, args.Package, args.PackageRev);
                                break;
                        }
                        break;
                }
            }

            return;
        }

        throw new HttpException(404, "No API implemented at this URL.");
    }

    /// <summary>
    /// Resolution order: a key the base class already found wins, then a Bearer token used as an
    /// API key, then a Bearer token decrypted into user name and password, and finally an anonymous
    /// context.
    /// </summary>
    protected override WebApiContext CreateWebApiContext(AhHttpContext context, ConanFeed feed, string relativeUrl)
    {
        var ctx = base.CreateWebApiContext(context, feed, relativeUrl);
        if (ctx.KeyData != null)
            return ctx;

        string? authHeader = context.Request.Headers["Authorization"];
        // The "Bearer " prefix is compared case-sensitively. Without it, the base context is
        // returned unchanged at the end.
        if (authHeader != null && authHeader.StartsWith("Bearer "))
        {
            // Conan does not support API keys, so the "Bearer" token is either the API key itself,
            // or the user name and password encrypted so that `conan remote login` works.

            var token = authHeader["Bearer ".Length..];

            // This is tried first because WriteBearerToken hands out API keys verbatim when the
            // Basic user name was "api".
            if (WebApiContext.TryCreateFromKey(context, token, false, out ctx))
            {
                return ctx;
            }

            try
            {
                // This reverses the non-API-key branch of WriteBearerToken: base64, then
                // unprotect, then UTF-8 "user:password". Splitting on the first colon keeps any
                // colons inside the password.
                var decrypted = PrivobexLib.UTF8Encoding.GetString(EncryptionKey.Unprotect(Convert.FromBase64String(token)));
                var parts = decrypted.Split(':', 2);
                // Any failure here, such as bad base64, a token that will not unprotect, or a
                // missing colon making parts[1] throw, is swallowed by the empty catch, and the
                // anonymous fallback is used instead.
                ctx = WebApiContext.TryCreateForPseudoKey(context, parts[0], parts[1], false);
                if (ctx != null)
                    return ctx;
            }
            catch
            {
            }
        }

        // At this point ctx holds whatever the last attempt left. Only a null result falls back to
        // a keyless context.
        return ctx ?? WebApiContext.CreateWithoutKey(context);
    }

    /// <summary>
    /// The response body is the raw token. The client then sends it as a Bearer header, which
    /// CreateWebApiContext resolves.
    /// </summary>
    private static void WriteBearerToken(AhHttpContext context)
    {
        // Conan does not support API keys, so we have to write a "Bearer" token
        // that we can resolve back into an API key.

        string? authHeader = context.Request.Headers["Authorization"];
        // The scheme match ignores case. An invalid base64 payload makes Convert.FromBase64String
        // throw a FormatException.
        if (string.IsNullOrWhiteSpace(authHeader) || !authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            throw new HttpException(400, "Basic Authorization header expected.");

        var authHeaderData = Convert.FromBase64String(authHeader["Basic ".Length..].Trim());
        var authCredentials = PrivobexLib.UTF8Encoding.GetString(authHeaderData).Split(':', 2);

        // Only the user name "api", compared ignoring case, is treated as an API key login; every
        // other user name goes to the encrypted branch.
        if (authCredentials[0].Equals("api", StringComparison.OrdinalIgnoreCase))
        {
            // the API key is written as-is to be used as the Bearer token
            context.Response.Write(authCredentials[1]);
        }
        else
        {
            // oddly Conan does not support a real API key...it needs "Bearer" tokens, which are sent
            // as the password. so encrypt the user name and password as the API key, then base64ify it
            // to make it suitable for being a Bearer token
            context.Response.Write(Convert.ToBase64String(EncryptionKey.Protect(authHeaderData)));
        }
    }

    /// <summary>
    /// Writes the latest revision for a conan package.
    /// </summary>
    private static async Task WriteLatestRevisionAsync(AhHttpContext context, ConanFeed feed, ConanPackageId id, string? recipeRevision, string? packageId)
    {
        // The reply is {"revision": ..., "time": ...}.
        context.Request.EnsureMethod("GET", "HEAD");

        // A null recipe revision means the recipe-level "latest" URL; otherwise the latest
        // revision of the given package under that recipe revision is looked up.
        var rev = recipeRevision is null
            ? await feed.GetLatestRecipeRevisionAsync(id, context.CancellationToken)
            : await feed.GetLatestPackageRevisionAsync(id, recipeRevision, packageId ?? throw new ArgumentNullException(nameof(packageId)), context.CancellationToken); // if recipe revision is not null, packageId will also be not null
        if (rev is null)
            throw new HttpException(404, "Package not found.");

        using var stream = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(stream);

        context.Response.ContentType = "application/json";

        writer.WriteStartObject();
        writer.WriteString("revision", rev.Revision);
        // The separators are quoted literals and "+0000" is written literally, so the offset is
        // never computed from Time.
        writer.WriteString("time", rev.Time.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'+0000'"));
        writer.WriteEndObject();
    }
    private static async Task WriteRevisionsAsync(AhHttpContext context, ConanFeed feed, ConanPackageId id, string? recipeRevision, string? packageId)
    {
        context.Request.EnsureMethod("GET", "HEAD");

        // For package revisions the reference becomes "{F form of
        // id}#{recipeRevision}:{packageId}". For recipe revisions it stays the plain "F" form.
        var reference = id.ToString("F");

        List<ConanRevision> revs;
        if (recipeRevision is null)
        {
            revs = await feed.ListRecipeRevisionsAsync(id, context.CancellationToken).ToListAsync();
        }
        else
        {
            // if we're listing package revisions for a recipe revision, packageId will also be not null
            revs = await feed.ListPackageRevisionsAsync(id, recipeRevision, packageId ?? throw new ArgumentNullException(nameof(packageId)), context.CancellationToken).ToListAsync();
            reference = $"{reference}#{recipeRevision}:{packageId}";
        }


        // An empty list becomes a 404 before the output stream is opened, so no partial JSON is
        // sent.
        if (revs.Count == 0)
            throw new HttpException(404, "Package not found.");

        using var stream = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(stream);

        context.Response.ContentType = "application/json";

        // The reply is {"reference": ..., "revisions": [{"revision", "time"}, ...]}, in the order
        // the feed returned them, with the same time format as WriteLatestRevisionAsync.
        writer.WriteStartObject();
        writer.WriteString("reference", reference);

        writer.WriteStartArray("revisions");
        foreach (var (revision, time) in revs)
        {
            writer.WriteStartObject();
            writer.WriteString("revision", revision);
            writer.WriteString("time", time.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'+0000'"));
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteEndObject();
    }
    private static async Task WriteRevisionSearchListAsync(AhHttpContext context, ConanFeed feed, ConanPackageId id, string recipeRevision)
    {
        context.Request.EnsureMethod("GET", "HEAD");

        using var output = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(output);

        context.Response.ContentType = "application/json";

        // Unlike the other listings, an empty search writes {} instead of a 404.
        writer.WriteStartObject();
        await foreach (var (packageId, packageDataJson) in feed.GetRecipeSearchAsync(id, recipeRevision, context.CancellationToken))
        {
            // Each package id becomes a property name, and its stored JSON is copied unchanged as
            // the value, giving {"pid": {...}, ...}.
            writer.WritePropertyName(packageId);
            packageDataJson.WriteTo(writer);
        }
        writer.WriteEndObject();
    }
    private static async Task WriteFileListAsync(AhHttpContext context, ConanFeed feed, ConanPackageId id, string? recipeRevision, string? packageId, string? packageRevision)
    {
        context.Request.EnsureMethod("GET", "HEAD");

        List<string> files;
        // A null package id means recipe files. Otherwise ParseUrl has also supplied a package
        // revision, and that revision's files are listed.
        if (packageId is null)
        {
            files = await feed.ListRecipeFilesAsync(id, recipeRevision, context.CancellationToken).ToListAsync();
        }
        else
        {
            files = await feed.ListPackageFilesAsync(id, recipeRevision, packageId, packageRevision ?? throw new ArgumentNullException(nameof(packageRevision)), context.CancellationToken).ToListAsync(); // if packageId is not null, then packageRevision will also be not null
        }
        

        if (files.Count == 0)
            throw new HttpException(404, "Package not found.");

        using var stream = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(stream);

        context.Response.ContentType = "application/json";

        // The reply is {"files": {"name": {}, ...}}, where each file is a key with an empty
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

    private static async Task DownloadFileAsync(AhHttpContext context, WebApiContext apiContext, ConanFeed feed, ConanPackageId id, string? recipeRevision, string? file, string? packageId, string? packageRevision)
    {
        // This is checked on top of the feed-use check in ProcessRequestAsync.
        apiContext.ValidatePrivileges(ProGetSecuredTasks.DownloadFeedPackages, feed.FeedId);
        // A recipe file URL is built unless both package id and package revision are present.
        var puid = packageId == null || packageRevision == null
            ? ConanFeed.CreatePUrl(id, recipeRevision, file)
            : ConanFeed.CreatePUrl(id, recipeRevision, packageId, packageRevision, file);

        var package = await feed.GetPackageAsync(puid, true, context.CancellationToken) ?? throw new HttpException(404, "Package not found.");
        // Each digest the package has is sent as a hex header; any that are missing are left out.
        if (package.MD5 != null)
            context.Response.AppendHeader("X-Checksum-Md5", AH.FormatHex(package.MD5));
        if (package.SHA1 != null)
            context.Response.AppendHeader("X-Checksum-Sha1", AH.FormatHex(package.SHA1));
        if (package.SHA256 != null)
            context.Response.AppendHeader("X-Checksum-Sha256", AH.FormatHex(package.SHA256));
        if (package.SHA512 != null)
            context.Response.AppendHeader("X-Checksum-Sha512", AH.FormatHex(package.SHA512));

        // When EnableCaching reports true for the publish time and SHA-1 hex, the method returns
        // without opening or sending the file.
        if (package.Published is { } published && context.EnableCaching(published, package.SHA1 != null ? AH.FormatHex(package.SHA1) : null))
            return;

        var fileName = package.FileName;

        using var stream = await feed.DownloadPackageAsync(package, apiContext, OpenPackageOptions.Default, context.CancellationToken) ?? throw new HttpException(404, "File not found in storage.");
        // The MIME type is derived from the stored file name, and the declared size is sent along
        // with the stream.
        await context.Response.TransmitStreamAsync(stream, fileName, MimeMapping.GetMimeMapping(fileName), package.Size);
    }

    private static async Task UploadFileAsync(AhHttpContext context, WebApiContext apiContext, ConanFeed feed, ConanPackageId id, string? recipeRevision, string? file, string? packageId, string? packageRevision)
    {
        apiContext.ValidatePrivileges(ProGetSecuredTasks.ManageFeedPackages, feed.FeedId);

        var puid = packageId == null || packageRevision == null
            ? ConanFeed.CreatePUrl(id, recipeRevision, file)
            : ConanFeed.CreatePUrl(id, recipeRevision, packageId, packageRevision, file);

        // The request body is streamed unbuffered into the feed. Callers without overwrite rights
        // get CreateOnly, so replacing an existing file is left to AddPackageAsync to refuse.
        await feed.AddPackageAsync(context.Request.GetBufferlessInputStream(), apiContext.CanOverwritePackage(feed.FeedId) ? InstallPackageOptions.None : InstallPackageOptions.CreateOnly, new PackageInstallMetadata { PUrl = puid });
        // 201 is set only after AddPackageAsync completes; if it throws, the status stays unset
        // here.
        context.Response.StatusCode = 201;
    }

    private static async Task DeletePackageRevisionAsync(AhHttpContext context, WebApiContext apiContext, ConanFeed feed, ConanPackageId id, string? recipeRevision, string? packageId, string? packageRevision)
    {
        apiContext.ValidatePrivileges(ProGetSecuredTasks.DeleteFeedPackages, feed.FeedId);

        // All versions of the package name are loaded and then filtered by feed type, name,
        // version and the rrev, pid and prev qualifiers. The result is every stored file of that
        // one package revision.
        var revisionPackages = DB.FeedPackageVersions_GetPackageVersions(feed.FeedId, null, "conan", null, id.Name)
            .Where(
                p => p.FeedType_Name == "conan"
                && p.Package_Name == id.Name
                && p.Package_Version == id.Version
                && new PUrlQualifier(p.Qualifier_Text)
                    is { }  puidq
                    && puidq["rrev"] == recipeRevision
                    && puidq["pid"] == packageId
                    && puidq["prev"] == packageRevision
            )
            .ToList();

        if (revisionPackages.Count == 0)
            throw new HttpException(404, "Package revision not found.");

        // Files are deleted one at a time, each by its own PUrl.
        foreach (var p in revisionPackages)
            await feed.DeletePackageAsync(p.GetPUrl());
    }

    private static async Task WriteSearchResultsAsync(AhHttpContext context, ConanFeed feed)
    {
        context.Response.ContentType = "application/json";

        using var output = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(output);

        writer.WriteStartObject();
        writer.WriteStartArray("results");
        // The "q" query value is passed as given. The reply is {"results": [ids in "F" form]}.
        await foreach (var recipeId in feed.SearchRecipesAsync(context.Request.QueryString["q"], context.CancellationToken))
        {
            writer.WriteStringValue(recipeId.ToString("F"));
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Recipe and PackageRev may hold the literal "latest" instead of a revision. Search is set
    /// only for the ".../search" suffix.
    /// </summary>
    private sealed record UrlArgs(string? Recipe = null, string? Package = null, string? PackageRev = null, string? File = null, bool Search = false) { }
    /// <summary>
    /// The URL is consumed left to right. For
    /// "revisions/abc123/packages/def456/revisions/789aa/files/conaninfo.txt", the result is recipe
    /// "abc123", package "def456", packageRev "789aa" and file "conaninfo.txt".
    /// </summary>
    private static UrlArgs? ParseUrl(string url)
    {
        // GET http://host/v2/conans/{id}/revisions
        if (url == "revisions")
            return new();

        // GET http://host/v2/conans/{id}/latest
        if (url == "latest")
            return new("latest");

        // GET http://host/v2/conans/{id}/revisions/{recipeRev}/packages/{packageId}/revisions/{packageRev}/files/conaninfo.txt
        // GET http://host/v2/conans/{id}/revisions/{recipeRev}/files/conanmanifest.txt
        if (url.StartsWith("revisions/"))
        {
            url = url["revisions/".Length..];

            string recipe, package = null, packageRev = null;

            // The revision must be lowercase hex followed by a slash, so "revisions/abc123" with
            // nothing after it fails.
            var rmatch = RevisionsRegex().Match(url);
            if (!rmatch.Success)
                throw new HttpException("unknown endpoint");

            recipe = rmatch.Groups[1].Value;
            url = url[rmatch.Length..];

            // A package segment is optional. Without one, the remainder is checked directly for
            // files, search or a file.
            var pmatch = PackagesRegex().Match(url);
            if (pmatch.Success)
            {
                package = pmatch.Groups[1].Value;
                url = url[pmatch.Length..];

                // GET http://host/v2/conans/{id}/revisions/{recipeRev}/packages/{packageId}/revisions
                if (url is "revisions")
                    return new(recipe, package);

                // GET http://host/v2/conans/{id}/revisions/{recipeRev}/packages/{packageId}/latest
                if (url is "latest")
                    return new(recipe, package, "latest");

                // Once a package id is present, a package revision is mandatory for anything
                // except "revisions" and "latest". Later handlers rely on this.
                if (!url.StartsWith("revisions/"))
                    throw new HttpException(400, "expected revision after package id");

                url = url["revisions/".Length..];

                rmatch = RevisionsRegex().Match(url);
                if (!rmatch.Success)
                    throw new HttpException(400, "expected revision after package id");

                packageRev = rmatch.Groups[1].Value;
                url = url[rmatch.Length..];
            }

            // GET /v2/conans/{id}/revisions/{recipe}/files
            if (url is "files")
                return new(recipe, package, packageRev);

            if (url is "search")
                return new(recipe, package, packageRev, null, true);

            if (!url.StartsWith("files/"))
                throw new HttpException(400, "expected files after revision");

            url = url["files/".Length..];
            // The file name must be a single, non-empty path segment.
            if (url.Length == 0 || url.Contains('/'))
                throw new HttpException("expected file after files");

            return new(recipe, package, packageRev, url);
        }

        // Any remainder that does not start with "revisions", apart from the exact "revisions" and
        // "latest" handled above, is a 404.
        throw new HttpException(404, "unknown endpoint");
    }

    /// <summary>
    /// The pattern is anchored and needs the trailing slash, so the slice after a match begins at
    /// the next segment.
    /// </summary>
    [GeneratedRegex(@"^(?<1>[0-9a-f]+)/", RegexOptions.ExplicitCapture)]
    private static partial Regex RevisionsRegex();
    [GeneratedRegex(@"^packages/(?<1>[0-9a-f]+)/", RegexOptions.ExplicitCapture)]
    private static partial Regex PackagesRegex();
    // v2/conans/gzip/1.0.0/vendor/Zlib
    // v2/conans/zlib/1.2.12/_/_/packages/aaa512d39cdcc429568ecc7d142b91605ed40640/revision
    // v2/conans/zlib/1.2.12/_/_/latest
    [GeneratedRegex("^v2/conans/(?<1>[^/]+/[^/]+/[^/]+/[^/]+)/", RegexOptions.ExplicitCapture)]
    private static partial Regex RootUrlRegex();
}

/*
 * Serves NuGet package icons for "icon/{id}/{version}" URLs once the caller has feed view rights.
 * At most two requests at a time get past a shared semaphore. Inside it, the code first checks a
 * cache keyed by the lowercased id and version. On a miss it reads the icon embedded in the local
 * package archive, then falls back to proxying the package's IconUrl, then to a placeholder that
 * redirects to a bundled image. Each resolved icon, including the placeholder, is cached for one
 * hour before being written.
 */
using System.IO.Compression;
using System.Net;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet;

internal static class NuGetPackageIconHandler
{
    /// <summary>
    /// This is static and shared by every feed and request, and cache hits also queue behind it.
    /// </summary>
    private static readonly SemaphoreSlim semaphore = new(2, 2);

    public static async Task ProcessIconRequestAsync(AhHttpContext context, Security.WebApiContext apiContext, NuGetFeed feed, string relativeUrl)
    {
        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feed.FeedId);

        // Splitting happens before unescaping, so an escaped "%2F" stays inside one part.
        // "Foo/1.0.0" gives two parts, while "Foo" or "a/b/c" give 400.
        var splittedUrl = relativeUrl.Split('/');
        if (splittedUrl.Length != 2)
        {
            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            return;
        }

        var id = Uri.UnescapeDataString(splittedUrl[0]);
        var version = PackageVersion<NuGetVersion>.Parse(Uri.UnescapeDataString(splittedUrl[1]), null);

        // The wait sits outside the try, so Release runs only after a successful acquire. A
        // cancelled wait therefore releases nothing.
        await semaphore.WaitAsync(context.CancellationToken);
        try
        {
            // Lowercasing lets "Foo" and "foo" share one entry.
            var cacheKey = "nuget-icon:" + id.ToLowerInvariant() + ':' + version.ToNormalizedUniqueString().ToLowerInvariant();
            if (context.Cache[cacheKey] is PackageIcon cachedIcon)
            {
                await cachedIcon.WriteAsync(context);
                return;
            }

            PackageIcon? icon = null;
            var package = await feed.GetPackageAsync(NuGetFeed.CreatePUrl(id, version), true, default);
            if (package is null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                return;
            }

            // Absent packages, or packages with no Icon path, skip to the IconUrl fallback.
            if (package.PackageState != FeedPackageState.Absent && !string.IsNullOrEmpty(package.NuGetPackage.Icon))
            {
                using var packageStream = await feed.OpenLocalPackageAsync(package, OpenPackageOptions.Original, context.CancellationToken);
                if (packageStream is null)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                    return;
                }

                using var archive = new ZipArchive(packageStream, ZipArchiveMode.Read);
                // If the archive lacks the named entry, the result is a 404 with no IconUrl
                // fallback.
                var entry = archive.GetNormalizedEntry(package.NuGetPackage.Icon);
                if (entry is null)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                    return;
                }

                using var entryStream = entry.Open();
                icon = new PackageIcon(package.Published.GetValueOrDefault(), MimeMapping.GetMimeMapping(package.NuGetPackage.Icon), entryStream, (int)entry.Length);
            }

            if (icon is null && !string.IsNullOrEmpty(package.NuGetPackage.IconUrl))
            {
                icon = await ProxyRemoteIconAsync(context, package.NuGetPackage.IconUrl, context.CancellationToken);
                // Null means ProxyRemoteIconAsync has already set a 304 or 404, so nothing is
                // cached.
                if (icon is null)
                    return; // request already processed, quit now
            }

            // The placeholder has null Data, so it redirects when written. Caching it spares
            // repeat lookups for an hour.
            icon ??= new PackageIcon(); // use placeholder icon

            context.Cache.Add(cacheKey, icon, DateTime.UtcNow.AddHours(1));
            await icon.WriteAsync(context);
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Returns null after setting the response status itself. Any exception, including one from a
    /// non-success status, becomes a 404. The caller's If-Modified-Since is forwarded to the remote
    /// server. The content type is copied to the response before the status is checked.
    /// </summary>
    private static async Task<PackageIcon?> ProxyRemoteIconAsync(AhHttpContext context, string iconUrl, CancellationToken cancellationToken)
    {
        try
        {
            var httpClient = SDK.CreateHttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, iconUrl);

            var ifModifiedSince = context.Request.Headers["If-Modified-Since"];
            if (!string.IsNullOrEmpty(ifModifiedSince) && DateTimeOffset.TryParse(ifModifiedSince, out var modifiedSinceTime))
                request.Headers.IfModifiedSince = modifiedSinceTime;

            // ResponseHeadersRead returns once headers arrive, and the body is read later through
            // the stream.
            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            context.Response.ContentType = response.Content.Headers.ContentType?.ToString();
            if (response.Content.Headers.LastModified.HasValue)
            {
                context.Response.Cache.SetCacheability(HttpCacheability.Public);
                context.Response.Cache.SetLastModified(response.Content.Headers.LastModified.Value.UtcDateTime);

                // A 304 is honoured only when Last-Modified is present. Otherwise
                // EnsureSuccessStatusCode throws on it, and the request ends as a 404.
                if (response.StatusCode == HttpStatusCode.NotModified)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.NotModified;
                    context.Response.StatusDescription = "Not Modified";
                    return null; // early return null to indicate we're done already
                }
            }
            response.EnsureSuccessStatusCode();
            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // Without Last-Modified, the modified time is the default DateTimeOffset.
            return new PackageIcon(response.Content.Headers.LastModified.GetValueOrDefault().UtcDateTime, response.Content.Headers.ContentType.ToString(), stream);
        }
        catch
        {
            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            return null; // early return null to indicate we're done already
        }
    }

    /// <summary>
    /// Holds the icon bytes in memory, so one cached instance can be written to many responses. The
    /// parameterless constructor yields the placeholder.
    /// </summary>
    private sealed class PackageIcon
    {
        public PackageIcon()
        {
        }

        public PackageIcon(DateTime modified, string contentType, Stream content, int? length = null)
        {
            this.Modified = modified;
            this.ContentType = contentType;
            // With a known length, ReadExactly fills exactly that many bytes and throws if the
            // stream ends early. Otherwise the whole stream is copied.
            if (length is int len)
            {
                this.Data = new byte[len];
                content.ReadExactly(this.Data);
            }
            else
            {
                using var ms = new MemoryStream();
                content.CopyTo(ms);
                this.Data = ms.ToArray();
            }
        }

        public DateTime? Modified { get; }
        public string? ContentType { get; }
        public byte[]? Data { get; }

        /// <summary>
        /// Writes the stored bytes with their content type, or redirects when Data is null.
        /// </summary>
        public ValueTask WriteAsync(AhHttpContext context)
        {
            if (this.Data is not null)
            {
                context.Response.ContentType = this.ContentType;
                return context.Response.OutputStream.WriteAsync(this.Data, context.CancellationToken);
            }
            else
            {
                context.Response.Redirect("/resources/images/icons/package-nuget.svg");
                return default;
            }
        }
    }
}

/*
 * Serves the icon for one NuGet package version in a feed. The path is split into name and
 * version, and a shared cache is checked first. On a miss, the icon is read from the entry that
 * the package metadata names inside the local .nupkg, or else fetched from the package's icon URL.
 * If neither yields data, an empty result is stored that redirects to a default image. A shared
 * semaphore lets at most two requests do the cache lookup or loading at once, and each result is
 * cached for one hour under a lower-cased key.
 */
using System.IO.Compression;
using System.Net;
using System.Runtime.Caching;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet;

internal static class NuGetPackageIconHandler
{
    public static async Task ProcessIconRequestAsync(AhHttpContext context, WebApiContext apiContext, NuGetFeed feed, string relativeUrl)
    {
        // Privileges are checked before the path is parsed or any package data is read.
        apiContext.ValidatePrivileges(ProGetSecuredTask.OperateSelectPackages, feed.FeedId);

        // The path is split before unescaping, so an encoded slash stays inside its part. For
        // example, "Foo/1.0.0" gives two parts, while "Foo" or "a/b/c" gets a 400.
        var parts = relativeUrl.Split('/');
        if (parts.Length != 2)
        {
            context.Response.StatusCode = 400;
            return;
        }

        var packageName = Uri.UnescapeDataString(parts[0]);
        var packageVersion = PackageVersion<NuGetVersion>.Parse(Uri.UnescapeDataString(parts[1]));

        // The wait is outside the try so that Release runs only after the slot was actually
        // acquired.
        await semaphore.WaitAsync(context.CancellationToken);

        try
        {
            // Both the name and the normalized version are lower-cased, so requests that differ
            // only in casing share one cache entry.
            var cacheKey = "nuget-icon:" + packageName.ToLowerInvariant() + ":" + packageVersion.ToNormalizedUniqueString().ToLowerInvariant();
            if (context.Cache[cacheKey] is PackageIcon cachedIcon)
            {
                await cachedIcon.WriteAsync(context);
                return;
            }

            PackageIcon? packageIcon = null;

            var package = await feed.GetPackageAsync(
                NuGetFeed.CreatePUrl(packageName, packageVersion),
                includeConnectors: true,
                default
            );

            if (package == null)
            {
                // package not found
                context.Response.StatusCode = 404;
                return;
            }

            // Remote packages exist only through connectors, so there is no local .nupkg to read
            // an embedded icon from. They go straight to the IconUrl fallback.
            if (package.PackageState != FeedPackageState.Remote && !string.IsNullOrEmpty(package.NuGetPackage.Icon))
            {
                // job for the code below is to get the icon data from the .nupkg
                using var packageStream = await feed.OpenLocalPackageAsync(package.PUrl, OpenPackageOptions.Default, context.CancellationToken);
                if (packageStream == null)
                {
                    context.Response.StatusCode = 404;
                    return;
                }

                using var nupkgReader = new ZipArchive(packageStream, ZipArchiveMode.Read);

                var entry = nupkgReader.GetNormalizedEntry(package.NuGetPackage.Icon);
                if (entry == null)
                {
                    // entry not found in nupkg
                    context.Response.StatusCode = 404;
                    return;
                }

                using var entryStream = entry.Open();
                // The content type comes from the icon file's extension, and the entry length lets
                // PackageIcon read exactly that many bytes. A missing publish date becomes the
                // default DateTime.
                packageIcon = new PackageIcon(package.Published.GetValueOrDefault(), MimeMapping.GetMimeMapping(package.NuGetPackage.Icon), entryStream, (int)entry.Length);
            }

            // IconUrl is used only when no embedded icon was loaded.
            if (packageIcon == null && !string.IsNullOrEmpty(package.NuGetPackage.IconUrl))
            {
                packageIcon = await ProxyRemoteIconAsync(context, package.NuGetPackage.IconUrl, context.CancellationToken);
                // Null means a 304 or 404 was already written, and nothing is cached for that
                // case.
                if (packageIcon == null)
                {
                    // status code already set in function
                    return;
                }
            }

            // An empty icon is cached as well, so later requests for a package without an icon
            // redirect without touching the feed.
            if (packageIcon == null)
                packageIcon = new PackageIcon();

            context.Cache.Add(cacheKey, packageIcon, DateTime.UtcNow.AddHours(1));

            await packageIcon.WriteAsync(context);
        }
        finally
        {
            semaphore.Release();
        }
    }

    private static async Task<PackageIcon?> ProxyRemoteIconAsync(AhHttpContext context, string iconUrl, CancellationToken cancellationToken)
    {
        try
        {
            var httpClient = SDK.CreateHttpClient();

            using var request = new HttpRequestMessage(HttpMethod.Get, iconUrl);

            // The client's If-Modified-Since is forwarded so the remote server can answer 304.
            var ifModifiedSince = context.Request.Headers["If-Modified-Since"];
            if (!string.IsNullOrEmpty(ifModifiedSince) && DateTimeOffset.TryParse(ifModifiedSince, out var modifiedSince))
                request.Headers.IfModifiedSince = modifiedSince;

            // Only the headers are awaited here; the body is read afterwards into PackageIcon.
            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            context.Response.ContentType = response.Content.Headers.ContentType?.ToString();
            // A 304 is passed on only when it carries Last-Modified. Without it,
            // EnsureSuccessStatusCode throws on the 304 and the catch turns it into a 404.
            if (response.Content.Headers.LastModified.HasValue)
            {
                context.Response.Cache.SetCacheability(HttpCacheability.Public);
                context.Response.Cache.SetLastModified(response.Content.Headers.LastModified.Value.UtcDateTime);

                if (response.StatusCode == HttpStatusCode.NotModified)
                {
                    context.Response.StatusCode = 304;
                    context.Response.StatusDescription = "Not Modified";
                    return null;
                }
            }

            response.EnsureSuccessStatusCode();

            using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            return new PackageIcon(
                response.Content.Headers.LastModified.GetValueOrDefault().UtcDateTime,
                response.Content.Headers.ContentType!.ToString(),
                contentStream
            );
        }
        catch
        {
            // Any failure ends here as a 404: a network error, a non-2xx status, or a response
            // without a Content-Type, whose null-forgiving ToString throws.
            context.Response.StatusCode = 404;
            return null;
        }
    }

    /// <summary>
    /// Shared by all requests; the initial and maximum count are both 2.
    /// </summary>
    private static readonly SemaphoreSlim semaphore = new SemaphoreSlim(2, 2);

    /// <summary>
    /// Holds either the icon bytes with their content type, or no data at all, which means redirect
    /// to the default icon.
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

            // With a known length, ReadExactly fills the buffer and throws if the stream ends
            // early. Otherwise the stream is copied to its end.
            if (length != null)
            {
                this.Data = new byte[length.Value];
                content.ReadExactly(this.Data);
            }
            else
            {
                using var memoryStream = new MemoryStream();
                content.CopyTo(memoryStream);
                this.Data = memoryStream.ToArray();
            }
        }

        public DateTime? Modified { get; }
        public string? ContentType { get; }
        public byte[]? Data { get; }

        /// <summary>
        /// Modified is stored but not written to the response here. Only the content type and the
        /// bytes are sent.
        /// </summary>
        public ValueTask WriteAsync(AhHttpContext context)
        {
            if (this.Data != null)
            {
                context.Response.ContentType = this.ContentType;
                return context.Response.OutputStream.WriteAsync(this.Data, context.CancellationToken);
            }

            context.Response.Redirect("/resources/images/icons/package-nuget.svg");
            return ValueTask.CompletedTask;
        }
    }
}

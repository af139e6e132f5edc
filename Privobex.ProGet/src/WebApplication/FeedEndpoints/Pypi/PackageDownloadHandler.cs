/*
 * Serves "download/<name>/<version>/<filename>" URLs, returning either the package file or, when
 * the file name ends in ".metadata", the manifest bytes stored locally for that file. The file is
 * looked up by name, version and a "file=" qualifier built from the escaped file name, and a
 * missing file gives 404. For the file itself, publish time and MD5 feed the caching check, and
 * the package is streamed only when that check does not end the request.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pypi;

internal sealed class PackageDownloadHandler : EndpointSubhandler<PypiFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PypiFeed feed, string relativeUrl)
    {
        if (!relativeUrl.StartsWith("download/", StringComparison.OrdinalIgnoreCase))
            return false;

        ValidatePrivileges(apiContext, feed, ProGetSecuredTask.PackageDownload);

        // URL Pattern: download/<name>/<version>/<filename>
        var pathParts = relativeUrl.Substring("download/".Length).Split('/');
        // Splitting happens before unescaping, so an encoded "%2F" inside a segment stays in that
        // segment, while an extra literal slash makes the count wrong and gives 400.
        if (pathParts.Length != 3)
        {
            throw new HttpException(400, "Invalid download URL. Expected download/<name>/<version>/<filename>.");
        }

        string name = Uri.UnescapeDataString(pathParts[0]);
        string version = Uri.UnescapeDataString(pathParts[1]);
        string fileName = Uri.UnescapeDataString(pathParts[2]);
        bool metadata = false;
        if (fileName.EndsWith(".metadata", StringComparison.OrdinalIgnoreCase))
        {
            // Strips the suffix so the lookup targets the real file, e.g.
            // "foo-1.0-py3-none-any.whl.metadata" becomes "foo-1.0-py3-none-any.whl".
            fileName = fileName[..^".metadata".Length];
            metadata = true;
        }

        // The file name was unescaped above and is escaped again here to form the qualifier, so
        // the qualifier always holds the escaped form.
        var package = await feed.GetPackageAsync(
            new PackageVersionId(new PackageNameId("pypi", name), version, "file=" + Uri.EscapeDataString(fileName)),
            true,
            context.CancellationToken
        ) ?? throw new HttpException(404, "Package not found.");

        if (metadata)
        {
            // With no stored manifest the 404 is written directly and true is returned, so the
            // dispatcher does not report the endpoint as unknown.
            if (package.LocalPackageInfo?.Manifest_Bytes is null)
            {
                context.Response.StatusCode = 404;
                context.Response.Output.Write("Metadata not found (Remote missing)");
                return true;
            }

            context.Response.ContentType = "application/octet-stream";
            context.Response.Output.Write(PrivobexLib.UTF8Encoding.GetString(package.LocalPackageInfo.Manifest_Bytes));
            context.Response.StatusCode = 200;
        }
        else if (!package.Published.HasValue || package.MD5 == null || !context.EnableCaching(package.Published.Value.ToLocalTime(), System.Convert.ToHexString(package.MD5)))
        {
            // Reached when the publish time or MD5 is missing or EnableCaching returns false; when
            // EnableCaching returns true, no body is sent from here.
            using var packageStream = await feed.DownloadPackageAsync(package, apiContext, OpenPackageOptions.Default, context.CancellationToken) ?? throw new HttpException(404, "Package not found.");
            await context.Response.TransmitStreamAsync(packageStream, fileName, "binary/octet-stream", package.Size);
        }

        return true;
    }
}

/*
 * Serves the NuGet V3 flat container. The relative URL is tried against three patterns in turn:
 * id/index.json for the version list, id/version/id.version.nupkg for package content, and
 * id/version/id.nuspec for the manifest. GetPackageContentUrl builds content URLs in the same
 * layout, so the links it produces match the download pattern. A URL that matches none of the
 * patterns gets a 404.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet.V3;

internal sealed partial class PackageBaseAddressHandler : NuGetV3Resource
{
    private const string RelativeId = "flatcontainer";

    public PackageBaseAddressHandler()
        : base(RelativeId, "Base URL of where NuGet packages are stored, in the format https://api.nuget.org/v3-flatcontainer/{id-lower}/{version-lower}/{id-lower}.{version-lower}.nupkg", "PackageBaseAddress/3.0.0")
    {

    }

    public static string GetPackageContentUrl(NuGetFeed feed, string id, string version)
    {
        // For example, id foo and version 1.0.0 give
        // {base}v3/flatcontainer/foo/1.0.0/foo.1.0.0.nupkg, where the base URL supplies the slash
        // before v3.
        return $"{feed.ProGetBaseUrl}v3/{RelativeId}/{id}/{version}/{id}.{version}.nupkg";
    }

    public async override Task ProcessRequestAsync(NuGetFeed feed, AhHttpContext context, WebApiContext apiContext, string relativeUrl)
    {
        Match regexMatch = EnumerateVersionsRegex().Match(relativeUrl);
        if (regexMatch.Success)
        {
            // Captured segments are unescaped only after matching, so the regexes see the raw URL
            // text.
            string id = Uri.UnescapeDataString(regexMatch.Groups[1].Value);

            var packageVersions = await feed.GetPackageVersionsAsync(id);
            // An id with no versions in the feed is reported as not found rather than as an empty
            // list.
            if (packageVersions.Count == 0)
                throw new HttpException(404, "Package " + id + " not found.");

            context.Response.ContentType = "application/json";
            using var outputStream = context.GetOutputStreamWithCompression();

            using var writer = new Utf8JsonWriter(outputStream);
            writer.WriteStartObject();
            writer.WriteStartArray("versions");

            foreach (var version in packageVersions)
                writer.WriteStringValue(version.ToNormalizedUniqueString());

            writer.WriteEndArray();
            writer.WriteEndObject();

            return;
        }

        regexMatch = DownloadContentRegex().Match(relativeUrl);
        if (regexMatch.Success)
        {
            string packageId = Uri.UnescapeDataString(regexMatch.Groups[1].Value);
            PackageVersion<NuGetVersion> version = PackageVersion<NuGetVersion>.Parse(Uri.UnescapeDataString(regexMatch.Groups[2].Value));

            // The download and its response are handled entirely by NuGetApi.
            await NuGetApi.ProcessDownloadRequestAsync(context, apiContext, packageId, version, feed);
            return;
        }

        regexMatch = DownloadManifestRegex().Match(relativeUrl);
        if (regexMatch.Success)
        {
            string packageId = Uri.UnescapeDataString(regexMatch.Groups[1].Value);
            PackageVersion<NuGetVersion> version = PackageVersion<NuGetVersion>.Parse(Uri.UnescapeDataString(regexMatch.Groups[2].Value));

            var metadata = await feed.GetPackageManifestV3Async(packageId, version).ConfigureAwait(false);
            if (metadata is not null)
            {
                context.Response.ContentType = "text/xml";
                // The manifest is written to the plain response stream, without the compression
                // used for the JSON responses.
                await metadata.WriteAsync(context.Response.OutputStream);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            return;
        }

        context.Response.StatusCode = 404;
    }

    [GeneratedRegex(@"^(?<1>[^/]+)/index\.json$", RegexOptions.Compiled | RegexOptions.ExplicitCapture)]
    private static partial Regex EnumerateVersionsRegex();
    /// <summary>
    /// The backreferences require the file name to repeat the id and version segments exactly as
    /// typed, including case. So foo/1.0.0/foo.1.0.0.nupkg matches, but foo/1.0.0/bar.1.0.0.nupkg
    /// does not.
    /// </summary>
    [GeneratedRegex(@"^(?<1>[^/]+)/(?<2>[^/]+)/\1\.\2\.nupkg$", RegexOptions.Compiled | RegexOptions.ExplicitCapture)]
    private static partial Regex DownloadContentRegex();
    /// <summary>
    /// Same rule for the manifest, except that the file name repeats only the id.
    /// </summary>
    [GeneratedRegex(@"^(?<1>[^/]+)/(?<2>[^/]+)/\1\.nuspec$", RegexOptions.Compiled | RegexOptions.ExplicitCapture)]
    private static partial Regex DownloadManifestRegex();
}

/*
 * Serves the NuGet V3 flat-container paths under one relative id: a version list at id/index.json,
 * package content at id/version/id.version.nupkg, and the manifest at id/version/id.nuspec. Paths
 * are tried against three patterns in that order, and a path matching none gets 404. Content
 * download is handed to NuGetApi, while the version list and manifest are written here.
 */
using System.Text.RegularExpressions;
using Privobex.Web;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using System.Text.Json;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet.V3;

internal sealed partial class PackageBaseAddressHandler : NuGetV3Resource
{
    private const string RelativeId = "flatcontainer";

    public PackageBaseAddressHandler() : base(
        RelativeId,
        "Base URL of where NuGet packages are stored, in the format https://api.nuget.org/v3-flatcontainer/{id-lower}/{version-lower}/{id-lower}.{version-lower}.nupkg",
        "PackageBaseAddress/3.0.0"
    )
    {
    }

    public static string GetPackageContentUrl(NuGetFeed feed, string id, string version)
    {
        // The base URL is joined directly to v3/, so any separator must come from the base URL
        // itself. Id and version are inserted without escaping, and the result follows the shape
        // DownloadContentRegex accepts.
        return $"{feed.ProGetBaseUrl}v3/{RelativeId}/{id}/{version}/{id}.{version}.nupkg";
    }

    public override async Task ProcessRequestAsync(NuGetFeed feed, AhHttpContext context, WebApiContext apiContext, string relativeUrl)
    {
        var match = EnumerateVersionsRegex().Match(relativeUrl);
        if (match.Success)
        {
            var id = Uri.UnescapeDataString(match.Groups[1].Value);

            var versions = await feed.GetPackageVersionsAsync(id);
            // An id with no versions at all is reported as a 404 rather than an empty list.
            if (versions.Count == 0)
            {
                throw new HttpException(404, "Package " + id + " not found.");
            }

            context.Response.ContentType = "application/json";

            await using var outputStream = context.GetOutputStreamWithCompression();
            await using var writer = new Utf8JsonWriter(outputStream);

            writer.WriteStartObject();
            writer.WriteStartArray("versions");

            foreach (var version in versions)
                writer.WriteStringValue(version.ToNormalizedUniqueString());

            writer.WriteEndArray();
            writer.WriteEndObject();
            return;
        }

        match = DownloadContentRegex().Match(relativeUrl);
        if (match.Success)
        {
            var id = Uri.UnescapeDataString(match.Groups[1].Value);
            // Groups are unescaped only after the match, so the backreferences compare the raw,
            // still-escaped text.
            var version = PackageVersion<NuGetVersion>.Parse(Uri.UnescapeDataString(match.Groups[2].Value), null);

            await NuGetApi.ProcessDownloadRequestAsync(context, apiContext, id, version, feed);
            return;
        }

        match = DownloadManifestRegex().Match(relativeUrl);
        if (match.Success)
        {
            var catalogId = Uri.UnescapeDataString(match.Groups[1].Value);
            var version = PackageVersion<NuGetVersion>.Parse(Uri.UnescapeDataString(match.Groups[2].Value), null);

            var manifest = await feed.GetPackageManifestV3Async(catalogId, version).ConfigureAwait(false);
            if (manifest != null)
            {
                context.Response.ContentType = "text/xml";
                // The manifest goes to the plain output stream, unlike the JSON branches, which
                // use the compressing stream.
                await manifest.WriteAsync(context.Response.OutputStream);
                return;
            }

            context.Response.StatusCode = 404;
            return;
        }

        context.Response.StatusCode = 404;
    }

    [GeneratedRegex(@"^(?<1>[^/]+)/index\.json$", RegexOptions.Compiled | RegexOptions.ExplicitCapture)]
    private static partial Regex EnumerateVersionsRegex();
    /// <summary>
    /// The backreferences require the file name to repeat the directory id and version exactly.
    /// Matching is case-sensitive, so Foo/1.0.0/Foo.1.0.0.nupkg matches but
    /// Foo/1.0.0/foo.1.0.0.nupkg does not.
    /// </summary>
    [GeneratedRegex(@"^(?<1>[^/]+)/(?<2>[^/]+)/\1\.\2\.nupkg$", RegexOptions.Compiled | RegexOptions.ExplicitCapture)]
    private static partial Regex DownloadContentRegex();
    [GeneratedRegex(@"^(?<1>[^/]+)/(?<2>[^/]+)/\1\.nuspec$", RegexOptions.Compiled | RegexOptions.ExplicitCapture)]
    private static partial Regex DownloadManifestRegex();
}

/*
 * Serves Pub package info for "api/packages/{name}". It matches the path and returns false on a
 * miss so another subhandler can try. It then loads every version of the package, including
 * connector results, sorts them by version, and streams a JSON object with the name, a "latest"
 * entry and a "versions" array. Each entry is written by PubWriter.WritePackageInfo.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pub;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pub;

internal sealed partial class PubPackageInfoHandler : EndpointSubhandler<PubFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PubFeed feed, string relativeUrl)
    {
        var match = PackageInfoRegex().Match(relativeUrl);
        if (!match.Success)
            return false;

        context.Request.EnsureMethod("GET", "HEAD");

        var packageName = match.Groups[1].Value;

        // Sorted ascending by version, so the last entry is the latest one.
        var packages = await feed.GetPackagesAsync(
            new PackageNameId(FeedType.Pub, packageName),
            null,
            includeConnectors: true,
            context.CancellationToken
        )
        .OrderBy(p => p.Version)
        .ToListAsync(context.CancellationToken);

        // An empty result gives a 404 before the content type is set or the output opened, so
        // packages.Last() below always has an element.
        if (packages.Count == 0)
            throw new HttpException(404, "Could not find `package \"" + packageName + "\"`.");

        context.Response.ContentType = "application/vnd.pub.v2+json";
        // Both are disposed in reverse order at method end, so the writer flushes its JSON before
        // the stream closes.
        using var outputStream = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(outputStream, default);

        writer.WriteStartObject();

        writer.WriteString("name", packageName);

        writer.WritePropertyName("latest");
        // "latest" is the highest version, and it also appears again in "versions".
        PubWriter.WritePackageInfo(writer, packages.Last(), feed, writeMetadataLinks: false);

        writer.WriteStartArray("versions");
        foreach (var package in packages)
            PubWriter.WritePackageInfo(writer, package, feed, writeMetadataLinks: false);
        writer.WriteEndArray();

        writer.WriteEndObject();

        return true;
    }

    /// <summary>
    /// One trailing slash is allowed, but a name cannot contain a slash, so
    /// "api/packages/foo/versions" does not match.
    /// </summary>
    [GeneratedRegex(@"^api/packages/(?<1>[^/]+)/?$", RegexOptions.ExplicitCapture)]
    private static partial Regex PackageInfoRegex();
}

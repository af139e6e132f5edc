/*
 * Serves npm registry metadata for GET and HEAD requests. A bare package path returns the full
 * package document, and a path that includes a version returns a single version document.
 * TryGetPackageName splits the relative URL into scope, name and optional version. JSON is then
 * streamed straight to the compressed response with Utf8JsonWriter. For the full document, the
 * handler walks the stored packages of that name once, writing each version through
 * WritePackageVersion while collecting publish times and the highest version. It then appends
 * time, dist-tags and a few top-level fields taken from that highest version.
 */
using System.Buffers.Text;
using System.Collections.Frozen;
using System.Text.Json;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

using Privobex.Data;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;

internal sealed class NpmPackageMetadataHandler : NpmFeedHandlerBase
{
    /// <summary>
    /// Top-level fields copied from the highest version's raw JSON onto the document root,
    /// alongside the versions map.
    /// </summary>
    private static readonly System.Collections.Frozen.FrozenSet<string> PromotedProperties = new[]
    {
        "author", "description", "license", "maintainers", "readme", "readmeFilename"
    }.ToFrozenSet();

    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        var method = context.Request.HttpMethod;
        if (method != "GET" && method != "HEAD")
            return false;

        var packageInfo = TryGetPackageName(relativeUrl);
        // An empty path splits into one empty segment, which gives an empty name and is refused
        // here.
        if (packageInfo is null || string.IsNullOrEmpty(packageInfo.Name))
            return false;

        if (packageInfo.Version is null)
        {
            // Maps each version to its publish time. It serves as the duplicate check in the loop
            // and later fills the time object.
            var versionTimes = new Dictionary<PackageVersion, DateTime>();

            using var outputStream = context.GetOutputStreamWithCompression();
            using var writer = new Utf8JsonWriter(outputStream);

            writer.WriteStartObject();
            writer.WriteString("_id", new NpmPackageId(packageInfo.Name, packageInfo.Scope).ToString());
            if (feed.Data.FeedState_Number.HasValue)
                writer.WriteNumber("_rev", feed.Data.FeedState_Number.GetValueOrDefault());
            writer.WriteString("name", new NpmPackageId(packageInfo.Name, packageInfo.Scope).ToString());

            var latestPackage = default(INpmPackage);
            writer.WriteStartObject("versions");

            var packageName = new PackageNameId(FeedType.Npm, packageInfo.Name, packageInfo.Scope, null);

            await foreach (var package in feed.GetPackagesAsync(packageName, cancellationToken: context.CancellationToken))
            {
                // Versions without a publish date are always written. Dated ones are written only
                // the first time that version appears, since TryAdd fails on a repeated key.
                if (!package.Published.HasValue || versionTimes.TryAdd(package.Version, package.Published.GetValueOrDefault()))
                {
                    // Keeps the highest version by comparison, so the order in which packages are
                    // enumerated does not matter.
                    if (latestPackage == null || latestPackage.Version < package.Version)
                        latestPackage = package;

                    // The normalized string is the key here, in time and in dist-tags, so all
                    // three sections name a version with the same text.
                    writer.WritePropertyName(package.Version.ToNormalizedUniqueString());
                    WritePackageVersion(writer, package, feed);
                }
            }

            if (latestPackage == null)
                throw new NpmException(404, "Package not found.", "Package was not found.");

            writer.WriteEndObject();

            writer.WriteStartObject("time");
            foreach (var item in versionTimes)
                writer.WriteString(item.Key.ToNormalizedUniqueString(), item.Value);
            if (versionTimes.Count > 0)
            {
                // created takes the time stored for the lowest version and modified the time for
                // the highest, ordered by version rather than by date.
                writer.WriteString("created", versionTimes.MinBy(t => t.Key).Value);
                writer.WriteString("modified", versionTimes.MaxBy(t => t.Key).Value);
            }
            writer.WriteEndObject();

            writer.WriteStartObject("dist-tags");
            var tags = await feed.GetPackageTagsAsync(packageName, includeConnectors: true);
            foreach (var tag in tags)
                writer.WriteString(tag.Key, tag.Value.ToNormalizedUniqueString());
            writer.WriteEndObject();

            foreach (var prop in latestPackage.RawJson.EnumerateObject())
            {
                if (PromotedProperties.Contains(prop.Name))
                    prop.WriteTo(writer);
            }

            writer.WriteEndObject();
        }
        else
        {
            // A single-version request looks the version up directly; a missing one is a 404.
            var package = await feed.GetPackageAsync(new PackageVersionId(new PackageNameId(FeedType.Npm, packageInfo.Name, packageInfo.Scope, null), packageInfo.Version), cancellationToken: context.CancellationToken)
                ?? throw new NpmException(404, "Package not found.", "Package version was not found.");

            using var outputStream = context.GetOutputStreamWithCompression();
            using var writer = new Utf8JsonWriter(outputStream);
            WritePackageVersion(writer, package, feed);
        }

        return true;
    }


    private static void WritePackageVersion(Utf8JsonWriter writer, INpmPackage package, NpmFeed feed)
    {
        writer.WriteStartObject();
        writer.WriteString("_id", $"{package.PUrl.Name.ToReadableName()}@{package.Version}");
        writer.WriteString("name", package.PUrl.Name.ToReadableName());
        writer.WriteString("version", package.Version.ToString());

        var writtenDist = false;

        foreach (var el in package.RawJson.EnumerateObject())
        {
            switch (el.Name)
            {
                case "_id":
                case "name":
                case "version":
                    continue;
            }

            writer.WritePropertyName(el.Name);

            if (el.Name == "dist")
            {
                writer.WriteStartObject();

                foreach (var y in el.Value.EnumerateObject())
                {
                    switch (y.Name)
                    {
                        case "tarball":
                        case "shasum":
                        case "integrity":
                            // These are dropped from the stored dist and regenerated by
                            // WriteDistContent.
                            continue;
                    }
                    y.WriteTo(writer);
                }

                WriteDistContent(writer, package, feed);
                writer.WriteEndObject();
                writtenDist = true;
            }
            else
            {
                el.Value.WriteTo(writer);
            }
        }

        // Stored JSON with no dist field still gets one, so every version carries a tarball URL.
        if (!writtenDist)
        {
            writer.WriteStartObject("dist");

            WriteDistContent(writer, package, feed);

            writer.WriteEndObject();
        }

        writer.WriteEndObject();

        static void WriteDistContent(Utf8JsonWriter writer, INpmPackage package, NpmFeed feed)
        {
            // The tarball URL is the feed base URL joined to the download path. shasum is
            // lowercase hex SHA-1 and integrity is "sha512-" plus base64 SHA-512; each is written
            // only when its hash is stored.
            writer.WriteString("tarball", feed.ProGetBaseUrl + package.DownloadUrl);
            if (package.SHA1 != null)
                writer.WriteString("shasum", Convert.ToHexStringLower(package.SHA1));
            if (package.SHA512 != null)
                writer.WriteString("integrity", "sha512-" + Convert.ToBase64String(package.SHA512));
        }
    }
    private static PackageInfo TryGetPackageName(string relativeUrl)
    {
        // Trimming slashes first makes "/foo/" and "foo" parse the same way. The '@' test runs on
        // the raw segment, so an escaped "%40s%2Fn" takes the unscoped branch and unescapes to the
        // single name "@s/n".
        var parts = relativeUrl.Trim('/').Split('/');
        if (parts.Length == 0)
            return null;

        string scope = null;
        string name;
        string version = null;

        if (parts[0].StartsWith('@'))
        {
            // Example: "@s/n/1.0.0" gives scope "@s" with its '@' kept, name n and version 1.0.0.
            // Fewer than two or more than three segments is rejected.
            if (parts.Length is <= 1 or > 3)
                return null;

            scope = Uri.UnescapeDataString(parts[0]);
            name = Uri.UnescapeDataString(parts[1]);
            if (parts.Length == 3)
                version = Uri.UnescapeDataString(parts[2]);
        }
        else
        {
            if (parts.Length > 2)
                return null;

            name = Uri.UnescapeDataString(parts[0]);
            if (parts.Length == 2)
                version = Uri.UnescapeDataString(parts[1]);
        }

        // A name or version starting with '-' is refused, which leaves paths such as -/ping to
        // other handlers.
        if (name.StartsWith('-') || version?.StartsWith('-') == true)
            return null;

        return new PackageInfo(scope, name, version);
    }


    private sealed record PackageInfo(string Scope, string Name, string Version);
}

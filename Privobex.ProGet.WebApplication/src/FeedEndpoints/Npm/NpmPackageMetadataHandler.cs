/*
 * Serves npm registry metadata for GET and HEAD requests by turning the relative URL into a scope,
 * name and optional version. Without a version it writes a full package document: the id, the feed
 * state as the revision, a versions object built by WritePackageVersion for each package the feed
 * returns, a publish time map, the feed's dist-tags, and a few top-level fields copied from the
 * highest version. With a version it writes only that version's document. WritePackageVersion
 * copies each version's stored JSON but rebuilds its dist block from feed data, so download links
 * and hashes point at this feed.
 */
using System.Collections.Frozen;
using System.Text.Json;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Webs;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed class NpmPackageMetadataHandler : NpmFeedHandlerBase
{
    /// <summary>
    /// Top-level fields copied from the highest version's raw JSON into the full package document;
    /// every other raw property stays inside the per-version entries.
    /// </summary>
    private static readonly FrozenSet<string> PromotedProperties = new HashSet<string>
    {
        "author",
        "description",
        "license",
        "maintainers",
        "readme",
        "readmeFilename"
    }.ToFrozenSet();

    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        // Returning false lets another npm handler try the request.
        if (context.Request.HttpMethod is not "GET" and not "HEAD")
            return false;

        // An empty relative URL yields an empty name, so the handler declines rather than listing
        // anything.
        var package = TryGetPackageName(relativeUrl);
        if (package is null || string.IsNullOrEmpty(package.Name))
            return false;

        if (package.Version is null)
        {
            var versionTimes = new Dictionary<PackageVersion, DateTime>();
            using (var stream = context.GetOutputStreamWithCompression())
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();

                writer.WriteString("_id", new NpmPackageId(package.Name, package.Scope).ToString());
                if (feed.FeedStateNumber is not null)
                    writer.WriteNumber("_rev", feed.FeedStateNumber.Value);
                writer.WriteString("name", new NpmPackageId(package.Name, package.Scope).ToString());

                writer.WriteStartObject("versions");
                INpmPackage? latestPackage = null;
                var packageName = new PackageNameId(FeedType.NPM, package.Name, package.Scope);
                await foreach (var p in feed.GetPackagesAsync(packageName, default, true, context.CancellationToken))
                {
                    // A version that repeats one already recorded with a publish time is skipped.
                    // For example, if the feed yields 1.0.0 twice, both with times, only the first
                    // is written. Versions with no publish time are always written but never
                    // appear in the time map.
                    if (p.Published is not null && !versionTimes.TryAdd(p.Version, p.Published.Value))
                        continue;
                    // The highest version by version comparison wins, not the most recently
                    // published one. Its raw JSON supplies the promoted fields below.
                    if (latestPackage is null || latestPackage.Version < p.Version)
                        latestPackage = p;

                    writer.WritePropertyName(p.Version.ToNormalizedUniqueString());
                    WritePackageVersion(writer, p, feed);
                }

                // The 404 is raised only after the loop, so a name with no versions at all is
                // reported as not found.
                if (latestPackage is null)
                    throw new NpmException(404, "Package not found.", "Package was not found.");
                writer.WriteEndObject();

                writer.WriteStartObject("time");
                foreach (var t in versionTimes)
                    writer.WriteString(t.Key.ToNormalizedUniqueString(), t.Value);
                // Created and modified use the lowest and highest version, not the earliest and
                // latest time. If no version had a publish time both are omitted.
                if (versionTimes.Count > 0)
                {
                    writer.WriteString("created", versionTimes.MinBy(t => t.Key).Value);
                    writer.WriteString("modified", versionTimes.MaxBy(t => t.Key).Value);
                }
                writer.WriteEndObject();

                writer.WriteStartObject("dist-tags");
                // Tag values are written as normalized version strings, the same form used for the
                // keys of the versions object.
                var tags = await feed.GetPackageTagsAsync(packageName, true);
                foreach (var tag in tags)
                    writer.WriteString(tag.Key, tag.Value.ToNormalizedUniqueString());
                writer.WriteEndObject();

                foreach (var property in latestPackage.RawJson.EnumerateObject())
                {
                    if (PromotedProperties.Contains(property.Name))
                        property.WriteTo(writer);
                }

                writer.WriteEndObject();
            }
        }
        else
        {
            // A single-version request; a missing version becomes an npm-style 404.
            var p = await feed.GetPackageAsync(new PackageVersionId(new PackageNameId(FeedType.NPM, package.Name, package.Scope), package.Version), true, context.CancellationToken)
                ?? throw new NpmException(404, "Package not found.", "Package version was not found.");

            using var stream = context.GetOutputStreamWithCompression();
            using var writer = new Utf8JsonWriter(stream);
            WritePackageVersion(writer, p, feed);
        }

        return true;
    }

    /// <summary>
    /// Writes _id as "name@version", then name and version from feed data, overriding the same keys
    /// in the stored JSON. Every other stored property is copied unchanged except dist, whose
    /// tarball, shasum and integrity are replaced while its other members are kept. If there is no
    /// stored dist, one is appended at the end.
    /// </summary>
    private static void WritePackageVersion(Utf8JsonWriter writer, INpmPackage package, NpmFeed feed)
    {
        static void writeDistContent(Utf8JsonWriter w, INpmPackage p, NpmFeed f)
        {
            // The tarball link is the feed's base URL concatenated with the package's download
            // path, so clients fetch from this server.
            w.WriteString("tarball", f.ProGetBaseUrl + p.DownloadUrl);
            if (p.SHA1 is not null)
                w.WriteString("shasum", AH.FormatHex(p.SHA1));
            if (p.SHA512 is not null)
                w.WriteString("integrity", "sha512-" + Convert.ToBase64String(p.SHA512));
        }

        writer.WriteStartObject();
        writer.WriteString("_id", $"{package.PUrl.Name.ToReadableName()}@{package.Version}");
        writer.WriteString("name", package.PUrl.Name.ToReadableName());
        writer.WriteString("version", package.Version.ToString());
        // Stays true only when the stored JSON has no dist property, so that a dist block is
        // always written.
        var needsDist = true;
        foreach (var property in package.RawJson.EnumerateObject())
        {
            if (property.Name is "_id" or "name" or "version")
                continue;
            writer.WritePropertyName(property.Name);
            if (property.Name == "dist")
            {
                writer.WriteStartObject();
                foreach (var p in property.Value.EnumerateObject())
                {
                    if (p.Name is "tarball" or "shasum" or "integrity")
                        continue;
                    p.WriteTo(writer);
                }

                writeDistContent(writer, package, feed);
                writer.WriteEndObject();
                needsDist = false;
            }
            else
            {
                property.Value.WriteTo(writer);
            }
        }

        if (needsDist)
        {
            writer.WriteStartObject("dist");
            writeDistContent(writer, package, feed);
            writer.WriteEndObject();
        }

        writer.WriteEndObject();
    }

    private static PackageInfo? TryGetPackageName(string relativeUrl)
    {
        var names = relativeUrl.Trim('/').Split('/');
        if (names.Length == 0)
            return null;

        string? scope = null;
        string name;
        string? version = null;

        if (names[0].StartsWith('@'))
        {
            if (names.Length is <= 1 or > 3)
                return null;

            scope = Uri.UnescapeDataString(names[0]);
            name = Uri.UnescapeDataString(names[1]);

            if (names.Length == 3)
                version = Uri.UnescapeDataString(names[2]);
        }
        else
        {
            if (names.Length >= 3)
                return null;

            name = Uri.UnescapeDataString(names[0]);

            if (names.Length == 2)
                version = Uri.UnescapeDataString(names[1]);
        }

        // Names or versions starting with '-' are rejected, so npm's special routes such as
        // "-/ping" or "name/-rev/…" are never read as packages.
        if (name.StartsWith('-') || version?.StartsWith('-') is true)
            return null;

        return new(scope, name, version);
    }

    private sealed record PackageInfo(string? Scope, string Name, string? Version);
}

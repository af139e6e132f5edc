/*
 * Serves a sparse Cargo registry from a feed by matching the request's relative URL against three
 * patterns in turn: the registry config.json, crate file downloads, and per-crate index files. The
 * index path streams one JSON line per crate version. Each dependency in that line is written by
 * WriteDepAsync, which decides which registry Cargo should resolve the dependency from. That
 * decision may query the feed, and its answer is kept in a process-wide memory cache for fifteen
 * minutes. A false return means no pattern matched and nothing was written.
 */
using System;
using System.Linq;
using System.Runtime.Caching;
using System.Text.Json;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cargo;
internal sealed partial class CargoIndexHandler : EndpointSubhandler<CargoFeed>
{
    /// <summary>
    /// Written after each index entry so every version sits on its own line, as Cargo's
    /// line-delimited index format expects.
    /// </summary>
    private static readonly byte[] CrLf = "\r\n"u8.ToArray();
    /// <summary>
    /// MemoryCache.Default is shared by the whole process, so keys below embed the feed id to keep
    /// feeds apart.
    /// </summary>
    private static ObjectCache dependenciesCache = MemoryCache.Default;

    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CargoFeed feed, string relativeUrl)
    {
        // Checked first because config.json needs no privilege check; the anonymous-access test
        // inside decides whether Cargo must send credentials.
        var fileMatch = IndexConfigRegex().Match(relativeUrl);
        if (fileMatch.Success)
        {
            using (var writer = new Utf8JsonWriter(context.Response.OutputStream))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("dl");
                // "dl" points Cargo at the crates download route matched below; trimming the slash
                // avoids a double slash for base URLs ending in '/'.
                writer.WriteStringValue(feed.ProGetBaseUrl.TrimEnd('/') + "/crates");
                writer.WritePropertyName("api");
                writer.WriteStringValue(feed.ProGetBaseUrl.TrimEnd('/'));
                // If CurrentTaskChecker is null, the lifted comparison with null is false, so
                // auth-required is omitted; it is written only when the anonymous user's
                // FeedConsumer privilege on this feed is zero or less.
                if (Privobex.Security.UserContext.CurrentTaskChecker?.FindPrivilege(Privobex.Extensibility.UserDirectories.UserDirectory.AnonymousUser, new(ProGetSecuredTask.FeedConsumer, feed.FeedId)) <= 0)
                {
                    writer.WritePropertyName("auth-required");
                    writer.WriteBooleanValue(true);
                }
                writer.WriteEndObject();
                return true;
            }
        }

        var downloadMatch = PackageDownloadRegex().Match(relativeUrl);
        if (downloadMatch.Success)
        {
            // Downloads need FeedConsumer, while index reads below need only FeedView.
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedConsumer, feed.FeedId);

            var name = downloadMatch.Groups[1].Value;
            var version = downloadMatch.Groups[2].Value;

            // Both a missing package and a null stream at the later download step turn into the
            // same 404 text.
            var package = await feed.GetPackageAsync(new PackageVersionId(new PackageNameId(FeedType.Cargo, name, null, null), version, default, null), true, context.CancellationToken) ?? throw new HttpException(404, $"Package {name} {version} not found.");
            // An unpublished date falls back to now, so such packages will rarely yield a 304.
            var lastModified = package.Published?.ToUniversalTime() ?? DateTime.UtcNow;
            // When CheckModified returns true, only the 304 status is sent and the package stream
            // is never opened.
            if (CargoFeedHandler.CheckModified(context, lastModified))
            {
                context.Response.StatusCode = 304;
                return true;
            }

            using var stream = await feed.DownloadPackageAsync(package, apiContext, OpenPackageOptions.Default, context.CancellationToken) ?? throw new HttpException(404, $"Package {name} {version} not found.");
            context.Response.Cache.SetLastModified(lastModified);
            await context.Response.TransmitStreamAsync(stream, package.FileName, "application/octet-stream", package.Size);
            return true;
        }

        // Index paths follow Cargo's layout: one-character names under 1/, two-character names
        // under 2/, three-character names under 3/<x>/, and longer names under two two-character
        // folders, so "serde" is requested as se/rd/serde. Group 1 is the crate name in every
        // form.
        var indexMatch = PackageIndexRegex().Match(relativeUrl);
        if (indexMatch.Success)
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feed.FeedId);

            var name = indexMatch.Groups[1].Value;
            var packagesAsync = feed.GetPackagesAsync(new PackageNameId(FeedType.Cargo, name, null, null), null, true, context.CancellationToken);
            context.Response.ContentType = "text/plain";
            // The threshold is always two minutes before now and Last-Modified is stamped as now,
            // so freshness is judged purely by time and not by actual package changes.
            if (CargoFeedHandler.CheckModified(context, DateTime.UtcNow.AddMinutes(-2)))
            {
                context.Response.StatusCode = 304;
                return true;
            }
            context.Response.Cache.SetLastModified(DateTime.UtcNow);

            bool foundMatch = false;
            // Versions are sorted ascending so the index lines run from oldest to newest.
            await foreach (var package in packagesAsync.OrderBy(p => p.Version))
            {
                foundMatch = true;
                // A new writer per package lets each JSON object be flushed and closed before the
                // CRLF separator goes straight onto the stream; writing CRLF before the flush
                // would put it ahead of buffered JSON.
                using (var writer = new Utf8JsonWriter(context.Response.OutputStream))
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", package.Name);
                    writer.WriteString("vers", package.Version.ToString());

                    writer.WritePropertyName("deps");
                    writer.WriteStartArray();

                    // The four loops emit all dependencies into one "deps" array, tagging each
                    // group with its kind; a null manifest gives an empty array.
                    foreach (var dependency in package.Manifest?.Dependencies ?? [])
                    {
                        await WriteDepAsync(writer, dependency, CargoFeed.CargoDependencyKind.normal, feed, context);
                    }

                    foreach (var dependency in package.Manifest?.DevDependencies ?? [])
                    {
                        await WriteDepAsync(writer, dependency, CargoFeed.CargoDependencyKind.dev, feed, context);
                    }

                    foreach (var dependency in package.Manifest?.BuildDependencies ?? [])
                    {
                        await WriteDepAsync(writer, dependency, CargoFeed.CargoDependencyKind.build, feed, context);
                    }

                    foreach (var dependency in package.Manifest?.TargetDependencies ?? [])
                    {
                        await WriteDepAsync(writer, dependency, CargoFeed.CargoDependencyKind.target, feed, context);
                    }

                    writer.WriteEndArray();

                    // The checksum is written only when a SHA-256 hash is known.
                    if (package.SHA256 != null)
                        writer.WriteString("cksum", AH.FormatHex(package.SHA256));

                    // "features" is always emitted, as an empty object when the manifest has none,
                    // while "features2" below appears only when present.
                    writer.WritePropertyName("features");
                    writer.WriteStartObject();
                    if (package.Manifest?.Features != null)
                    {
                        foreach (var feature in package.Manifest.Features)
                        {
                            writer.WritePropertyName(feature.Key);
                            writer.WriteStartArray();
                            foreach (var subfeature in feature.Value)
                                writer.WriteStringValue(subfeature);
                            writer.WriteEndArray();
                        }
                    }
                    writer.WriteEndObject();

                    if (package.Manifest?.Features2 != null)
                    {
                        writer.WritePropertyName("features2");
                        writer.WriteStartObject();
                        foreach (var feature in package.Manifest.Features2)
                        {
                            writer.WritePropertyName(feature.Key);
                            writer.WriteStartArray();
                            foreach (var subfeature in feature.Value)
                            {
                                writer.WriteStringValue(subfeature);
                            }
                            writer.WriteEndArray();
                        }
                        writer.WriteEndObject();
                    }

                    // Marks the entry as index format version 2, which permits the features2
                    // field.
                    writer.WriteNumber("v", 2);

                    if (!string.IsNullOrWhiteSpace(package.Manifest?.Links))
                        writer.WriteString("links", package.Manifest?.Links);

                    if (!string.IsNullOrWhiteSpace(package.Manifest?.RustVersion))
                        writer.WriteString("rust_version", package.Manifest?.RustVersion);

                    // Unlisted packages are reported to Cargo as yanked.
                    writer.WriteBoolean("yanked", !package.Listed);

                    // The format writes a literal Z after the seconds; the value is not converted
                    // to UTC here.
                    if (package.Published.HasValue)
                        writer.WriteString("pubtime", package.Published.Value.ToString("yyyy-MM-ddTHH:mm:ssZ"));

                    writer.WriteEndObject();
                    await writer.FlushAsync(context.CancellationToken);
                    await writer.DisposeAsync();

                    await context.Response.OutputStream.WriteAsync(CrLf, context.CancellationToken);
                }
            }

            // The 404 comes only after enumeration, so a crate with no versions still passes the
            // 304 check first.
            if (!foundMatch)
            {
                throw new HttpException(404, $"Could not find crate " + name);
            }

            return true;
        }

        // No pattern matched, so the caller can try other handlers.
        return false;
    }

    /// <summary>
    /// Writes one dependency object into the open "deps" array. For the target kind, the
    /// dependency's own Dependency label picks the kind: null or "Dependencies" gives normal, "Dev
    /// Dependencies" gives dev, and any other label, including "Build Dependencies", gives build.
    /// </summary>
    private async Task WriteDepAsync(Utf8JsonWriter writer, CargoDependency dependency, CargoFeed.CargoDependencyKind kind, CargoFeed feed, AhHttpContext context)
    {
        writer.WriteStartObject();
        writer.WriteString("name", dependency.Name);
        writer.WriteString("req", dependency.Version);
        writer.WriteBoolean("optional", dependency.Optional);
        writer.WriteString("kind", kind == CargoFeed.CargoDependencyKind.target
            ? (dependency.Dependency == "Dependencies" || dependency.Dependency == null
                ? "normal"
                : (dependency.Dependency == "Dev Dependencies" ? "dev" : "build"))
            : kind.ToString()
        );

        writer.WritePropertyName("default_features");
        // An unset DefaultFeatures is reported as true, matching Cargo's default.
        writer.WriteBooleanValue(dependency.DefaultFeatures ?? true);

        writer.WritePropertyName("features");
        writer.WriteStartArray();
        foreach (var f in dependency.Features ?? [])
        {
            writer.WriteStringValue(f);
        }
        writer.WriteEndArray();

        // With the override on, every dependency gets a null registry, so Cargo resolves all of
        // them from this feed.
        if (feed.OverrideAllDependencyResolutionThroughFeed)
        {
            writer.WriteNull("registry");
        }
        else
        {
            // Whitespace-only or empty registry values are treated as unset.
            var registry = AH.NullIf(dependency.Registry?.Trim(), string.Empty);
            //If is current feed, then just leave blank to force feed registry
            if (registry != null && registry.Equals($"sparse+{context.Request.Url.GetLeftPart(UriPartial.Authority)}/cargo/{feed.FeedName.ToLower()}/", StringComparison.OrdinalIgnoreCase))
            {
                // A registry naming this same feed's sparse URL, built from the request authority
                // and lowercased feed name, is also nulled so it resolves from the feed.
                registry = null;
            }
            //If not set, and not forcing project specific feed resolution, check if exists on primary feed
            else if (registry == null && feed.ForceUnspecifiedDependencyResolutionThroughFeed)
            {
                // Left null so unspecified dependencies always resolve through this feed without a
                // lookup.
                registry = null;
            }
            else if (registry == null)
            {
                //Within the primary feed, do we have a needed package or always hit official registry?
                var cacheKey = $"cargo-dep~~{feed.FeedId}~~{dependency.Name.ToLower()}";
                // The key lowercases the crate name, so "Serde" and "serde" share one cached
                // answer per feed.
                bool? existsOnFeed = (bool?)dependenciesCache[cacheKey];
                if (existsOnFeed == null)
                {
                    existsOnFeed = await feed.GetPackagesAsync(new PackageNameId(Privobex.ProGet.Feeds.FeedType.Cargo, dependency.Name, null, null), null, true, context.CancellationToken)
                        .AnyAsync()
                        .ConfigureAwait(false);

                    // Add does not replace an entry that another request inserted meanwhile;
                    // either way the entry expires fifteen minutes after insertion.
                    dependenciesCache.Add(cacheKey, existsOnFeed, DateTimeOffset.UtcNow.AddMinutes(15));
                }

                // A crate the feed has gets a null registry, and any other crate is pointed at the
                // public crates.io index.
                registry = (bool)existsOnFeed ? null : "https://github.com/rust-lang/crates.io-index";
            }

            // A null registry is written as a JSON null.
            writer.WriteString("registry", registry);
        }

        // "package" carries a renamed dependency's real crate name and is emitted only when
        // non-blank.
        if(!string.IsNullOrWhiteSpace(dependency.Package))
            writer.WriteString("package", dependency.Package);

        // Always written; a null target becomes a JSON null.
        writer.WriteString("target", dependency.Target);
        writer.WriteEndObject();
    }


    /// <summary>
    /// Matches crates/&lt;name&gt;/&lt;version&gt;/download. Neither segment may contain a slash,
    /// and group 1 is the name and group 2 the version.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^crates/(?<1>[^/]+)/(?<2>[^/]+)/download$", System.Text.RegularExpressions.RegexOptions.ExplicitCapture)]
    private static partial System.Text.RegularExpressions.Regex PackageDownloadRegex();

    /// <summary>
    /// Only the exact path config.json matches.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^config\\.json$", System.Text.RegularExpressions.RegexOptions.ExplicitCapture)]
    private static partial System.Text.RegularExpressions.Regex IndexConfigRegex();

    // reference: https://doc.rust-lang.org/cargo/reference/registry-index.html#index-files
    [System.Text.RegularExpressions.GeneratedRegex("^1/(?<1>[^/])$|^2/(?<1>[^/]{2})$|^3/./(?<1>[^/]{3})$|^../../(?<1>[^/]+)$", System.Text.RegularExpressions.RegexOptions.ExplicitCapture)]
    private static partial System.Text.RegularExpressions.Regex PackageIndexRegex();
}

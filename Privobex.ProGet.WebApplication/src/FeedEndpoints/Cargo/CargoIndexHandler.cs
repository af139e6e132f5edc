/*
 * Serves the read side of a Cargo registry for one feed: the registry config document, .crate file
 * downloads and per-crate sparse index files. ProcessRequestAsync tries the config, download and
 * index patterns against the relative URL in that order, and returns false when none of them
 * match. The download and index branches compute a last-modified time, answer 304 when
 * CargoFeedHandler.CheckModified returns true, and otherwise set that time on the response. An
 * index file is written as one JSON object per version, and WriteDependency supplies each entry of
 * its "deps" array.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cargo;

internal sealed partial class CargoIndexHandler : EndpointSubhandler<CargoFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CargoFeed feed, string relativeUrl)
    {
        var configMatch = IndexConfigRegex().Match(relativeUrl);
        if (configMatch.Success)
        {
            // The using declaration disposes the writer when the if block ends, after the return
            // value is chosen. Disposing flushes the buffered JSON to the output stream.
            using var writer = new Utf8JsonWriter(context.Response.OutputStream);
            writer.WriteStartObject();
            writer.WritePropertyName("dl");
            writer.WriteStringValue(feed.ProGetBaseUrl.TrimEnd('/') + "/crates");
            writer.WritePropertyName("api");
            writer.WriteStringValue(feed.ProGetBaseUrl.TrimEnd('/'));
            // FindPrivilege yields a nullable value. If there is no task checker, the lifted
            // comparison is false and "auth-required" is left out. Otherwise the flag is added
            // when the anonymous user's package privilege on this feed is zero or less.
            if (UserContext.CurrentTaskChecker?.FindPrivilege(UserDirectory.AnonymousUser, new(ProGetSecuredTask.Operations_Packages, feed.FeedId)) <= 0)
            {
                writer.WritePropertyName("auth-required");
                writer.WriteBooleanValue(true);
            }
            writer.WriteEndObject();

            return true;
        }

        var downloadMatch = PackageDownloadRegex().Match(relativeUrl);
        if (downloadMatch.Success)
        {
            // The packages privilege is checked before the package is looked up or streamed.
            apiContext.ValidatePrivileges(ProGetSecuredTask.Operations_Packages, feed.FeedId);

            var crateName = downloadMatch.Groups[1].Value;
            var crateVersion = downloadMatch.Groups[2].Value;
            var package = await feed.GetPackageAsync(new PackageVersionId(new PackageNameId(FeedType.Cargo, crateName), crateVersion), true, context.CancellationToken);
            if (package == null)
                throw new HttpException(404, $"Package {crateName} {crateVersion} not found.");

            // The download branch compares the publish time in UTC. A package with no publish time
            // uses the current moment instead.
            var lastModified = package.Published?.ToUniversalTime() ?? DateTime.UtcNow;
            if (CargoFeedHandler.CheckModified(context, lastModified))
            {
                context.Response.StatusCode = 304;
                return true;
            }

            // The package can exist while its content is unavailable, so a null stream also leads
            // to a 404.
            using var stream = await feed.DownloadPackageAsync(package, apiContext, cancellationToken: context.CancellationToken);
            if (stream == null)
                throw new HttpException(404, $"Package {crateName} {crateVersion} not found.");

            // The header is set only after the 304 check and the null-stream check, just before
            // the bytes are sent.
            context.Response.Cache.SetLastModified(lastModified);
            await context.Response.TransmitStreamAsync(stream, package.FileName, "application/octet-stream", package.Size);

            return true;
        }

        var indexMatch = PackageIndexRegex().Match(relativeUrl);
        if (indexMatch.Success)
        {
            // The index branch needs only the view privilege, not the packages privilege that
            // downloads require.
            apiContext.ValidatePrivileges(ProGetSecuredTask.Operations_View, feed.FeedId);
            
            var crateName = indexMatch.Groups[1].Value;
            
            // Versions are sorted in ascending order, so the index lists the oldest version first.
            var versions = await feed.GetPackagesAsync(new PackageNameId(FeedType.Cargo, crateName), null, true, context.CancellationToken).OrderBy(p => p.Version).ToListAsync();
            if (versions.Count <= 0)
                throw new HttpException(404, $"Could not find crate {crateName}");

            context.Response.ContentType = "text/plain";

            // The newest publish time among all versions becomes the index's last-modified value.
            // A version without a publish time counts as the current local time.
            var lastModified = versions.Max(p => p.Published ?? DateTime.Now);
            if (CargoFeedHandler.CheckModified(context, lastModified))
            {
                context.Response.StatusCode = 304;
                return true;
            }
            context.Response.Cache.SetLastModified(lastModified);

            // Each version becomes one complete JSON object on its own line. The object is built
            // in a private buffer and then copied to the response.
            foreach (var package in versions)
            {
                using var buffer = new MemoryStream();
                // The inner using disposes the writer before the buffer is rewound and copied, so
                // the object is complete at that point.
                using (var writer = new Utf8JsonWriter(buffer))
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", package.Name);//The package name.
                    writer.WriteString("vers", package.Version.ToString());//The package version.
                    
                    writer.WritePropertyName("deps"); //Dependencies.
                    writer.WriteStartArray();
                    foreach (var dep in package.Manifest?.Dependencies ?? Array.Empty<CargoDependency>())
                        WriteDependency(writer, dep, CargoFeed.CargoDependencyKind.Normal);
                    foreach (var dep in package.Manifest?.DevDependencies ?? Array.Empty<CargoDependency>())
                        WriteDependency(writer, dep, CargoFeed.CargoDependencyKind.Dev);
                    foreach (var dep in package.Manifest?.BuildDependencies ?? Array.Empty<CargoDependency>())
                        WriteDependency(writer, dep, CargoFeed.CargoDependencyKind.Build);
                    foreach (var dep in package.Manifest?.TargetDependencies ?? Array.Empty<CargoDependency>())
                        WriteDependency(writer, dep, CargoFeed.CargoDependencyKind.Target);
                    writer.WriteEndArray();

                    // When the checksum is null, the "cksum" property is left out entirely.
                    if (package.SHA256 != null)
                        writer.WriteString("cksum", AH.FormatHex(package.SHA256, false));//SHA256 checksum of the .crate file.

                    writer.WritePropertyName("features");//Map of features and corresponding values: https://doc.rust-lang.org/cargo/reference/features.html
                    writer.WriteStartObject();
                    if (package.Manifest?.Features != null)
                    {
                        foreach (var f in package.Manifest.Features)
                        {
                            writer.WritePropertyName(f.Key);
                            writer.WriteStartArray();
                            foreach (var s in f.Value)
                                writer.WriteStringValue(s);
                            writer.WriteEndArray();
                        }
                    }
                    writer.WriteEndObject();

                    if (package.Manifest?.Resolver != null)
                        writer.WriteNumber("v", package.Manifest.Resolver.Value);//The "v" field, taken from the manifest's resolver setting.

                    if (!string.IsNullOrWhiteSpace(package.Manifest?.Links))
                        writer.WriteString("links", package.Manifest?.Links);//The links string value from the build script manifest setting.

                    if (!string.IsNullOrWhiteSpace(package.Manifest?.RustVersion))
                        writer.WriteString("rust_version", package.Manifest?.RustVersion);//The minimal supported Rust version.

                    // A package that is not listed is reported as yanked: Listed false gives
                    // "yanked": true.
                    writer.WriteBoolean("yanked", !package.Listed);//Whether or not this crate has been yanked.

                    writer.WriteEndObject();
                    await writer.FlushAsync();
                }
                // The buffer must be rewound to the start. At the end position, CopyToAsync would
                // copy nothing.
                buffer.Position = 0;
                await buffer.CopyToAsync(context.Response.OutputStream, context.CancellationToken);
                // These two bytes end the line for this version, so each object sits on its own
                // line.
                await context.Response.OutputStream.WriteAsync(PrivobexLib.UTF8Encoding.GetBytes("\r\n"), 0, 2);
                await context.Response.OutputStream.FlushAsync();
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// For example, "crates/serde/1.0.0/download" puts "serde" in group 1 and "1.0.0" in group 2.
    /// </summary>
    [GeneratedRegex("^crates/(?<1>[^/]+)/(?<2>[^/]+)/download$", RegexOptions.ExplicitCapture)]
    private static partial Regex PackageDownloadRegex();
    [GeneratedRegex("^config\\.json$", RegexOptions.ExplicitCapture)]
    private static partial Regex IndexConfigRegex();
    /// <summary>
    /// ExplicitCapture keeps the unnamed groups from capturing, so only the crate name lands in
    /// group 1. For example, "1/a" and "2/ab" match the first branch and "3/s/syn" the second.
    /// "se/rd/serde" matches the third branch, whose lookahead rejects paths that begin with 1/, 2/
    /// or 3/. The prefix characters are not compared with the name.
    /// </summary>
    [GeneratedRegex("^([1-2])/(?<1>[^/]+)$|^(3)/./(?<1>[^/]+)$|^(?![1-3]/)../../(?<1>[^/]+)$", RegexOptions.ExplicitCapture)]
    private static partial Regex PackageIndexRegex();

    /// <summary>
    /// Writes one dependency object and is used by the index branch for all four dependency lists.
    /// </summary>
    internal static void WriteDependency(Utf8JsonWriter writer, CargoDependency dependency, CargoFeed.CargoDependencyKind kind)
    {
        writer.WriteStartObject();

        writer.WriteString("name", dependency.Name);//Name of the dependency
        writer.WriteString("req", dependency.Version);//The semver requirement for this dependency
        writer.WriteBoolean("optional", dependency.Optional);//Whether or not this is an optional dependency
        // Normal, Dev and Build are written as "normal", "dev" and "build". For Target, the kind
        // comes from dependency.Dependency: null or "Dependencies" gives "normal", "Dev
        // Dependencies" gives "dev", and any other value gives "build".
        writer.WriteString("kind", kind != CargoFeed.CargoDependencyKind.Target ? kind.ToString().ToLowerInvariant() :
            dependency.Dependency == "Dependencies" || dependency.Dependency == null ? "normal"
            : dependency.Dependency == "Dev Dependencies" ? "dev" : "build");

        writer.WritePropertyName("default_features");//Whether the dependency has default features enabled.
        // A missing DefaultFeatures value is written as false.
        writer.WriteBooleanValue(dependency.DefaultFeatures ?? false);


        writer.WritePropertyName("features");//Array of features enabled for the dependency.
        writer.WriteStartArray();
        foreach (var f in dependency.Features ?? Array.Empty<string>())
            writer.WriteStringValue(f);
        writer.WriteEndArray();

        // The Git value fills the "registry" property only when it is not blank.
        if (!string.IsNullOrWhiteSpace(dependency.Git))
            writer.WriteString("registry", dependency.Git);//String of the URL to the index for the registry.

        if (!string.IsNullOrWhiteSpace(dependency.Package))
            writer.WriteString("package", dependency.Package);//If the dependency is renamed, this is a string of the actual package name.

        // This property is always present and is written as JSON null when Target is null.
        writer.WriteString("target", dependency.Target);//String of the target platform for target-specific dependencies.

        writer.WriteEndObject();
    }
}

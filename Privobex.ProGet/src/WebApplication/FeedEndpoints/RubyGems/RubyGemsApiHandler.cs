/*
 * Serves the RubyGems v1 web API for one feed. ProcessRequestAsync tests the feed-relative URL
 * against a fixed series of regular expressions in order. The first match checks the caller's
 * privileges, calls into the feed and writes the response. The gem, versions, search and
 * just-updated routes choose a JSON or YAML formatter from the URL's extension; both formatters
 * implement one interface and write the same field names from the same package properties. The
 * dependencies route writes the feed's own output, gzip-compressed when the client accepts it. A
 * URL that matches no route makes the method return false.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.Licenses;
using Privobex.Security;
using Privobex.Web;
using Privobex.ProGet.WebApplication.Security;
using Newtonsoft.Json;
using YamlDotNet.RepresentationModel;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;

internal sealed partial class RubyGemsApiHandler : RubyGemsFeedHandler
{
    /// <summary>
    /// Only the upload pattern and the name/extension patterns end in $. The api_key, yank and
    /// dependencies patterns match as prefixes, so any longer path after them reaches the same
    /// route. ExplicitCapture keeps only the numbered named groups (?&lt;1&gt;) and (?&lt;2&gt;)
    /// that the handler reads.
    /// </summary>
    [GeneratedRegex("^api/v1/api_key", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant)]
    private static partial Regex ApiKeyRegex();
    [GeneratedRegex("^api/v1/gems/yank", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant)]
    private static partial Regex ApiYankRegex();
    [GeneratedRegex("^api/v1/gems$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant)]
    private static partial Regex ApiUploadRegex();
    [GeneratedRegex("^api/v1/dependencies", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant)]
    private static partial Regex ApiDependenciesRegex();
    /// <summary>
    /// The name segment cannot contain a slash and is URL-unescaped before lookup; for example
    /// api/v1/gems/rails.json gives group 1 = rails and group 2 = json.
    /// </summary>
    [GeneratedRegex("^api/v1/gems/(?<1>[^/]+)\\.(?<2>json|yaml)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant)]
    private static partial Regex GemsRegex();
    [GeneratedRegex("^api/v1/versions/(?<1>[^/]+)\\.(?<2>json|yaml)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant)]
    private static partial Regex VersionsRegex();
    [GeneratedRegex("^api/v1/search\\.(?<1>json|yaml)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant)]
    private static partial Regex SearchRegex();
    [GeneratedRegex("^api/v1/activity/just_updated\\.(?<1>json|yaml)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant)]
    private static partial Regex JustUpdatedRegex();

    /// <summary>
    /// Tries each route in a fixed order and returns true once one has handled the request. The
    /// order matters: api/v1/gems/yank.json would also fit GemsRegex, but the yank test comes
    /// first, so that URL is treated as a yank.
    /// </summary>
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
    {
        // Writes the request's Authorization header value back as plain text, or an empty body
        // when the header is absent; this route runs no privilege check.
        var match = ApiKeyRegex().Match(relativeUrl);
        if (match.Success)
        {
            context.Response.ContentType = "text/plain";
            context.Response.Write(context.Request.Headers["Authorization"] ?? string.Empty);
            return true;
        }

        match = ApiUploadRegex().Match(relativeUrl);
        if (match.Success)
        {
            // Privileges are checked before the body is read; the raw request stream is then
            // handed to the feed.
            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.AddPackageFeed);

            // Callers who hold the overwrite privilege on this feed may replace an existing
            // version. Everyone else gets CreateOnly.
            var installOptions = apiContext.CanOverwritePackage(feed.FeedId)
                ? InstallPackageOptions.None
                : InstallPackageOptions.CreateOnly;

            await feed.AddPackageAsync(context.Request.InputStream, installOptions);
            return true;
        }

        match = ApiYankRegex().Match(relativeUrl);
        if (match.Success)
        {
            // The method check runs before the privilege check, so a wrong verb gets 405 whatever
            // the caller's rights.
            if (context.Request.HttpMethod != "DELETE")
                throw new HttpException(405, "Only DELETE is supported by this URL.");

            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.DeletePackageFeed);

            // Name and version come from the form body, not the URL. Both are required, and an
            // empty value counts as missing.
            var name = context.Request.Form["gem_name"];
            if (string.IsNullOrEmpty(name))
                throw new HttpException(400, "Missing \"gem_name\" form field.");

            var version = context.Request.Form["version"];
            if (string.IsNullOrEmpty(version))
                throw new HttpException(400, "Missing \"version\" form field.");

            var platform = AH.CoalesceString(context.Request.Form["platform"], "ruby");

            try
            {
                // The platform is URL-escaped into a platform= qualifier on the version id; for
                // example, platform java gives platform=java, and a space would become %20. The
                // status update is how this route yanks the version, and an ArgumentException from
                // the feed is reported to the client as 404.
                await feed.SetPackageStatusAsync(
                    new PackageVersionId(new PackageNameId(FeedType.RubyGems, name, null, null), version, $"platform={Uri.EscapeDataString(platform)}", null),
                    new PackageStatus(null, false, false, null, false, null, null, null, null),
                    true,
                    context.CancellationToken
                );
            }
            catch (ArgumentException)
            {
                throw new HttpException(404, "Gem not found.");
            }

            return true;
        }

        match = GemsRegex().Match(relativeUrl);
        if (match.Success)
        {
            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.FeedView);

            var name = Uri.UnescapeDataString(match.Groups[1].Value);
            // Reads all versions of the name, orders them by Version descending and keeps the
            // first, so the response describes the highest version. A name with no versions gets
            // 404.
            var gem = await feed.GetPackagesAsync(new PackageNameId(FeedType.RubyGems, name, null, null), null, true)
                .OrderByDescending(g => g.Version)
                .FirstOrDefaultAsync()
                ?? throw new HttpException(404, "Gem not found.");

            // Group 2 holds the json or yaml extension; the content type is set before any body is
            // written.
            var formatter = GetFormatter(match.Groups[2].Value);
            context.Response.ContentType = formatter.ContentType;
            formatter.WriteGem(feed, context.Response.Output, gem);
            return true;
        }

        match = VersionsRegex().Match(relativeUrl);
        if (match.Success)
        {
            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.FeedView);

            var name = Uri.UnescapeDataString(match.Groups[1].Value);
            // Lists every version of the gem, fully buffered. An empty list is answered with 404,
            // and dependencies are left out of this listing (false).
            var gems = await feed.GetPackagesAsync(new PackageNameId(FeedType.RubyGems, name, null, null), null, true)
                .ToListAsync();

            if (gems.Count == 0)
                throw new HttpException(404, "Gem not found.");

            var formatter = GetFormatter(match.Groups[2].Value);
            context.Response.ContentType = formatter.ContentType;
            formatter.WriteVersions(context.Response.Output, gems, false);
            return true;
        }

        match = SearchRegex().Match(relativeUrl);
        if (match.Success)
        {
            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.FeedView);

            // The query is trimmed first, so a value of only spaces is rejected with 400, the same
            // as a missing one.
            var query = context.Request.QueryString["query"]?.Trim();
            if (string.IsNullOrEmpty(query))
                throw new HttpException(400, "Missing \"query\" parameter.");

            // Search results are collected into a list before anything is written to the response.
            var gems = await feed.SearchGemsAsync(query, 50, true)
                .ToListAsync();

            var formatter = GetFormatter(match.Groups[1].Value);
            context.Response.ContentType = formatter.ContentType;
            formatter.WriteGems(feed, context.Response.Output, gems);
            return true;
        }

        match = JustUpdatedRegex().Match(relativeUrl);
        if (match.Success)
        {
            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.FeedView);

            // At most 50 of the latest versions are taken, in the order the feed returns them.
            var gems = await feed.GetLatestPackageVersionsAsync(true)
                .Take(50)
                .ToListAsync();

            var formatter = GetFormatter(match.Groups[1].Value);
            context.Response.ContentType = formatter.ContentType;
            formatter.WriteGems(feed, context.Response.Output, gems);
            return true;
        }

        match = ApiDependenciesRegex().Match(relativeUrl);
        if (match.Success)
        {
            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.FeedView);
            // The privilege check runs first, so a caller without view rights is refused before
            // this test. A caller with view rights still gets 404 unless the feed's configuration
            // enables the dependencies API.
            if (!feed.FeedConfig.EnableDependenciesApi)
                throw new HttpException(404, "Dependencies API is not enabled for this feed.");

            // The gems parameter is a comma-separated list with empty entries dropped, so
            // gems=rails,,rack gives two names. With no names, the request still counts as handled
            // and the body stays empty.
            var gemNames = context.Request.QueryString["gems"]?.Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (gemNames is { Length: > 0 })
            {
                context.Response.ContentType = "application/octet-stream";

                // Compression is chosen from the request's accepted encodings, and the
                // Content-Encoding header is added before any body bytes. The using declaration
                // disposes the GZipStream at the end of this block, which writes the final
                // compressed data after the feed's output.
                if (context.Request.GetSupportedCompressionModes().HasFlag(ContentCompression.Gzip))
                {
                    context.Response.AppendHeader("Content-Encoding", "gzip");
                    using var gzip = new GZipStream(context.Response.OutputStream, CompressionLevel.Optimal);
                    await feed.WriteDependenciesAsync(gzip, gemNames);
                }
                else
                {
                    await feed.WriteDependenciesAsync(context.Response.OutputStream, gemNames);
                }
            }

            return true;
        }

        // No route matched; false tells the caller that this handler did not handle the URL.
        return false;
    }

    /// <summary>
    /// The comparison ignores case, like the IgnoreCase route patterns, so JSON and json both pick
    /// the JSON formatter. Any other value is answered with 406.
    /// </summary>
    private static IRubyGemsApiFormatter GetFormatter(string type)
    {
        if (string.Equals(type, "json", StringComparison.OrdinalIgnoreCase))
            return JsonFormatter.Instance;
        if (string.Equals(type, "yaml", StringComparison.OrdinalIgnoreCase))
            return YamlFormatter.Instance;

        throw new HttpException(406, "Type not supported.");
    }

    /// <summary>
    /// One implementation per wire format. WriteGem and WriteGems share a per-gem layout, while
    /// WriteVersions uses a per-version layout whose dependencies block is optional.
    /// </summary>
    private interface IRubyGemsApiFormatter
    {
        string ContentType { get; }
        void WriteGem(RubyGemsFeed feed, TextWriter writer, IRubyGemPackage gem);
        void WriteGems(RubyGemsFeed feed, TextWriter writer, IEnumerable<IRubyGemPackage> gems);
        void WriteVersions(TextWriter writer, IEnumerable<IRubyGemPackage> gems, bool includeDependencies);
    }

    private sealed class JsonFormatter : IRubyGemsApiFormatter
    {
        /// <summary>
        /// The formatters hold no state, so one shared instance of each serves every request.
        /// </summary>
        public static readonly JsonFormatter Instance = new();
        public string ContentType => "application/json";

        public void WriteGem(RubyGemsFeed feed, TextWriter writer, IRubyGemPackage gem)
        {
            // CloseOutput is false, so disposing the JSON writer leaves the response's TextWriter
            // open.
            using var json = new JsonTextWriter(writer) { CloseOutput = false };
            WriteGemInternal(feed, gem, json);
        }
        public void WriteGems(RubyGemsFeed feed, TextWriter writer, IEnumerable<IRubyGemPackage> gems)
        {
            using var json = new JsonTextWriter(writer) { CloseOutput = false };
            json.WriteStartArray();
            foreach (var gem in gems)
                WriteGemInternal(feed, gem, json);
            json.WriteEndArray();
        }
        public void WriteVersions(TextWriter writer, IEnumerable<IRubyGemPackage> gems, bool includeDependencies)
        {
            using var json = new JsonTextWriter(writer) { CloseOutput = false };
            json.WriteStartArray();
            foreach (var gem in gems)
            {
                json.WriteStartObject();
                json.WriteProperty("authors", gem.Authors);
                // built_at takes the package's Created value and created_at its Published value.
                json.WriteProperty("built_at", gem.Created);
                json.WriteProperty("created_at", gem.Published);
                json.WriteProperty("description", gem.Description?.Text);
                json.WriteProperty("downloads_count", gem.Downloads);
                json.WriteProperty("metadata", gem.Metadata);
                json.WriteProperty("number", gem.Version.ToString());
                json.WriteProperty("summary", gem.Summary);
                json.WriteProperty("platform", gem.Platform);
                json.WriteProperty("rubygems_version", gem.RubyGemsVersion);
                json.WriteProperty("ruby_version", gem.RubyVersion);
                json.WriteProperty("prerelease", gem.Version.IsPrerelease);
                json.WriteProperty("licenses", gem.LicenseDeclaration is PackageLicenseDeclaration.Spdx spdx ? spdx.SpdxCodes : []);
                json.WriteProperty("requirements", Enumerable.Empty<string>());
                json.WriteProperty("sha", gem.Hash.ToString());

                // The dependencies object is added only when asked for; the versions route passes
                // false.
                if (includeDependencies)
                {
                    json.WritePropertyName("dependencies");
                    json.WriteStartObject();
                    json.WritePropertyName("development");
                    WriteDependencies(json, gem.DevelopmentDependencies);
                    json.WritePropertyName("runtime");
                    WriteDependencies(json, gem.RuntimeDependencies);
                    json.WriteEndObject();
                }

                json.WriteEndObject();
            }
            json.WriteEndArray();
        }

        /// <summary>
        /// Writes one gem object. Authors are joined with a comma and a space. gem_uri is the
        /// feed's base URL string followed directly by the package's download URL, with no
        /// separator added. The dependencies object is always present, with both development and
        /// runtime keys.
        /// </summary>
        private static void WriteGemInternal(RubyGemsFeed feed, IRubyGemPackage gem, JsonTextWriter json)
        {
            json.WriteStartObject();
            json.WriteProperty("name", gem.Name);
            json.WriteProperty("downloads", gem.TotalDownloadCount);
            json.WriteProperty("version", gem.Version.ToString());
            json.WriteProperty("version_downloads", gem.Downloads);
            json.WriteProperty("platform", gem.Platform);
            json.WriteProperty("authors", string.Join(", ", gem.Authors));
            json.WriteProperty("info", gem.Summary);
            json.WriteProperty("licenses", gem.LicenseDeclaration is PackageLicenseDeclaration.Spdx spdx ? spdx.SpdxCodes : []);
            json.WriteProperty("metadata", gem.Metadata);
            json.WriteProperty("sha", gem.Hash.ToString());
            json.WriteProperty("project_uri", gem.ProjectUrl);
            json.WriteProperty("gem_uri", feed.ProGetBaseUrl + gem.DownloadUrl);
            json.WriteProperty("homepage_uri", gem.HomepageUrl);
            json.WriteProperty("wiki_uri", gem.WikiUrl);
            json.WriteProperty("documentation_uri", gem.DocumentationUrl);
            json.WriteProperty("mailing_list_uri", gem.MailingListUrl);
            json.WriteProperty("source_code_uri", gem.SourceCodeUrl);
            json.WriteProperty("bug_tracker_uri", gem.BugTrackerUrl);
            json.WritePropertyName("dependencies");
            json.WriteStartObject();
            json.WritePropertyName("development");
            WriteDependencies(json, gem.DevelopmentDependencies);
            json.WritePropertyName("runtime");
            WriteDependencies(json, gem.RuntimeDependencies);
            json.WriteEndObject();
            json.WriteEndObject();
        }

        /// <summary>
        /// A null sequence still writes an empty array, so the development and runtime values are
        /// always arrays. Each entry uses the dependency's display name and display version.
        /// </summary>
        private static void WriteDependencies(JsonTextWriter json, IEnumerable<RubyGemPackageDependency> dependencies)
        {
            json.WriteStartArray();
            if (dependencies != null)
            {
                foreach (var d in dependencies)
                {
                    json.WriteStartObject();
                    json.WriteProperty("name", d.DisplayName);
                    json.WriteProperty("requirements", d.DisplayVersion);
                    json.WriteEndObject();
                }
            }
            json.WriteEndArray();
        }
    }

    private sealed class YamlFormatter : IRubyGemsApiFormatter
    {
        public static readonly YamlFormatter Instance = new();
        public string ContentType => "text/yaml";

        public void WriteGem(RubyGemsFeed feed, TextWriter writer, IRubyGemPackage gem)
        {
            // Each YAML method builds the whole node tree in memory, then saves it as one document
            // to the writer.
            var yaml = new YamlStream(new YamlDocument(GetGemNode(feed, gem)));
            yaml.Save(writer);
        }
        public void WriteGems(RubyGemsFeed feed, TextWriter writer, IEnumerable<IRubyGemPackage> gems)
        {
            var yaml = new YamlStream(
                new YamlDocument(
                    new YamlSequenceNode(
                        gems.Select(g => GetGemNode(feed, g))
                    )
                )
            );
            yaml.Save(writer);
        }

        public void WriteVersions(TextWriter writer, IEnumerable<IRubyGemPackage> gems, bool includeDependencies)
        {
            var yaml = new YamlStream(
                new YamlDocument(
                    new YamlSequenceNode(
                        gems.Select(g => GetVersionNode(g, includeDependencies))
                    )
                )
            );
            yaml.Save(writer);
        }

        /// <summary>
        /// Uses the same keys, in the same order, as the JSON gem object. A missing summary or URL
        /// becomes an empty string. The download counts are converted to strings and stay null when
        /// absent.
        /// </summary>
        private static YamlNode GetGemNode(RubyGemsFeed feed, IRubyGemPackage gem)
        {
            return new YamlMappingNode(
                Scalar("name", gem.Name),
                Scalar("downloads", gem.TotalDownloadCount?.ToString()),
                Scalar("version", gem.Version.ToString()),
                Scalar("version_downloads", gem.Downloads?.ToString()),
                Scalar("platform", gem.Platform),
                Scalar("authors", string.Join(", ", gem.Authors)),
                Scalar("info", gem.Summary ?? string.Empty),
                Sequence("licenses", gem.LicenseDeclaration is PackageLicenseDeclaration.Spdx spdx ? spdx.SpdxCodes : []),
                Mapping("metadata", gem.Metadata),
                Scalar("sha", gem.Hash.ToString()),
                Scalar("project_uri", gem.ProjectUrl ?? string.Empty),
                Scalar("gem_uri", feed.ProGetBaseUrl + gem.DownloadUrl),
                Scalar("homepage_uri", gem.HomepageUrl ?? string.Empty),
                Scalar("wiki_uri", gem.WikiUrl ?? string.Empty),
                Scalar("documentation_uri", gem.DocumentationUrl ?? string.Empty),
                Scalar("mailing_list_uri", gem.MailingListUrl ?? string.Empty),
                Scalar("source_code_uri", gem.SourceCodeUrl ?? string.Empty),
                Scalar("bug_tracker_uri", gem.BugTrackerUrl ?? string.Empty),
                Dependencies(gem.DevelopmentDependencies, gem.RuntimeDependencies)
            );
        }

        private static YamlNode GetVersionNode(IRubyGemPackage gem, bool includeDependencies)
        {
            // Dates are written in round-trip ("o") format. A missing Published date falls back to
            // the current UTC time at the moment of the call.
            var node = new YamlMappingNode(
                Scalar("authors", gem.Authors),
                Scalar("built_at", gem.Created.ToString("o")),
                Scalar("created_at", (gem.Published ?? DateTime.UtcNow).ToString("o")),
                Scalar("description", gem.Description?.Text),
                Scalar("downloads_count", gem.Downloads.ToString()),
                Mapping("metadata", gem.Metadata),
                Scalar("number", gem.Version.ToString()),
                Scalar("summary", gem.Summary),
                Scalar("platform", gem.Platform),
                Scalar("rubygems_version", gem.RubyGemsVersion),
                Scalar("ruby_version", gem.RubyVersion),
                Scalar("prerelease", gem.Version.IsPrerelease ? "true" : "false"),
                Sequence("licenses", gem.LicenseDeclaration is PackageLicenseDeclaration.Spdx spdx ? spdx.SpdxCodes : []),
                Sequence("requirements", Enumerable.Empty<string>()),
                Scalar("sha", gem.Hash.ToString())
            );

            // Dependencies go last in the mapping, after sha, and only when asked for.
            if (includeDependencies)
                node.Children.Add(Dependencies(gem.DevelopmentDependencies, gem.RuntimeDependencies));

            return node;
        }

        /// <summary>
        /// Each helper returns a key/value pair, so every field can be passed straight to a
        /// YamlMappingNode constructor.
        /// </summary>
        private static KeyValuePair<YamlNode, YamlNode> Scalar(string name, string value)
        {
            return new KeyValuePair<YamlNode, YamlNode>(
                new YamlScalarNode(name),
                new YamlScalarNode(value)
            );
        }
        private static KeyValuePair<YamlNode, YamlNode> Sequence(string name, IEnumerable<string> value)
        {
            return new KeyValuePair<YamlNode, YamlNode>(
                new YamlScalarNode(name),
                new YamlSequenceNode(value.Select(n => new YamlScalarNode(n)))
            );
        }
        /// <summary>
        /// Null metadata becomes an empty mapping instead of a missing key; each metadata entry
        /// becomes a scalar key/value pair.
        /// </summary>
        private static KeyValuePair<YamlNode, YamlNode> Mapping(string name, IReadOnlyDictionary<string, string> value)
        {
            return new KeyValuePair<YamlNode, YamlNode>(
                new YamlScalarNode(name),
                value == null ? new YamlMappingNode() : new YamlMappingNode(value.Select(p => Scalar(p.Key, p.Value)))
            );
        }
        /// <summary>
        /// A null development or runtime list leaves that key out entirely, unlike the JSON
        /// writer's empty array. When both are null, the result is an empty dependencies mapping.
        /// </summary>
        private static KeyValuePair<YamlNode, YamlNode> Dependencies(IEnumerable<RubyGemPackageDependency> development, IEnumerable<RubyGemPackageDependency> runtime)
        {
            var deps = new List<KeyValuePair<YamlNode, YamlNode>>();
            if (development != null)
                deps.Add(new KeyValuePair<YamlNode, YamlNode>("development", GetDependencies(development)));
            if (runtime != null)
                deps.Add(new KeyValuePair<YamlNode, YamlNode>("runtime", GetDependencies(runtime)));

            return new KeyValuePair<YamlNode, YamlNode>(
                new YamlScalarNode("dependencies"),
                new YamlMappingNode(deps)
            );
        }
        private static YamlSequenceNode GetDependencies(IEnumerable<RubyGemPackageDependency> dependencies)
        {
            return new YamlSequenceNode(
                dependencies.Select(GetDependency)
            );
        }
        /// <summary>
        /// Each dependency is written with its Name and Requirements values as scalars.
        /// </summary>
        private static YamlMappingNode GetDependency(RubyGemPackageDependency dependency)
        {
            return new YamlMappingNode(
                Scalar("name", dependency.Name),
                Scalar("requirements", dependency.Requirements)
            );
        }
    }
}

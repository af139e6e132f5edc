/*
 * Serves a RubyGems-compatible HTTP API for one feed: echoing the sign-in key, uploading, yanking,
 * gem details, version lists, search, recently updated gems and the dependencies endpoint.
 * ProcessRequestAsync tests the relative URL against each pattern in a fixed order; the first
 * match checks privileges, does its work, writes the response and returns true. When no pattern
 * matches it returns false and writes nothing. Read endpoints take the format from the URL
 * extension and pass the feed's results to a JSON or YAML formatter that writes straight to the
 * response writer. Failures surface as HttpException carrying an HTTP status code.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Web;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using YamlDotNet.RepresentationModel;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;

// https://engineering.gusto.com/building-a-ruby-gem-server/
// https://rubygems.org/pages/api

internal sealed partial class RubyGemsApiHandler : RubyGemsFeedHandler
{
    /// <summary>
    /// No trailing anchor, so any URL that starts with this prefix matches, such as
    /// "api/v1/api_key.json".
    /// </summary>
    [GeneratedRegex("^api/v1/api_key", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ApiKeyRegex();

    /// <summary>
    /// Also a prefix match, and it is tested before GemsRegex, so "api/v1/gems/yank.json" is routed
    /// to yank rather than to a gem named "yank".
    /// </summary>
    [GeneratedRegex("^api/v1/gems/yank", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ApiYankRegex();

    /// <summary>
    /// Anchored at both ends, so only the bare collection URL counts as an upload;
    /// "api/v1/gems/rails.json" falls through to GemsRegex.
    /// </summary>
    [GeneratedRegex("^api/v1/gems$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ApiUploadRegex();

    [GeneratedRegex("^api/v1/dependencies", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ApiDependenciesRegex();

    /// <summary>
    /// With ExplicitCapture only the numbered groups capture. Group 1 backtracks to the last dot,
    /// so "api/v1/gems/foo.bar.yaml" gives name "foo.bar" and format "yaml".
    /// </summary>
    [GeneratedRegex("^api/v1/gems/(?<1>[^/]+)\\.(?<2>json|yaml)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex GemsRegex();

    [GeneratedRegex("^api/v1/versions/(?<1>[^/]+)\\.(?<2>json|yaml)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex VersionsRegex();

    [GeneratedRegex("^api/v1/search\\.(?<1>json|yaml)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SearchRegex();

    [GeneratedRegex("^api/v1/activity/just_updated\\.(?<1>json|yaml)$", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex JustUpdatedRegex();

    /// <summary>
    /// Returns true when one of the API routes handled the request, including routes that end by
    /// throwing HttpException. Returns false when the URL matched no route.
    /// </summary>
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
    {
        // this endpoint is what `gem signin` uses to send your apikey and for legacy reasons sends an "authorization"
        // header instead of the apikey header
        var match = ApiKeyRegex().Match(relativeUrl);
        if (match.Success)
        {
            // The body is the raw Authorization header value, or an empty body when the header is
            // absent.
            context.Response.ContentType = "text/plain";
            context.Response.Write(context.Request.Headers["Authorization"] ?? string.Empty);

            return true;
        }

        match = ApiUploadRegex().Match(relativeUrl);
        if (match.Success)
        {
            // The privilege check runs before the request body is read, so an unauthorized upload
            // never reaches the feed.
            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.ManagePackages);

            // Callers allowed to skip review for this feed install directly. Everyone else gets
            // RequireReview.
            var options = apiContext.IsAuthorizedForTask(ProGetSecuredTask.SkipPackageReview, feed.FeedId)
                ? InstallPackageOptions.SkipPackageReview
                : InstallPackageOptions.RequireReview;

            // The request body is passed to the feed as the gem stream. Unlike yank, this route
            // does not check the HTTP method.
            await feed.AddPackageAsync(context.Request.InputStream, options);

            return true;
        }

        match = ApiYankRegex().Match(relativeUrl);
        if (match.Success)
        {
            // The method is checked before privileges, so a GET from any user gets 405 rather than
            // an authorization error.
            if (context.Request.HttpMethod != WebRequestMethods.Http.Delete)
                throw new HttpException(StatusCodes.Status405MethodNotAllowed, "Only DELETE is supported by this URL.");

            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.DeletePackages);

            string name = context.Request.Form["gem_name"];
            string versionString = context.Request.Form["version"];
            string platformName = AH.CoalesceString(context.Request.Form["platform"], "ruby");

            // Both fields are required. An empty string is rejected the same way as a missing
            // field.
            if (string.IsNullOrEmpty(name))
                throw new HttpException(StatusCodes.Status400BadRequest, "Missing \"gem_name\" form field.");
            if (string.IsNullOrEmpty(versionString))
                throw new HttpException(StatusCodes.Status400BadRequest, "Missing \"version\" form field.");

            try
            {
                // Yanking hides the version by setting Listed to false; the package is not
                // deleted. The version is keyed by name, version string and a platform qualifier,
                // so platform "x86_64-linux" becomes "platform=x86_64-linux".
                await feed.SetPackageStatusAsync(
                    new PackageVersionId(new PackageNameId(FeedType.RubyGems, name), versionString, $"platform={Uri.EscapeDataString(platformName)}"),
                    new PackageStatus(Listed: false),
                    context.CancellationToken
                );
            }
            catch (ArgumentException)
            {
                // An ArgumentException from the feed is reported to the client as a missing gem.
                throw new HttpException(StatusCodes.Status404NotFound, "Gem not found.");
            }

            return true;
        }

        match = GemsRegex().Match(relativeUrl);
        if (match.Success)
        {
            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.ViewPackages);

            // The name is percent-decoded, so "my%2Dgem" is looked up as "my-gem".
            string name = Uri.UnescapeDataString(match.Groups[1].Value);
            // Unlisted versions count too. Sorting by Version descending and taking the first
            // returns the highest version, and 404 is sent only when the name has no versions at
            // all.
            var gem = await feed.GetPackagesAsync(new PackageNameId(FeedType.RubyGems, name), version: null, includeUnlisted: true)
                .OrderByDescending(g => g.Version)
                .FirstOrDefaultAsync()
                ?? throw new HttpException(StatusCodes.Status404NotFound, "Gem not found.");

            // The regex only lets json or yaml through, and GetFormatter compares without regard
            // to case, so the 406 branch cannot be reached from this route.
            var formatter = GetFormatter(match.Groups[2].Value);
            context.Response.ContentType = formatter.ContentType;
            formatter.WriteGem(feed, context.Response.Output, gem);

            return true;
        }

        match = VersionsRegex().Match(relativeUrl);
        if (match.Success)
        {
            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.ViewPackages);
            
            string name = Uri.UnescapeDataString(match.Groups[1].Value);
            // Every version is returned, including yanked (unlisted) ones. An empty list is
            // treated as an unknown gem.
            var gems = await feed.GetPackagesAsync(new PackageNameId(FeedType.RubyGems, name), version: null, includeUnlisted: true)
                .ToListAsync();

            if (gems.Count == 0)
                throw new HttpException(StatusCodes.Status404NotFound, "Gem not found.");

            var formatter = GetFormatter(match.Groups[2].Value);
            context.Response.ContentType = formatter.ContentType;
            // Passing false leaves out the dependencies object, so version entries only carry
            // metadata.
            formatter.WriteVersions(context.Response.Output, gems, false);

            return true;
        }

        match = SearchRegex().Match(relativeUrl);
        if (match.Success)
        {
            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.ViewPackages);

            // The query is trimmed first, so a query made only of spaces is rejected with 400 just
            // like a missing one.
            string q = context.Request.QueryString["query"]?.Trim();
            if (string.IsNullOrEmpty(q))
                throw new HttpException(StatusCodes.Status400BadRequest, "Missing \"query\" parameter.");

            // The feed is asked for at most 50 results.
            var gems = await feed.SearchGemsAsync(q, 50, true).ToListAsync();

            var formatter = GetFormatter(match.Groups[1].Value);
            context.Response.ContentType = formatter.ContentType;
            formatter.WriteGems(feed, context.Response.Output, gems);

            return true;
        }

        match = JustUpdatedRegex().Match(relativeUrl);
        if (match.Success)
        {
            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.ViewPackages);
            
            // Only the first 50 entries of the feed's latest-version list are sent.
            var gems = await feed.GetLatestPackageVersionsAsync(includeUnlisted: true).Take(50).ToListAsync();
            var formatter = GetFormatter(match.Groups[1].Value);
            context.Response.ContentType = formatter.ContentType;
            formatter.WriteGems(feed, context.Response.Output, gems);

            return true;
        }

        match = ApiDependenciesRegex().Match(relativeUrl);
        if (match.Success)
        {
            ValidatePrivileges(apiContext, feed, ProGetSecuredTask.ViewPackages);

            // This feed setting is checked after privileges. When it is off the endpoint answers
            // 404, as if it did not exist.
            if (!feed.FeedConfig.EnableDependenciesApi)
                throw new HttpException(StatusCodes.Status404NotFound, "Dependencies API is not enabled for this feed.");

            // Names are split on commas and empty entries are dropped, so "rails,,rack" yields
            // ["rails", "rack"].
            var gems = context.Request.QueryString["gems"]?.Split([','], StringSplitOptions.RemoveEmptyEntries);
            // With no usable names, the route still reports the request as handled but sends an
            // empty body.
            if (gems != null && gems.Length >= 1)
            {
                context.Response.ContentType = "application/octet-stream";

                // Gzip is applied only when the request says the client accepts it. Otherwise the
                // same bytes are written uncompressed.
                if (context.Request.GetSupportedCompressionModes().HasFlag(ContentCompression.GZip))
                {
                    context.Response.AppendHeader("Content-Encoding", "gzip");
                    // Disposing the GZipStream at the end of this block writes the final
                    // compressed block. Because leaveOpen isn't set, it also closes the response
                    // output stream.
                    using var gzip = new GZipStream(context.Response.OutputStream, CompressionLevel.Optimal);
                    await feed.WriteDependenciesAsync(gzip, gems);
                }
                else
                {
                    await feed.WriteDependenciesAsync(context.Response.OutputStream, gems);
                }
            }

            return true;
        }

        // The URL matched none of the API routes, so the response is left untouched.
        return false;
    }

    /// <summary>
    /// Maps an extension to a formatter, comparing without regard to case. Any other value raises
    /// 406.
    /// </summary>
    private static IRubyGemsApiFormatter GetFormatter(string type)
    {
        if (string.Equals(type, "json", StringComparison.OrdinalIgnoreCase))
            return JsonFormatter.Instance;
        else if (string.Equals(type, "yaml", StringComparison.OrdinalIgnoreCase))
            return YamlFormatter.Instance;

        throw new HttpException(StatusCodes.Status406NotAcceptable, "Type not supported.");
    }

    /// <summary>
    /// Stateless and shared through Instance. Each call wraps the given TextWriter in a Newtonsoft
    /// JsonTextWriter.
    /// </summary>
    private sealed class JsonFormatter : IRubyGemsApiFormatter
    {
        public static readonly JsonFormatter Instance = new();

        public string ContentType => "application/json";

        public void WriteGem(RubyGemsFeed feed, TextWriter writer, IRubyGemPackage gem)
        {
            // CloseOutput = false lets the JSON writer be disposed here without closing the
            // response writer it wraps.
            using var json = new JsonTextWriter(writer) { CloseOutput = false };
            WriteGemInternal(feed, gem, json);
        }

        public void WriteGems(RubyGemsFeed feed, TextWriter writer, IEnumerable<IRubyGemPackage> gems)
        {
            using var json = new JsonTextWriter(writer) { CloseOutput = false };
            json.WriteStartArray();
            foreach (var g in gems)
                WriteGemInternal(feed, g, json);
            json.WriteEndArray();
        }

        /// <summary>
        /// Writes one object per version. Dependencies are included only when the caller asks for
        /// them.
        /// </summary>
        public void WriteVersions(TextWriter writer, IEnumerable<IRubyGemPackage> gems, bool includeDependencies)
        {
            using var json = new JsonTextWriter(writer) { CloseOutput = false };
            json.WriteStartArray();
            foreach (var g in gems)
            {
                json.WriteStartObject();
                json.WriteProperty("authors", g.Authors);
                // built_at comes from Created and created_at from Published, so the two timestamps
                // can differ.
                json.WriteProperty("built_at", g.Created);
                json.WriteProperty("created_at", g.Published);
                json.WriteProperty("description", g.Description?.Text);
                json.WriteProperty("downloads_count", g.Downloads);
                json.WriteProperty("metadata", g.Metadata);
                json.WriteProperty("number", g.Version.ToString());
                json.WriteProperty("summary", g.Summary);
                json.WriteProperty("platform", g.Platform);
                json.WriteProperty("rubygems_version", g.RubyGemsVersion);
                json.WriteProperty("ruby_version", g.RubyVersion);
                json.WriteProperty("prerelease", g.Version.IsPrerelease);
                json.WriteProperty("licenses", ((g.LicenseDeclaration as PackageLicenseDeclaration.Spdx)?.SpdxCodes) ?? []);
                // requirements is always written as an empty array.
                json.WriteProperty("requirements", Enumerable.Empty<string>());
                json.WriteProperty("sha", g.Hash.ToString());
                if (includeDependencies)
                {
                    json.WritePropertyName("dependencies");
                    {
                        json.WriteStartObject();
                        json.WritePropertyName("development");
                        WriteDependencies(json, g.DevelopmentDependencies);
                        json.WritePropertyName("runtime");
                        WriteDependencies(json, g.RuntimeDependencies);
                        json.WriteEndObject();
                    }
                }
                json.WriteEndObject();
            }
            json.WriteEndArray();
        }

        /// <summary>
        /// Writes a full gem object. Unlike version entries, this always includes the dependencies
        /// object.
        /// </summary>
        private static void WriteGemInternal(RubyGemsFeed feed, IRubyGemPackage gem, JsonTextWriter json)
        {
            json.WriteStartObject();
            json.WriteProperty("name", gem.Name);
            json.WriteProperty("downloads", gem.TotalDownloadCount);
            json.WriteProperty("version", gem.Version.ToString());
            json.WriteProperty("version_downloads", gem.Downloads);
            json.WriteProperty("platform", gem.Platform);
            // Authors are joined into one string, so ["A", "B"] becomes "A, B".
            json.WriteProperty("authors", string.Join(", ", gem.Authors));
            json.WriteProperty("info", gem.Summary);
            json.WriteProperty("licenses", ((gem.LicenseDeclaration as PackageLicenseDeclaration.Spdx)?.SpdxCodes) ?? []);
            json.WriteProperty("metadata", gem.Metadata);
            json.WriteProperty("sha", gem.Hash.ToString());
            json.WriteProperty("project_uri", gem.ProjectUrl);
            // The download link is the feed's base URL with the gem's download path appended
            // directly, with no separator added.
            json.WriteProperty("gem_uri", feed.ProGetBaseUrl + gem.DownloadUrl);
            json.WriteProperty("homepage_uri", gem.HomepageUrl);
            json.WriteProperty("wiki_uri", gem.WikiUrl);
            json.WriteProperty("documentation_uri", gem.DocumentationUrl);
            json.WriteProperty("mailing_list_uri", gem.MailingListUrl);
            json.WriteProperty("source_code_uri", gem.SourceCodeUrl);
            json.WriteProperty("bug_tracker_uri", gem.BugTrackerUrl);
            json.WritePropertyName("dependencies");
            {
                json.WriteStartObject();
                json.WritePropertyName("development");
                    WriteDependencies(json, gem.DevelopmentDependencies);
                json.WritePropertyName("runtime");
                    WriteDependencies(json, gem.RuntimeDependencies);
                json.WriteEndObject();
            }
            json.WriteEndObject();
        }

        /// <summary>
        /// A null sequence still yields an empty array, so both the development and runtime keys
        /// are always present. Entries use DisplayName and DisplayVersion, while the YAML formatter
        /// uses Name and Requirements.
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

    /// <summary>
    /// Builds a YamlDotNet node tree in memory and then saves it to the writer as a single YAML
    /// document.
    /// </summary>
    private sealed class YamlFormatter : IRubyGemsApiFormatter
    {
        public static readonly YamlFormatter Instance = new();

        public string ContentType => "text/yaml";

        public void WriteGem(RubyGemsFeed feed, TextWriter writer, IRubyGemPackage gem)
        {
            var yaml = new YamlStream(
                new YamlDocument(
                    GetGemNode(feed, gem)
                )
            );

            // Nothing reaches the writer until the whole node tree has been built.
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

        private static YamlNode GetGemNode(RubyGemsFeed feed, IRubyGemPackage gem)
        {
            // Key order matches the JSON gem object. Null download counts become null scalars, and
            // missing summary and URL fields become empty strings.
            return new YamlMappingNode(
                Scalar("name", gem.Name),
                Scalar("downloads", gem.TotalDownloadCount?.ToString()),
                Scalar("version", gem.Version.ToString()),
                Scalar("version_downloads", gem.Downloads?.ToString()),
                Scalar("platform", gem.Platform),
                Scalar("authors", string.Join(", ", gem.Authors)),
                Scalar("info", gem.Summary ?? string.Empty),
                Sequence("licenses", ((gem.LicenseDeclaration as PackageLicenseDeclaration.Spdx)?.SpdxCodes) ?? Array.Empty<string>()),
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
            var mn = new YamlMappingNode(
                Scalar("authors", gem.Authors),
                Scalar("built_at", gem.Created.ToString("o")),
                Scalar("created_at", ((DateTime?)gem.Published ?? DateTime.UtcNow).ToString("o")),
                Scalar("description", gem.Description?.Text),
                Scalar("downloads_count", gem.Downloads.ToString()),
                Mapping("metadata", gem.Metadata),
                Scalar("number", gem.Version.ToString()),
                Scalar("summary", gem.Summary),
                Scalar("platform", gem.Platform),
                Scalar("rubygems_version", gem.RubyGemsVersion),
                Scalar("ruby_version", gem.RubyVersion),
                Scalar("prerelease", gem.Version.IsPrerelease ? "true" : "false"),
                Sequence("licenses", ((gem.LicenseDeclaration as PackageLicenseDeclaration.Spdx)?.SpdxCodes) ?? Array.Empty<string>()),
                Sequence("requirements", Enumerable.Empty<string>()),
                Scalar("sha", gem.Hash.ToString())
            );

            // The dependencies mapping is appended after the other keys, and only when requested.
            if (includeDependencies)
            {
                mn.Children.Add(
                    Dependencies(gem.DevelopmentDependencies, gem.RuntimeDependencies)
                );
            }

            return mn;
        }

        /// <summary>
        /// Each helper returns a key/value pair that YamlMappingNode's constructor takes directly,
        /// with the key always as a scalar node.
        /// </summary>
        private static KeyValuePair<YamlNode, YamlNode> Scalar(string name, string value) => new(new YamlScalarNode(name), new YamlScalarNode(value));
        private static KeyValuePair<YamlNode, YamlNode> Sequence(string name, IEnumerable<string> value) => new(new YamlScalarNode(name), new YamlSequenceNode(value.Select(n => new YamlScalarNode(n))));
        /// <summary>
        /// A null metadata dictionary becomes an empty mapping, so the metadata key is always
        /// present.
        /// </summary>
        private static KeyValuePair<YamlNode, YamlNode> Mapping(string name, IReadOnlyDictionary<string, string> value) => new(new YamlScalarNode(name), value == null ? new YamlMappingNode() : new YamlMappingNode(value.Select(p => Scalar(p.Key, p.Value))));
        /// <summary>
        /// Unlike the JSON formatter, a null development or runtime collection drops that key
        /// instead of writing an empty sequence.
        /// </summary>
        private static KeyValuePair<YamlNode, YamlNode> Dependencies(IEnumerable<RubyGemPackageDependency> development, IEnumerable<RubyGemPackageDependency> runtime)
        {
            static IEnumerable<KeyValuePair<YamlNode, YamlNode>> GetDependencyPairs(IEnumerable<RubyGemPackageDependency> development, IEnumerable<RubyGemPackageDependency> runtime)
            {
                if (development != null)
                    yield return new("development", GetDependencies(development));
                if (runtime != null)
                    yield return new("runtime", GetDependencies(runtime));
            }

            return new("dependencies", new YamlMappingNode(GetDependencyPairs(development, runtime)));
        }

        /// <summary>
        /// Each dependency becomes a mapping with name and requirements.
        /// </summary>
        private static YamlSequenceNode GetDependencies(IEnumerable<RubyGemPackageDependency> dependencies)
        {
            return new YamlSequenceNode(
                dependencies.Select(GetDependency)
            );
        }

        private static YamlMappingNode GetDependency(RubyGemPackageDependency dependency) => new(
            Scalar("name", dependency.Name),
            Scalar("requirements", dependency.Requirements)
        );
    }

    /// <summary>
    /// Both formatters implement this, and GetFormatter returns it. WriteVersions takes no feed
    /// because version entries contain no gem_uri that needs the base URL.
    /// </summary>
    private interface IRubyGemsApiFormatter
    {
        string ContentType { get; }
        void WriteGem(RubyGemsFeed feed, TextWriter writer, IRubyGemPackage gem);
        void WriteGems(RubyGemsFeed feed, TextWriter writer, IEnumerable<IRubyGemPackage> gems);
        void WriteVersions(TextWriter writer, IEnumerable<IRubyGemPackage> gems, bool includeDependencies);
    }
}

/*
 * Serializes RubyGems feed data as JSON. WriteGem and WriteGems both send each gem through
 * WriteGemInternal, so a single gem and a list of gems share one object shape. WriteVersions
 * writes a different object shape for each version. Each public method wraps the caller's
 * TextWriter in a JsonTextWriter and disposes it at the end, but leaves the underlying writer open
 * so the HTTP response can still be used. The class keeps no state, which lets the one shared
 * Instance serve every request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Feeds.RubyGems;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.RubyGems
{
    internal sealed class JsonFormatter : IRubyGemsApiFormatter
    {
        /// <summary>
        /// The single shared instance that the API handler returns when a request asks for the json
        /// format.
        /// </summary>
        public static readonly JsonFormatter Instance = new JsonFormatter();

        public string ContentType => "application/json";

        public void WriteGem(RubyGemsFeed feed, System.IO.TextWriter writer, ISlimRubyGemInfo gem)
        {
            using (var json = new JsonTextWriter(writer) { CloseOutput = false })
                WriteGemInternal(feed, gem, json);
        }
        /// <summary>
        /// Wraps all gems in one top-level array. An empty sequence produces [].
        /// </summary>
        public void WriteGems(RubyGemsFeed feed, System.IO.TextWriter writer, IEnumerable<ISlimRubyGemInfo> gems)
        {
            using (var json = new JsonTextWriter(writer) { CloseOutput = false })
            {
                json.WriteStartArray();

                foreach (var gem in gems)
                    WriteGemInternal(feed, gem, json);

                json.WriteEndArray();
            }
        }

        /// <summary>
        /// Writes one object per version inside an array. The dependencies object is added only
        /// when includeDependencies is true, and the versions route passes false.
        /// </summary>
        public void WriteVersions(System.IO.TextWriter writer, IEnumerable<ISlimRubyGemVersionInfo> gems, bool includeDependencies)
        {
            using (var json = new JsonTextWriter(writer) { CloseOutput = false })
            {
                json.WriteStartArray();

                foreach (var gem in gems)
                {
                    json.WriteStartObject();
                    json.WriteProperty("authors", gem.Authors);
                    json.WriteProperty("built_at", gem.BuiltAt);
                    json.WriteProperty("created_at", gem.CreatedAt);
                    json.WriteProperty("description", gem.Description);
                    json.WriteProperty("downloads_count", gem.DownloadCount);
                    json.WriteProperty("metadata", gem.Metadata);
                    json.WriteProperty("number", gem.Version.ToString());
                    json.WriteProperty("summary", gem.Summary);
                    json.WriteProperty("platform", gem.Platform);
                    json.WriteProperty("rubygems_version", gem.RubyGemsVersion);
                    json.WriteProperty("ruby_version", gem.RubyVersion);
                    json.WriteProperty("prerelease", gem.Prerelease);
                    json.WriteProperty("licenses", gem.Licenses);
                    // Always written as an empty array. No requirement data is read from the
                    // version.
                    json.WriteProperty("requirements", Enumerable.Empty<string>());
                    json.WriteProperty("sha", gem.SHA);

                    // Both keys are written even when a list is empty, which gives for example
                    // {"development":[],"runtime":[]}.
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
        }

        /// <summary>
        /// Writes the full gem object. Unlike WriteVersions, it always includes the dependencies
        /// object here.
        /// </summary>
        private static void WriteGemInternal(RubyGemsFeed feed, ISlimRubyGemInfo gem, JsonTextWriter json)
        {
            json.WriteStartObject();
            json.WriteProperty("name", gem.Name);
            json.WriteProperty("downloads", gem.DownloadCount);
            json.WriteProperty("version", gem.Version.ToString());
            json.WriteProperty("version_downloads", gem.VersionDownloadCount);
            json.WriteProperty("platform", gem.Platform);
            json.WriteProperty("authors", string.Join(", ", new[] { gem.Authors }));
            json.WriteProperty("info", gem.Info);
            json.WriteProperty("licenses", gem.Licenses);
            json.WriteProperty("metadata", gem.Metadata);
            json.WriteProperty("sha", gem.SHA);
            json.WriteProperty("project_uri", gem.ProjectUrl);
            // Builds the download link by appending the gem's feed-relative URL to the feed's base
            // URL. No separator is added between the two parts.
            json.WriteProperty("gem_uri", feed.ProGetBaseUrl + gem.FeedRelativeGemUrl());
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
        /// Each dependency becomes an object of the form {"name":..., "requirements":...}, and the
        /// requirement is turned into text with ToString.
        /// </summary>
        private static void WriteDependencies(JsonTextWriter json, IEnumerable<RubyGemDependency> dependencies)
        {
            json.WriteStartArray();

            foreach (var dep in dependencies)
            {
                json.WriteStartObject();
                json.WriteProperty("name", dep.Gem);
                json.WriteProperty("requirements", dep.Requirement.ToString());
                json.WriteEndObject();
            }

            json.WriteEndArray();
        }
        /// <summary>
        /// Produces the same output shape as the other overload, but for dependency records whose
        /// name and requirement text are already strings.
        /// </summary>
        private static void WriteDependencies(JsonTextWriter json, IEnumerable<SlimRubyGemDependency> dependencies)
        {
            json.WriteStartArray();

            foreach (var dep in dependencies)
            {
                json.WriteStartObject();
                json.WriteProperty("name", dep.Name);
                json.WriteProperty("requirements", dep.Requirements);
                json.WriteEndObject();
            }

            json.WriteEndArray();
        }
    }
}

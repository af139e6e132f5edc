/*
 * Renders RubyGems API responses as YAML by building a YamlDotNet representation tree and saving
 * it to a text writer. Each public write method emits one document: either a single gem mapping,
 * or a sequence of gem or version mappings. GetGemNode and GetVersionNode assemble these mappings
 * from small helpers that each return a key/value pair (Scalar, Sequence, Mapping, Dependencies),
 * and the mapping node constructor takes those pairs in order. Gem mappings always carry
 * dependencies, while version mappings include them only when the caller asks. The formatter holds
 * no fields, so the single shared Instance can be reused for every request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.RubyGems;
using YamlDotNet.RepresentationModel;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.RubyGems
{
    internal sealed class YamlFormatter : IRubyGemsApiFormatter
    {
        /// <summary>
        /// Gets an instance of the YAML formatter.
        /// </summary>
        public static readonly YamlFormatter Instance = new YamlFormatter();
        /// <summary>
        /// Gets the content type sent by this formatter in response to HTTP requests.
        /// </summary>
        public string ContentType
        {
            get { return "text/yaml"; }
        }
        /// <summary>
        /// Writes a single gem to the specified writer.
        /// </summary>
        /// <param name="feed">The feed to which the gem belongs.</param>
        /// <param name="writer">The writer to write to.</param>
        /// <param name="gem">The gem to write.</param>
        public void WriteGem(RubyGemsFeed feed, TextWriter writer, ISlimRubyGemInfo gem)
        {
            // The document root is one mapping, not a sequence, unlike the two list methods below.
            var doc = new YamlStream(new YamlDocument(GetGemNode(feed, gem)));
            doc.Save(writer);
        }
        /// <summary>
        /// Writes a list of gems to the specified writer.
        /// </summary>
        /// <param name="feed">The feed to which the gems belong.</param>
        /// <param name="writer">The writer to write to.</param>
        /// <param name="gems">The gems to write.</param>
        public void WriteGems(RubyGemsFeed feed, TextWriter writer, IEnumerable<ISlimRubyGemInfo> gems)
        {
            // GetGemNode runs once per gem as the query is enumerated into the sequence node. An
            // empty input still produces a document whose root is an empty sequence.
            var doc = new YamlStream(
                new YamlDocument(
                    new YamlSequenceNode(
                        from g in gems select GetGemNode(feed, g)
                    )
                )
            );
            doc.Save(writer);
        }
        /// <summary>
        /// Writes a list of gem versions to the specified writer.
        /// </summary>
        public void WriteVersions(TextWriter writer, IEnumerable<ISlimRubyGemVersionInfo> gems, bool includeDependencies)
        {
            // Same shape as WriteGems, but each item is built by GetVersionNode, and
            // includeDependencies is passed down unchanged.
            var doc = new YamlStream(
                new YamlDocument(
                    new YamlSequenceNode(
                        from g in gems select GetVersionNode(g,includeDependencies)
                    )
                )
            );
            doc.Save(writer);
        }

        private static YamlNode GetGemNode(RubyGemsFeed feed, ISlimRubyGemInfo gem)
        {
            // Keys appear in the output in argument order. Optional text fields are replaced with
            // empty strings so every scalar has a value. Authors are joined, for example ["A",
            // "B"] becomes "A, B". gem_uri is made absolute by prefixing the feed's base URL to
            // the relative gem path.
            return new YamlMappingNode(
                Scalar("name", gem.Name),
                Scalar("downloads", gem.DownloadCount.ToString()),
                Scalar("version", gem.Version.ToString()),
                Scalar("version_downloads", gem.VersionDownloadCount.ToString()),
                Scalar("platform", gem.Platform),
                Scalar("authors", string.Join(", ", gem.Authors)),
                Scalar("info", gem.Info ?? string.Empty),
                Sequence("licenses", gem.Licenses),
                Mapping("metadata", gem.Metadata),
                Scalar("sha", gem.SHA),
                Scalar("project_uri", gem.ProjectUrl ?? string.Empty),
                Scalar("gem_uri", feed.ProGetBaseUrl + gem.FeedRelativeGemUrl()),
                Scalar("homepage_uri", gem.HomepageUrl ?? string.Empty),
                Scalar("wiki_uri", gem.WikiUrl ?? string.Empty),
                Scalar("documentation_uri", gem.DocumentationUrl ?? string.Empty),
                Scalar("mailing_list_uri", gem.MailingListUrl ?? string.Empty),
                Scalar("source_code_uri", gem.SourceCodeUrl ?? string.Empty),
                Scalar("bug_tracker_uri", gem.BugTrackerUrl ?? string.Empty),
                Dependencies(gem.DevelopmentDependencies, gem.RuntimeDependencies)
            );
        }

        private static YamlNode GetVersionNode(ISlimRubyGemVersionInfo gem, bool includeDependencies)
        {
            // Unlike GetGemNode, these string fields are passed through without null coalescing.
            // The dates use the "o" round-trip format, for example 2020-01-02T03:04:05.0000000Z
            // for a UTC value.
            var nd = new YamlMappingNode(
                Scalar("authors", gem.Authors),
                Scalar("built_at", gem.BuiltAt.ToString("o")),
                Scalar("created_at", gem.CreatedAt.ToString("o")),
                Scalar("description", gem.Description),
                Scalar("downloads_count", gem.DownloadCount.ToString()),
                Mapping("metadata", gem.Metadata),
                Scalar("number", gem.Version.ToString()),
                Scalar("summary", gem.Summary),
                Scalar("platform", gem.Platform),
                Scalar("rubygems_version", gem.RubyGemsVersion),
                Scalar("ruby_version", gem.RubyVersion),
                Scalar("prerelease", gem.Prerelease ? "true" : "false"),
                Sequence("licenses", gem.Licenses),
                Sequence("requirements", Enumerable.Empty<string>()),
                Scalar("sha", gem.SHA)
            );

            // When requested, dependencies are appended as the last key, after "sha".
            if (includeDependencies)
            {
                nd.Children.Add(Dependencies(gem.DevelopmentDependencies, gem.RuntimeDependencies));
            }

            return nd;
        }

        /// <summary>
        /// Returning key/value pairs lets callers list entries directly in the YamlMappingNode
        /// constructor.
        /// </summary>
        private static KeyValuePair<YamlNode, YamlNode> Scalar(string name, string value)
        {
            return new KeyValuePair<YamlNode, YamlNode>(new YamlScalarNode(name), new YamlScalarNode(value));
        }

        private static KeyValuePair<YamlNode, YamlNode> Sequence(string name, IEnumerable<string> value)
        {
            return new KeyValuePair<YamlNode, YamlNode>(new YamlScalarNode(name), new YamlSequenceNode(value.Select(n => new YamlScalarNode(n))));
        }

        private static KeyValuePair<YamlNode, YamlNode> Mapping(string name, IReadOnlyDictionary<string, string> value)
        {
            // Each metadata entry becomes a nested scalar pair, in the dictionary's enumeration
            // order. An empty dictionary yields an empty mapping.
            return new KeyValuePair<YamlNode, YamlNode>(new YamlScalarNode(name), new YamlMappingNode(value.Select(p => Scalar(p.Key, p.Value))));
        }

        private static KeyValuePair<YamlNode, YamlNode> Dependencies(IEnumerable<SlimRubyGemDependency> development, IEnumerable<SlimRubyGemDependency> runtime)
        {
            // Produces dependencies: { development: [...], runtime: [...] }. The plain string keys
            // convert implicitly to scalar nodes.
            return new KeyValuePair<YamlNode, YamlNode>(
                new YamlScalarNode("dependencies"),
                new YamlMappingNode(
                    new KeyValuePair<YamlNode, YamlNode>("development", GetDependencies(development)),
                    new KeyValuePair<YamlNode, YamlNode>("runtime", GetDependencies(runtime))
                )
            );
        }

        private static YamlSequenceNode GetDependencies(IEnumerable<SlimRubyGemDependency> dependencies)
        {
            // One mapping per dependency; an empty input gives an empty sequence.
            return new YamlSequenceNode(dependencies.Select(GetDependency));
        }

        private static YamlMappingNode GetDependency(SlimRubyGemDependency dependency)
        {
            // Requirements stay a single string as stored on the dependency, for example ">= 1.0",
            // rather than being split into a list.
            return new YamlMappingNode(Scalar("name", dependency.Name), Scalar("requirements", dependency.Requirements));
        }
    }
}

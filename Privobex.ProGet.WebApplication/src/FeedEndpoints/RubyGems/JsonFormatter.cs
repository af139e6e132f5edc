/*
 * Serializes RubyGems gem and version metadata as JSON for API responses, with a fixed
 * application/json content type. WriteGem writes a single object and WriteGems writes an array of
 * objects, and both build each object through WriteGemInternal. WriteVersions writes an array of
 * per-version objects and adds dependencies only when asked. Each public method wraps the caller's
 * TextWriter in a JsonTextWriter that leaves that writer open, so the caller keeps ownership of
 * the output.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Privobex.ProGet.Feeds.RubyGems;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;

internal sealed class JsonFormatter : IRubyGemsApiFormatter
{
    /// <summary>
    /// Shared instance; the class has no instance fields, so the same object can serve every call.
    /// </summary>
    public static readonly JsonFormatter Instance = new JsonFormatter();

    public string ContentType => "application/json";

    public void WriteGem(RubyGemsFeed feed, TextWriter writer, ISlimRubyGemInfo gem)
    {
        // CloseOutput = false means that disposing the JSON writer at the end of the method does
        // not close the caller's TextWriter.
        using var json = new JsonTextWriter(writer)
        {
            CloseOutput = false
        };
        WriteGemInternal(feed, gem, json);
    }

    public void WriteGems(RubyGemsFeed feed, TextWriter writer, IEnumerable<ISlimRubyGemInfo> gems)
    {
        using var json = new JsonTextWriter(writer)
        {
            CloseOutput = false
        };
        json.WriteStartArray();
        foreach (var gem in gems)
        {
            WriteGemInternal(feed, gem, json);
        }
        json.WriteEndArray();
    }

    public void WriteVersions(TextWriter writer, IEnumerable<ISlimRubyGemVersionInfo> gems, bool includeDependencies)
    {
        using var json = new JsonTextWriter(writer)
        {
            CloseOutput = false
        };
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
            // The version goes out as text under the key number, whereas gem objects use the key
            // version.
            json.WriteProperty("number", gem.Version.ToString());
            json.WriteProperty("summary", gem.Summary);
            json.WriteProperty("platform", gem.Platform);
            json.WriteProperty("rubygems_version", gem.RubyGemsVersion);
            json.WriteProperty("ruby_version", gem.RubyVersion);
            json.WriteProperty("prerelease", gem.Prerelease);
            json.WriteProperty("licenses", gem.Licenses);
            // Always written as an empty array; no requirement data is read from the version.
            json.WriteProperty("requirements", Enumerable.Empty<string>());
            json.WriteProperty("sha", gem.SHA);

            // When this is false, the dependencies key is left out entirely rather than written as
            // an empty object.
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

    private static void WriteGemInternal(RubyGemsFeed feed, ISlimRubyGemInfo gem, JsonTextWriter json)
    {
        json.WriteStartObject();
        json.WriteProperty("name", gem.Name);
        json.WriteProperty("downloads", gem.DownloadCount);
        json.WriteProperty("version", gem.Version.ToString());
        json.WriteProperty("version_downloads", gem.VersionDownloadCount);
        json.WriteProperty("platform", gem.Platform);
        // Authors are joined into one string, so ["a", "b"] becomes "a, b".
        json.WriteProperty("authors", string.Join(", ", gem.Authors));
        json.WriteProperty("info", gem.Info);
        json.WriteProperty("licenses", gem.Licenses);
        json.WriteProperty("metadata", gem.Metadata);
        json.WriteProperty("sha", gem.SHA);
        json.WriteProperty("project_uri", gem.ProjectUrl);
        // The link is made absolute by plain string concatenation of the feed's base URL and the
        // gem's feed-relative path, with no separator added between them.
        json.WriteProperty("gem_uri", feed.ProGetBaseUrl + gem.FeedRelativeGemUrl());
        json.WriteProperty("homepage_uri", gem.HomepageUrl);
        json.WriteProperty("wiki_uri", gem.WikiUrl);
        json.WriteProperty("documentation_uri", gem.DocumentationUrl);
        json.WriteProperty("mailing_list_uri", gem.MailingListUrl);
        json.WriteProperty("source_code_uri", gem.SourceCodeUrl);
        json.WriteProperty("bug_tracker_uri", gem.BugTrackerUrl);
        // Gem objects always carry dependencies, split into development and runtime arrays.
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
    /// This overload turns each Requirement into text with ToString. The overload below writes
    /// Requirements exactly as it receives them.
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

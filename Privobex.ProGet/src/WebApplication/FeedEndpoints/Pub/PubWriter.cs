/*
 * Provides the Utf8JsonWriter extensions that produce Pub API JSON bodies: a package version
 * object, the publish start object and the publish completion object. The property names used in
 * package objects are encoded once into static fields.
 */
using System.Text.Json;
using Privobex.ProGet.Feeds.Pub;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pub;

internal static class PubWriter
{
    /// <summary>
    /// JsonEncodedText escapes each name once at type initialization, so every write reuses the
    /// encoded form.
    /// </summary>
    private static readonly JsonEncodedText Version = JsonEncodedText.Encode("version");
    private static readonly JsonEncodedText Pubspec = JsonEncodedText.Encode("pubspec");
    private static readonly JsonEncodedText ArchiveUrl = JsonEncodedText.Encode("archive_url");
    private static readonly JsonEncodedText ArchiveSha256 = JsonEncodedText.Encode("archive_sha256");
    private static readonly JsonEncodedText Published = JsonEncodedText.Encode("published");
    private static readonly JsonEncodedText PackageUrl = JsonEncodedText.Encode("package_url");
    private static readonly JsonEncodedText Url = JsonEncodedText.Encode("url");

    /// <summary>
    /// Writes package metadata, e.g. info on <c>latest</c> or <c>versions/&lt;package_version&gt;</c>.
    /// </summary>
    public static void WritePackageInfo(this Utf8JsonWriter writer, IPubPackage package, PubFeed feed, bool writeMetadataLinks = false)
    {
        // The writer must be at a value position, either at the root or after
        // WritePropertyName("latest") as in PubPackageListHandler. The result looks like
        // {"version":"1.0.0","pubspec":{...},"archive_url":"<base><DownloadUrl>",...}.
        writer.WriteStartObject();
        writer.WriteString(Version, package.Version.OriginalString);

        writer.WritePropertyName(Pubspec);
        package.Pubspec.WriteTo(writer);

        writer.WriteString(ArchiveUrl, feed.ProGetBaseUrl + package.DownloadUrl);

        // archive_sha256 and published are omitted, not written as null, when the package lacks
        // them. Utf8JsonWriter writes the published date in ISO 8601 form.
        if (package.SHA256 != null)
            writer.WriteString(ArchiveSha256, AH.FormatHex(package.SHA256));

        if (package.Published != null)
            writer.WriteString(Published, package.Published.GetValueOrDefault());

        if (writeMetadataLinks)
        {
            writer.WriteString(PackageUrl, feed.ProGetBaseUrl + "api/packages/" + package.Name);
            // The version segment in url comes from the string form of package.Version, while the
            // version property uses OriginalString.
            writer.WriteString(Url, $"{feed.ProGetBaseUrl}api/packages/{package.Name}/versions/{package.Version}");
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes publish info to <c>packages/versions/new</c>
    /// </summary>
    public static void WritePublishInfo(this Utf8JsonWriter writer, PubFeed feed)
    {
        // Produces {"url":"<base>api/packages/upload","fields":{}}, and that URL is the path
        // PubPublishHandler accepts.
        writer.WriteStartObject();
        writer.WriteString(Url, feed.ProGetBaseUrl + "api/packages/upload");
        writer.WriteStartObject("fields");
        // ProGet does not have required content-type metadata, we can just pass package into api/packages/upload
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes the response for a completed publish.
    /// </summary>
    public static void WritePublishCompleteInfo(this Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        writer.WriteStartObject("success");
        writer.WriteString("message", "Package has been published.");
        writer.WriteEndObject();
        writer.WriteEndObject();
    }
}

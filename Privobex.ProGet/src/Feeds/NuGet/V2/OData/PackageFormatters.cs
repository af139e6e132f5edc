using System.Globalization;
using System.Text.Json;
using System.Xml;

#nullable enable

namespace Privobex.ProGet.Feeds.NuGet.V2.OData;

/// <summary>
/// Writes v2 package entries in one OData format. A null select writes every property.
/// </summary>
public interface IPackageFormatter<in T>
{
    void WritePackage(T package, TextWriter writer, string baseUrl, string feedName, ISet<string>? select);
    void WriteQuery(ISequenceSubset<T> packages, TextWriter writer, string methodName, string baseUrl, string feedName, InlineCountMode inlineCount, ISet<string>? select);
    /// <summary>
    /// Writes one property of the first package, as a request for Packages(...)/Name asks.
    /// </summary>
    void WriteProperty(ISequenceSubset<T> packages, TextWriter writer, string baseUrl, string feedName, string propertyName);
}

/// <summary>
/// The Atom (default) and verbose JSON ($format=json) writers of v2 package entries. An entry's
/// properties are written as they came; Id, Authors, LastUpdated and DownloadUrl go in the Atom
/// entry itself rather than among its properties. A package without a DownloadUrl is downloaded
/// from the feed's package/{id}/{version} URL.
/// </summary>
public static class PackageFormatters
{
    private const string AtomNs = "http://www.w3.org/2005/Atom";
    private const string DataServices = "http://schemas.microsoft.com/ado/2007/08/dataservices";
    private const string Metadata = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
    private const string Scheme = "http://schemas.microsoft.com/ado/2007/08/dataservices/scheme";
    private const string EntryType = "NuGetGallery.V2FeedPackage";
    /// <summary>
    /// The comparison ignores case, and these properties are left out of the property list even
    /// when select names them.
    /// </summary>
    private static readonly HashSet<string> EntryLevelProperties = new(StringComparer.OrdinalIgnoreCase) { "Id", "Authors", "LastUpdated", "DownloadUrl" };

    public static IPackageFormatter<NuGetPackageV2> Atom { get; } = new AtomFormatter();
    public static IPackageFormatter<NuGetPackageV2> Json { get; } = new JsonFormatter();

    /// <summary>
    /// Id and Version are inserted as they are, without escaping.
    /// </summary>
    private static string EntryUrl(NuGetPackageV2 p) => $"Packages(Id='{p.Id}',Version='{p.Version}')";
    /// <summary>
    /// A DownloadUrl that is relative, including the fallback, is resolved against baseUrl by Uri
    /// rules, so the trailing slash matters. A base path of "/nuget/main/" gives
    /// "/nuget/main/package/A/1.0.0", while "/nuget/main" gives "/nuget/package/A/1.0.0". An
    /// absolute DownloadUrl replaces the base entirely.
    /// </summary>
    private static string DownloadUrl(NuGetPackageV2 p, string baseUrl) => new Uri(new Uri(baseUrl), p.DownloadUrl ?? $"package/{Uri.EscapeDataString(p.Id)}/{Uri.EscapeDataString(p.Version.ToNormalizedUniqueString())}").AbsoluteUri;
    /// <summary>
    /// A null select keeps every property; otherwise the match follows the set's own comparer.
    /// </summary>
    private static IEnumerable<NuGetPackagePropertyInfo> Properties(NuGetPackageV2 p, ISet<string>? select) => p.GetAllProperties().Where(i => !EntryLevelProperties.Contains(i.PropertyName) && (select is null || select.Contains(i.PropertyName)));

    private sealed class AtomFormatter : IPackageFormatter<NuGetPackageV2>
    {
        public void WritePackage(NuGetPackageV2 package, TextWriter writer, string baseUrl, string feedName, ISet<string>? select)
        {
            // CloseOutput is false, so disposing the XmlWriter flushes it but leaves the caller's
            // TextWriter open.
            using var xml = XmlWriter.Create(writer, new XmlWriterSettings { CloseOutput = false });
            xml.WriteStartElement("entry", AtomNs);
            WriteNamespaces(xml, baseUrl);
            WriteEntryContent(xml, package, baseUrl, select);
            xml.WriteEndElement();
        }

        public void WriteQuery(ISequenceSubset<NuGetPackageV2> packages, TextWriter writer, string methodName, string baseUrl, string feedName, InlineCountMode inlineCount, ISet<string>? select)
        {
            using var xml = XmlWriter.Create(writer, new XmlWriterSettings { CloseOutput = false });
            xml.WriteStartElement("feed", AtomNs);
            WriteNamespaces(xml, baseUrl);
            xml.WriteElementString("id", AtomNs, baseUrl + methodName);
            WriteText(xml, "title", methodName);
            xml.WriteElementString("updated", AtomNs, DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            xml.WriteStartElement("link", AtomNs);
            xml.WriteAttributeString("rel", "self");
            xml.WriteAttributeString("title", methodName);
            xml.WriteAttributeString("href", methodName);
            xml.WriteEndElement();
            // The count is written only for AllPages, and an unknown TotalCount is written as 0.
            if (inlineCount == InlineCountMode.AllPages)
                xml.WriteElementString("count", Metadata, (packages.TotalCount ?? 0).ToString(CultureInfo.InvariantCulture));

            foreach (var package in packages)
            {
                xml.WriteStartElement("entry", AtomNs);
                WriteEntryContent(xml, package, baseUrl, select);
                xml.WriteEndElement();
            }

            xml.WriteEndElement();
        }

        public void WriteProperty(ISequenceSubset<NuGetPackageV2> packages, TextWriter writer, string baseUrl, string feedName, string propertyName)
        {
            using var xml = XmlWriter.Create(writer, new XmlWriterSettings { CloseOutput = false });
            var package = packages.FirstOrDefault();
            var property = package?.GetAllProperties().FirstOrDefault(p => p.PropertyName.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
            // An empty sequence or an unknown name writes a null string element under the
            // requested name.
            WriteValue(xml, property ?? new NuGetPackagePropertyInfo(propertyName, typeof(string), null));
        }

        private static void WriteNamespaces(XmlWriter xml, string baseUrl)
        {
            xml.WriteAttributeString("xml", "base", null, baseUrl);
            xml.WriteAttributeString("xmlns", "d", null, DataServices);
            xml.WriteAttributeString("xmlns", "m", null, Metadata);
        }

        private static void WriteText(XmlWriter xml, string name, string? text)
        {
            xml.WriteStartElement(name, AtomNs);
            xml.WriteAttributeString("type", "text");
            xml.WriteString(text);
            xml.WriteEndElement();
        }

        private static void WriteEntryContent(XmlWriter xml, NuGetPackageV2 package, string baseUrl, ISet<string>? select)
        {
            xml.WriteElementString("id", AtomNs, baseUrl + EntryUrl(package));
            xml.WriteStartElement("category", AtomNs);
            xml.WriteAttributeString("term", EntryType);
            xml.WriteAttributeString("scheme", Scheme);
            xml.WriteEndElement();
            xml.WriteStartElement("link", AtomNs);
            xml.WriteAttributeString("rel", "edit");
            xml.WriteAttributeString("title", "V2FeedPackage");
            xml.WriteAttributeString("href", EntryUrl(package));
            xml.WriteEndElement();
            WriteText(xml, "title", package.Id);
            WriteText(xml, "summary", package.Summary);
            // The date falls back from LastUpdated to Published, then to the current time.
            var updated = package.GetPropertyValueOrDefault<DateTime?>("LastUpdated") ?? package.Published ?? DateTime.UtcNow;
            // The value is formatted as it is and marked Z; it is not converted to UTC.
            xml.WriteElementString("updated", AtomNs, updated.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            xml.WriteStartElement("author", AtomNs);
            xml.WriteElementString("name", AtomNs, package.GetPropertyValueOrDefault<string>("Authors") ?? string.Empty);
            xml.WriteEndElement();
            xml.WriteStartElement("content", AtomNs);
            xml.WriteAttributeString("type", "application/zip");
            xml.WriteAttributeString("src", DownloadUrl(package, baseUrl));
            xml.WriteEndElement();

            xml.WriteStartElement("m", "properties", Metadata);
            foreach (var property in Properties(package, select))
                WriteValue(xml, property);
            xml.WriteEndElement();
        }

        /// <summary>
        /// Strings carry no m:type; a null value is an empty element marked m:null.
        /// </summary>
        private static void WriteValue(XmlWriter xml, NuGetPackagePropertyInfo property)
        {
            xml.WriteStartElement("d", property.PropertyName, DataServices);

            // Nullable types are unwrapped, so int? gets Edm.Int32. The type comes from the
            // declared type, so a null int? still carries m:type beside m:null.
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var edmType = type == typeof(int) ? "Edm.Int32"
                : type == typeof(long) ? "Edm.Int64"
                : type == typeof(bool) ? "Edm.Boolean"
                : type == typeof(DateTime) ? "Edm.DateTime"
                : type == typeof(double) ? "Edm.Double"
                : null;
            if (edmType is not null)
                xml.WriteAttributeString("m", "type", Metadata, edmType);

            // The m:type and m:null attributes must be written before any text, because XmlWriter
            // cannot add attributes once element content has started.
            switch (property.PropertyValue)
            {
                case null:
                    xml.WriteAttributeString("m", "null", Metadata, "true");
                    break;
                case bool b:
                    xml.WriteString(b ? "true" : "false");
                    break;
                case DateTime d:
                    // FFFFFFF drops trailing zero digits, so 12:00:00.5 becomes "12:00:00.5" and
                    // whole seconds get no fraction. No offset or Z is written.
                    xml.WriteString(d.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture));
                    break;
                // Formatting with the invariant culture keeps "." as the decimal point whatever
                // the server's culture.
                case IFormattable f:
                    xml.WriteString(f.ToString(null, CultureInfo.InvariantCulture));
                    break;
                case var v:
                    xml.WriteString(v.ToString());
                    break;
            }

            xml.WriteEndElement();
        }
    }

    private sealed class JsonFormatter : IPackageFormatter<NuGetPackageV2>
    {
        public void WritePackage(NuGetPackageV2 package, TextWriter writer, string baseUrl, string feedName, ISet<string>? select)
        {
            using var json = CreateWriter(writer, out var buffer);
            json.WriteStartObject();
            // Verbose JSON wraps a single entry in a "d" object.
            json.WritePropertyName("d");
            WriteEntry(json, package, baseUrl, select);
            json.WriteEndObject();
            Flush(json, buffer, writer);
        }

        public void WriteQuery(ISequenceSubset<NuGetPackageV2> packages, TextWriter writer, string methodName, string baseUrl, string feedName, InlineCountMode inlineCount, ISet<string>? select)
        {
            using var json = CreateWriter(writer, out var buffer);
            json.WriteStartObject();
            json.WriteStartObject("d");
            json.WriteStartArray("results");
            foreach (var package in packages)
                WriteEntry(json, package, baseUrl, select);
            json.WriteEndArray();
            if (inlineCount == InlineCountMode.AllPages)
                json.WriteString("__count", (packages.TotalCount ?? 0).ToString(CultureInfo.InvariantCulture));
            json.WriteEndObject();
            json.WriteEndObject();
            Flush(json, buffer, writer);
        }

        public void WriteProperty(ISequenceSubset<NuGetPackageV2> packages, TextWriter writer, string baseUrl, string feedName, string propertyName)
        {
            using var json = CreateWriter(writer, out var buffer);
            var property = packages.FirstOrDefault()?.GetAllProperties().FirstOrDefault(p => p.PropertyName.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
            json.WriteStartObject();
            json.WriteStartObject("d");
            WriteValue(json, property ?? new NuGetPackagePropertyInfo(propertyName, typeof(string), null));
            json.WriteEndObject();
            json.WriteEndObject();
            Flush(json, buffer, writer);
        }

        private static Utf8JsonWriter CreateWriter(TextWriter writer, out MemoryStream buffer)
        {
            buffer = new MemoryStream();
            return new Utf8JsonWriter(buffer);
        }

        private static void Flush(Utf8JsonWriter json, MemoryStream buffer, TextWriter writer)
        {
            // Without this flush, output still held by the Utf8JsonWriter would not reach the
            // buffer.
            json.Flush();
            // GetBuffer can be longer than the data written, so only Length bytes are decoded.
            writer.Write(System.Text.Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length));
        }

        private static void WriteEntry(Utf8JsonWriter json, NuGetPackageV2 package, string baseUrl, ISet<string>? select)
        {
            json.WriteStartObject();
            json.WriteStartObject("__metadata");
            json.WriteString("uri", baseUrl + EntryUrl(package));
            json.WriteString("type", EntryType);
            json.WriteString("edit_media", baseUrl + EntryUrl(package) + "/$value");
            json.WriteString("media_src", DownloadUrl(package, baseUrl));
            json.WriteString("content_type", "application/zip");
            json.WriteEndObject();
            json.WriteString("Id", package.Id);
            // Id and Authors are written here because Properties leaves them out; DownloadUrl
            // appears only as media_src.
            json.WriteString("Authors", package.GetPropertyValueOrDefault<string>("Authors"));
            foreach (var property in Properties(package, select))
                WriteValue(json, property);
            json.WriteEndObject();
        }

        /// <summary>
        /// Int64 values are written as strings and dates as /Date(milliseconds since 1970)/, as
        /// OData's verbose JSON does.
        /// </summary>
        private static void WriteValue(Utf8JsonWriter json, NuGetPackagePropertyInfo property)
        {
            switch (property.PropertyValue)
            {
                case null:
                    json.WriteNull(property.PropertyName);
                    break;
                case bool b:
                    json.WriteBoolean(property.PropertyName, b);
                    break;
                case int i:
                    json.WriteNumber(property.PropertyName, i);
                    break;
                case double d:
                    json.WriteNumber(property.PropertyName, d);
                    break;
                case long l:
                    // For example, 12L is written as "12".
                    json.WriteString(property.PropertyName, l.ToString(CultureInfo.InvariantCulture));
                    break;
                case DateTime d:
                    // SpecifyKind labels the value as UTC without shifting it, so 1970-01-01
                    // 00:00:01 gives "/Date(1000)/" whatever its original kind.
                    json.WriteString(property.PropertyName, $"/Date({new DateTimeOffset(DateTime.SpecifyKind(d, DateTimeKind.Utc)).ToUnixTimeMilliseconds()})/");
                    break;
                case var v:
                    json.WriteString(property.PropertyName, v.ToString());
                    break;
            }
        }
    }
}

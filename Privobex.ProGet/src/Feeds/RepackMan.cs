using System.Formats.Tar;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// Records repackagings inside the package file itself, as a JSON array of entries with the id
/// ("name:version") the package was made from, the date and, when known, who made it, with which
/// tool, why, and a link.
/// </summary>
public static class RepackMan
{
    private const string HistoryEntryName = ".progetRepackageHistory.json";

    /// <summary>
    /// Adds an entry to the history file of a zip-based package (nupkg, wheel), keeping the
    /// entries already there. The archive must be open for update.
    /// </summary>
    public static void WriteRepackageHistory(ZipArchive archive, string name, string version, string? by, DateTimeOffset? date, string? reason, string? tool = null, string? url = null)
    {
        var existing = archive.GetEntry(HistoryEntryName);
        JsonArray? history = null;
        if (existing != null)
        {
            using (var stream = existing.Open())
            {
                try
                {
                    history = JsonNode.Parse(stream) as JsonArray;
                }
                catch (JsonException)
                {
                }
            }

            existing.Delete();
        }

        history ??= [];
        history.Add(CreateEntry(name, version, by, date, reason, tool, url));

        using var output = archive.CreateEntry(HistoryEntryName).Open();
        using var writer = new Utf8JsonWriter(output);
        history.WriteTo(writer);
    }

    /// <summary>
    /// Adds the history file of an npm package (under its "package/" folder) with an entry for this
    /// repackaging.
    /// </summary>
    public static void WriteRepackageHistory(this TarWriter writer, string packageName, string version, string repackagedBy, string comments)
    {
        var data = new MemoryStream();
        using (var json = new Utf8JsonWriter(data))
            new JsonArray(CreateEntry(packageName, version, repackagedBy, null, comments, null, null)).WriteTo(json);

        data.Position = 0;
        writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "package/" + HistoryEntryName) { DataStream = data, ModificationTime = DateTimeOffset.UtcNow });
    }

    private static JsonObject CreateEntry(string name, string version, string? by, DateTimeOffset? date, string? reason, string? tool, string? url)
    {
        var entry = new JsonObject
        {
            ["id"] = name + ":" + version,
            ["date"] = (date ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)
        };

        // Only the values that are known are written.
        if (!string.IsNullOrEmpty(by))
            entry["by"] = by;
        if (!string.IsNullOrEmpty(tool))
            entry["using"] = tool;
        if (!string.IsNullOrEmpty(reason))
            entry["reason"] = reason;
        if (!string.IsNullOrEmpty(url))
            entry["url"] = url;

        return entry;
    }
}

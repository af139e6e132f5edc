using System.Text.Json;

namespace Privobex.ProGet.Feeds.Universal.JsonModels;

/// <summary>
/// One package version as the feed API lists it: its properties plus the feed's own data.
/// </summary>
public sealed record UpackVersionData : UPackJsonData
{
    public bool IsLocal { get; init; }
    public bool IsCached { get; init; }
    public bool IsVirtual { get; init; }
    public string? Sha1 { get; init; }
    public long? Downloads { get; init; }
    public DateTime? Published { get; init; }
    public long? Size { get; init; }
    public List<UPackFileData>? FileList { get; init; }

    public static UpackVersionData Deserialize(JsonElement element) => element.Deserialize(UPackJsonContext.Default.UpackVersionData)!;
    public void Serialize(Utf8JsonWriter writer) => JsonSerializer.Serialize(writer, this, UPackJsonContext.Default.UpackVersionData);
}

/// <summary>
/// One package as the feed API lists it: the latest version's properties and all its versions.
/// </summary>
public sealed record UpackPackageData : UPackJsonData
{
    public string? LatestVersion { get; init; }
    public List<string>? Versions { get; init; }
    public bool IsLocal { get; init; }
    public bool IsCached { get; init; }
    public long? Downloads { get; init; }

    public static UpackPackageData Deserialize(JsonElement element) => element.Deserialize(UPackJsonContext.Default.UpackPackageData)!;
    public void Serialize(Utf8JsonWriter writer) => JsonSerializer.Serialize(writer, this, UPackJsonContext.Default.UpackPackageData);
}

/// <summary>
/// One file in a package, by its path under package/.
/// </summary>
public sealed record UPackFileData
{
    public string? Name { get; init; }
    public long? Size { get; init; }
    public DateTime? Date { get; init; }
}

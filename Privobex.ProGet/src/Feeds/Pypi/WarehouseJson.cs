/*
 * Defines the JSON shape of a Warehouse project response, mapped for System.Text.Json through
 * JsonPropertyName attributes on snake_case keys. The response holds project info, a file list,
 * and optional releases keyed by version string. Members marked required must be present in the
 * JSON, or deserialization throws. Nullable members are left null when their key is absent.
 */
using System.Text.Json.Serialization;

namespace Privobex.ProGet.Feeds.Pypi;

public sealed class WarehouseProjectResponse
{
    [JsonPropertyName("info")]
    public required WarehouseProjectInfo Info { get; init; }

    /// <summary>
    /// Nullable, so a response without "releases" gives null rather than an empty dictionary;
    /// callers must check for null before reading it.
    /// </summary>
    [JsonPropertyName("releases")]
    public Dictionary<string, WarehouseFileInfo[]>? Releases { get; init; }

    [JsonPropertyName("urls")]
    public required WarehouseFileInfo[] Urls { get; init; }
}

public sealed class WarehouseProjectInfo
{
    [JsonPropertyName("author")]
    public string? Author { get; init; }

    [JsonPropertyName("classifiers")]
    public string[]? Classifiers { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("description_content_type")]
    public string? DescriptionContentType { get; init; }

    [JsonPropertyName("license")]
    public string? License { get; init; }

    [JsonPropertyName("license_expression")]
    public string? LicenseExpression { get; init; }

    [JsonPropertyName("license_files")]
    public string[]? LicenseFiles { get; init; }

    [JsonPropertyName("maintainer")]
    public string? Maintainer { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("requires_dist")]
    public string[]? RequiresDist { get; init; }

    [JsonPropertyName("requires_python")]
    public string? RequiresPython { get; init; }

    [JsonPropertyName("summary")]
    public string? Summary { get; init; }

    [JsonPropertyName("version")]
    public required string Version { get; init; }

    /// <summary>
    /// A non-nullable bool, so a missing "yanked" key reads as false.
    /// </summary>
    [JsonPropertyName("yanked")]
    public bool Yanked { get; init; }

    [JsonPropertyName("yanked_reason")]
    public string? YankedReason { get; init; }
}

public sealed class WarehouseFileInfo
{
    /// <summary>
    /// The JSON key "digests" binds to a property named Hashes. It is nullable, so a file with no
    /// digests gives null.
    /// </summary>
    [JsonPropertyName("digests")]
    public Dictionary<string, string>? Hashes { get; init; }

    [JsonPropertyName("filename")]
    public required string Filename { get; init; }

    [JsonPropertyName("python_version")]
    public string? PythonVersion { get; init; }

    [JsonPropertyName("requires_python")]
    public string? RequiresPython { get; init; }

    /// <summary>
    /// Nullable, so a missing size stays null instead of becoming zero.
    /// </summary>
    [JsonPropertyName("size")]
    public long? Size { get; init; }

    /// <summary>
    /// System.Text.Json parses this string into a DateTime and expects ISO 8601 text; any other
    /// format makes deserialization fail.
    /// </summary>
    [JsonPropertyName("upload_time_iso_8601")]
    public DateTime? UploadTime { get; init; }

    [JsonPropertyName("url")]
    public required string Url { get; init; }

    [JsonPropertyName("yanked")]
    public bool Yanked { get; init; }

    [JsonPropertyName("yanked_reason")]
    public string? YankedReason { get; init; }
}

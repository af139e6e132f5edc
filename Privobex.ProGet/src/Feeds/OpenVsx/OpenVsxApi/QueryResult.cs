namespace Privobex.ProGet.Feeds.OpenVsx.OpenVsxApi;

/// <summary>
/// Represents the QueryResult object in the Open VSX API.
/// </summary>
internal sealed class QueryResult
{
    /// <summary>
    /// Gets the optional success message.
    /// </summary>
    public string? Success { get; init; }

    /// <summary>
    /// Gets the optional warning message.
    /// </summary>
    public string? Warning { get; init; }

    /// <summary>
    /// Gets the optional error message.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Gets the offset value that is used after using the offset argument in the query URL.
    /// </summary>
    public long Offset { get; init; }

    /// <summary>
    /// Gets the number of total number of extensions in the registry.
    /// </summary>
    public long TotalSize { get; init; }

    /// <summary>
    /// Gets an array of extensions.
    /// </summary>
    public ExtensionItem[]? Extensions { get; init; }
}

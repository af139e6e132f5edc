namespace Privobex.Extensions.GoogleCloud.Client;

// Responses of the cloud storage JSON API that GoogleCloudJsonContext reads.

internal sealed class StorageObjectListResponse
{
    /// <summary>
    /// Any field may be absent from a response, which is why the lists and strings are nullable.
    /// </summary>
    public List<StorageObjectResource>? Items { get; set; }
    /// <summary>
    /// Absent on the last page of results.
    /// </summary>
    public string? NextPageToken { get; set; }
    public List<string>? Prefixes { get; set; }
}

internal sealed class StorageObjectResource
{
    public string? Name { get; set; }
    public string? Bucket { get; set; }
    public long Size { get; set; }
    public DateTimeOffset? Updated { get; set; }
}

internal sealed class BucketResource
{
    public string? Name { get; set; }
    public string? Location { get; set; }
}

internal sealed class RewriteResponse
{
    public bool Done { get; set; }
    /// <summary>
    /// While Done is false, send this token with the next rewrite request to continue.
    /// </summary>
    public string? RewriteToken { get; set; }
    public long TotalBytesRewritten { get; set; }
    public long ObjectSize { get; set; }
    public StorageObjectResource? Resource { get; set; }
}

#nullable enable

namespace Privobex.ProGet.Data.TableTypes;

/// <summary>
/// One row of the Docker image stats an edge node reports: an image by its digest, how often it
/// was downloaded there, and when it was last downloaded.
/// </summary>
public interface IEdgeNodeDockerStatEntry
{
    string Image_Digest { get; }
    long Download_Count { get; }
    DateTime? LastDownloaded_Date { get; }
}

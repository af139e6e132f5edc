/*
 * Settings holder for an import; its three properties carry serialization attributes, and both
 * string properties may be null.
 */
using Privobex.Serialization;

namespace Privobex.ProGet.FeedImporters.Sona;

[SlimSerializable]
public sealed class SonaImportOptions
{
    [Persistent]
    public string? RepositoryName { get; set; }

    [Persistent]
    public string? DockerApiOVerrideUrl{ get; set; }

    [Persistent]
    public bool SetPublishedDate { get; set; }
}

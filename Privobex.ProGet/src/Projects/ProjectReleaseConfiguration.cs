/*
 * Holds a project release's persisted URL and gives null instead of XML when no URL is set.
 */
using Privobex.Serialization;

#nullable enable

namespace Privobex.ProGet.Projects;

public sealed record ProjectReleaseConfiguration
{
    [Persistent]
    public string? Url { get; set; }

    public string? ToPersistedObjectXml() => this is { Url: null } ? null : Persistence.SerializeToPersistedObjectXml(this);
}

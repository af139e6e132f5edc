/*
 * Holds a project's persisted type and URL settings and converts them to and from their stored XML
 * form.
 */
using System;
using Privobex.ProGet.Data.Tables;
using Privobex.Serialization;

#nullable enable

namespace Privobex.ProGet.Projects;

public sealed record ProjectConfiguration
{
    [Persistent]
    public string? Type { get; set; }
    [Persistent]
    public string? Url { get; set; }

    /// <summary>
    /// A configuration whose fields are both null is stored as null rather than XML, and FromData
    /// turns a null column back into an empty configuration.
    /// </summary>
    public string? ToPersistedObjectXml() => this is { Type: null, Url: null } ? null : Persistence.SerializeToPersistedObjectXml(this);

    public static ProjectConfiguration FromData(Privobex.ProGet.Data.Tables.Projects? project)
    {
        return project?.Project_Configuration == null
            ? new ProjectConfiguration()
            : Persistence.DeserializeFromPersistedObjectXml<ProjectConfiguration>(project.Project_Configuration, logErrors: true);
    }
}

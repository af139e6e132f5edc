// Stand-in for CycloneDX.Models from the CycloneDX .NET library: the parts of a bill of materials
// that the server reads and writes (metadata, components, licenses, hashes, external references).
namespace CycloneDX.Models;

public class Bom
{
    public SpecificationVersion SpecVersion { get; set; } = SpecificationVersion.v1_7;
    public Metadata Metadata { get; set; } = null!;
    public List<Component> Components { get; set; } = null!;
    public List<ExternalReference> ExternalReferences { get; set; } = null!;
}

public class Metadata
{
    public DateTime? Timestamp { get; set; }
    public ToolChoices? Tools { get; set; }
    public Component Component { get; set; } = null!;
}

/// <summary>
/// The tools that made the bill: a list of tools before specification 1.5, components after.
/// </summary>
public class ToolChoices
{
    public List<Tool>? Tools { get; set; }
    public List<Component>? Components { get; set; }
}

public class Tool
{
    public string? Vendor { get; set; }
    public string? Name { get; set; }
    public string? Version { get; set; }
}

public class Component
{
    public enum Classification
    {
        Null,
        Application,
        Framework,
        Library,
        Container,
        Platform,
        OperatingSystem,
        Device,
        DeviceDriver,
        Firmware,
        File,
        MachineLearningModel,
        Data,
        CryptographicAsset
    }

    public enum ComponentScope
    {
        Required,
        Optional,
        Excluded
    }

    public Classification Type { get; set; }
    public string? BomRef { get; set; }
    public OrganizationalEntity? Manufacturer { get; set; }
    public string? Author { get; set; }
    public string? Publisher { get; set; }
    public string? Group { get; set; }
    public string? Name { get; set; }
    public string? Version { get; set; }
    public string? Description { get; set; }
    public ComponentScope? Scope { get; set; }
    public List<Hash>? Hashes { get; set; }
    public List<LicenseChoice>? Licenses { get; set; }
    public string? Copyright { get; set; }
    public string? Cpe { get; set; }
    public string Purl { get; set; } = null!;
    public List<ExternalReference>? ExternalReferences { get; set; }
    public Pedigree? Pedigree { get; set; }
    public Evidence? Evidence { get; set; }
    public ReleaseNotes? ReleaseNotes { get; set; }
}

public class OrganizationalEntity
{
    public string? Name { get; set; }
}

public class Hash
{
    public string? Alg { get; set; }
    public string? Content { get; set; }
}

public class LicenseChoice
{
    public License? License { get; set; }
}

public class License
{
    public string? Id { get; set; }
    public AttachedText? Text { get; set; }
}

public class AttachedText
{
    public string? ContentType { get; set; }
    public string? Encoding { get; set; }
    public string? Content { get; set; }
}

public class ExternalReference
{
    public enum ExternalReferenceType
    {
        Other,
        Website,
        Vcs,
        IssueTracker,
        Distribution,
        Documentation,
        License,
        BuildMeta,
        BuildSystem,
        ReleaseNotes
    }

    public string? Url { get; set; }
    public string? Comment { get; set; }
    public ExternalReferenceType Type { get; set; }
}

/// <summary>
/// A component's pedigree (ancestors, patches), evidence and release notes: kept as the JSON or
/// XML text read, and written back unchanged in the same format.
/// </summary>
public abstract class PassThroughElement
{
    internal string? Json { get; set; }
    internal System.Xml.Linq.XElement? Xml { get; set; }
}

public class Pedigree : PassThroughElement;
public class Evidence : PassThroughElement;
public class ReleaseNotes : PassThroughElement;

/*
 * Holds a build stage's persisted settings and turns its archive choice into a one-line
 * description.
 */
using Privobex.Documentation;
using Privobex.Serialization;

#nullable enable

namespace Privobex.ProGet.Projects;

public sealed class BuildStageConfiguration
{

    [Persistent]
    public int? DisplaySequence { get; set; }

    [Persistent]
    public bool CreateIssues { get; set; }
    /// <summary>
    /// Selects which of ArchiveKeepCount or ArchiveBuildDays applies; null means no other builds
    /// are archived.
    /// </summary>
    [Persistent]
    public BuildStageArchiveBehavior? ArchiveBehavior { get; set; }
    [Persistent]
    public int? ArchiveKeepCount { get; set; }
    [Persistent]
    public int? ArchiveBuildDays { get; set; }

    [Persistent]
    public bool ReleaseBuild { get; set; }

    public RichDescription GetDescription()
    {
        // Each archive behavior yields its own sentence, filling in the matching count or day
        // setting; null or any other value gets the no-archive text.
        var archiveDescription = this.ArchiveBehavior switch
        {
            BuildStageArchiveBehavior.ArchiveSameRelease => "Archive other builds with same release number.",
            BuildStageArchiveBehavior.ArchiveByCount => $"Archive other builds except the latest {this.ArchiveKeepCount}.",
            BuildStageArchiveBehavior.ArchiveByDays => $"Archive other builds older than {this.ArchiveBuildDays} days.",
            _ => "Do not archive other builds."
        };

        return new RichDescription(archiveDescription);
    }
}

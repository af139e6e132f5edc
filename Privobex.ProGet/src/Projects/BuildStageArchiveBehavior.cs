#nullable enable

namespace Privobex.ProGet.Projects;

/// <summary>
/// What promoting a build into a stage does to the stage's other builds (see BuildMan), and the
/// package archiving choices the build stage page offers (None, All, Released).
/// </summary>
public enum BuildStageArchiveBehavior
{
    None,
    All,
    Released,
    /// <summary>Archive the other builds with the same release number.</summary>
    ArchiveSameRelease,
    /// <summary>Archive the other builds except the latest ArchiveKeepCount.</summary>
    ArchiveByCount,
    /// <summary>Archive the other builds older than ArchiveBuildDays days.</summary>
    ArchiveByDays
}
